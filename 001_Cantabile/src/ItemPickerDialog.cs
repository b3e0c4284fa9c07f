using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

/// <summary>
/// Dialog for picking one item from a list
/// </summary>
public sealed class ItemPickerDialog<T> : Dialog where T : class, IDescribable
{
    /// <summary>
    /// The list control is created in the constructor. OnOK reads the selection from it.
    /// </summary>
    ListBox<T> _list;
    List<T> _items;
    public T ChosenItem;

    public ItemPickerDialog(List<T> items)
    {
        _items = items;
        Title = Localizer.Localize("Select");
        Resizeable = true;

        // Create the content layout
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 5,
            InitSubViews = new View[]
            {
                    _list = new ListBox<T>
                    {
                        Width = -1, Height = 80, MinWidth = 300,
                        FormatItem = x => x.GetTitle(),

                        LoadItems = _items,
                        DoubleClick = () => OnOK(),
                    },

                    // Buttons
                    new OKCancelButtons(Orientation.Horizontal)
            }
        };
    }

    /// <summary>
    /// With nothing selected the dialog stays open. Double-click goes through this same path.
    /// </summary>
    public override void OnOK()
    {
        ChosenItem = _list.SelectedItem;
        if (ChosenItem == null)
            return;

        base.OnOK();
    }

    /// <summary>
    /// Enumerates the item and all nested child items of type T
    /// </summary>
    public static IEnumerable<T> Flatten(object item)
    {
        if (item == null)
            yield break;
        if (item is T)
            yield return item as T;
        var source = item as IChildrenSource;
        if (source != null)
            foreach (var elt in from x in source.GetChildren() from y in Flatten(x) select y)
                yield return elt;
    }

    /// <summary>
    /// Checks whether the item holds any item of type T
    /// </summary>
    public static bool HasAnyItem(object item)
    {
        // Any() stops at the first match, so the tree is walked only as far as needed.
        return Flatten(item).Any();
    }

    /// <summary>
    /// Gets the single item of type T, prompting the user when there are several
    /// </summary>
    public static T PickItem(object item)
    {
        // The items are collected once. No items gives null, a single item is returned without
        // showing the dialog, and more than one opens the modal picker. Cancelling also gives
        // null.
        List<T> res = Flatten(item).ToList();
        if (res.Count == 0)
            return null;
        if (res.Count == 1)
            return res[0];
        var dlg = new ItemPickerDialog<T>(res);
        if (dlg.DoModal())
            return dlg.ChosenItem;
        return null;
    }
}
