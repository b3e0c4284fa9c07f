/*
 * Builds a dialog with one labelled combo box per index level that the host reports, laid out in a
 * two-column grid above OK/Cancel buttons. Each combo starts on the matching entry of the given
 * selection. If that selection is null or too short, it starts on its first item instead. On OK
 * the chosen items are read back in row order into SelectedValues, and then the base OK handling
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;


public sealed class ComboSelectDialog : Dialog
{
    public int[] SelectedValues;
    List<ComboBox<int>> _combos=new List<ComboBox<int>>();

	public ComboSelectDialog(IBindingSource host, int[] selection)
	{
		Title = Localizer.Localize(Strings.LineInputLabels);
        var ClientLayout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new GridLayout()
                {
                    Height = -2,
                    Columns = GridMetrics.Repeat(2, -2),
                    ColumnSpacing = 5,
                    RowSpacing = 5,
                },
                new OKCancelButtons(Orientation.Horizontal)
            }
        };
        Content = ClientLayout;


		// Label controls
        var labelsGrid = ClientLayout.SubViews[0] as GridLayout;
		for (int i=0; i<host.GetIndexLevelCount(); i++)
		{
			// Capture anonymous lambdas
			int inputIndex=i;

			// Label
            labelsGrid.SubViews.Add(new Label(host.GetIndexLevelName(inputIndex) + ":"));

			// Combo box
            ComboBox<int> combo = new ComboBox<int>()
            {
                LoadItems = host.GetIndexLevelValues(inputIndex),
                FormatItem = l => host.GetIndexValueText(inputIndex, l),
            };

            // A selection shorter than the level count only presets the first levels. For example,
            // a 2-entry array with 3 levels leaves the third combo on index 0.
            if (selection != null && inputIndex < selection.Length)
            {
                combo.SelectedItem = selection[inputIndex];
            }
            else
            {
                combo.SelectedIndex = 0;
            }

            // Combos are kept in level order, so SelectedValues[i] always belongs to level i.
            _combos.Add(combo);
            labelsGrid.SubViews.Add(combo);
		}
	}

    public override void OnOK()
    {
        // Generate list of selections
        SelectedValues = _combos.Select(x => x.SelectedItem).ToArray();
        // SelectedValues is filled before base OK processing runs, so it is already set by then.
        base.OnOK();
    }

}
