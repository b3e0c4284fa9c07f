using System;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native check box.
	/// </summary>
	public class CheckBox : CheckableButton
	{
		const uint BS_AUTOCHECKBOX = 0x0003;
		const int BST_INDETERMINATE = 2;

		public CheckBox(string text) : base(text, BS_AUTOCHECKBOX)
		{
		}

		public bool Value
		{
			get { return Checked; }
			set { Checked = value; }
		}

		/// <summary>
		/// Null when the box shows the indeterminate state.
		/// </summary>
		public bool? IsChecked
		{
			get
			{
				var state = SendMessage(BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32();
				if (state == BST_INDETERMINATE)
					return null;
				return state == BST_CHECKED;
			}
		}

		/// <summary>
		/// Flips the box as a click would, Click included.
		/// </summary>
		public void Toggle()
		{
			Checked = !Checked;
			OnClick();
		}
	}
}
