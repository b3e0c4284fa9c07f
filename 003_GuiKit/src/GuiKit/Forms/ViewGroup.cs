using System.Collections.Generic;
using System.Linq;

namespace GuiKit.Forms
{
	/// <summary>
	/// Base of the forms views that only arrange other views; it has no native window of its own,
	/// so its children's windows live in the window of the form it is in.
	/// </summary>
	public class ViewGroup : View
	{
		ObservableList<View> subviews = new ObservableList<View>();
		EdgeInsets padding;
		Gravity gravity;

		public ViewGroup()
		{
			subviews.onItemAdded = (i, child) =>
			{
				AttachChild(child);
				OnMeasureAndLayoutChanged();
			};
			subviews.onItemRemoved = (i, child) =>
			{
				DetachChild(child);
				OnMeasureAndLayoutChanged();
			};
			subviews.onItemMoved = (from, to) => OnLayoutChanged();
		}

		public IList<View> SubViews => subviews;

		/// <summary>
		/// Setting replaces the children; the getter allows a collection initializer.
		/// </summary>
		public IList<View> InitSubViews
		{
			get { return subviews; }
			set
			{
				subviews.Clear();
				if (value != null)
					subviews.AddRange(value);
			}
		}

		public EdgeInsets Padding
		{
			get { return padding; }
			set { padding = value; OnMeasureAndLayoutChanged(); }
		}

		/// <summary>
		/// Default placement of the children; a child's GravityOverride takes precedence.
		/// </summary>
		public Gravity Gravity
		{
			get { return gravity; }
			set { gravity = value; OnLayoutChanged(); }
		}

		protected override IEnumerable<View> GetSubViews()
		{
			return subviews;
		}

		/// <summary>
		/// Makes the radio buttons among the children one exclusive choice.
		/// </summary>
		public bool RadioGroup { get; set; }

		/// <summary>
		/// Index of the checked radio button, counting only the radio buttons among the children;
		/// -1 when none is checked.
		/// </summary>
		public int SelectedRadioIndex
		{
			get { return subviews.OfType<RadioButton>().ToList().FindIndex(r => r.Checked); }
			set
			{
				int i = 0;
				foreach (var r in subviews.OfType<RadioButton>())
					r.Checked = i++ == value;
			}
		}

		internal void SelectRadio(RadioButton radio)
		{
			foreach (var r in subviews.OfType<RadioButton>())
				r.Checked = r == radio;
		}
	}
}
