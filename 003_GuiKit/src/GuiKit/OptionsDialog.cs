using System.Linq;
using GuiKit.Forms;

namespace GuiKit
{
	/// <summary>
	/// A dialog of option pages: the page titles listed on the left, the selected page on the
	/// right, OK and Cancel below. Pages are built when first shown; OK applies every page that
	/// was shown (an exception keeps the dialog open, see Dialog.OnOK).
	/// </summary>
	public class OptionsDialog : Dialog
	{
		readonly CategoryList<OptionsPage> _list;
		readonly FrameLayout _pageHost;
		OptionsPage[] _pages = new OptionsPage[0];
		int _selected = -1;

		public OptionsDialog(bool wizardMode)
		{
			WizardMode = wizardMode;
			Resizeable = true;

			_list = new CategoryList<OptionsPage>
			{
				Width = 180,
				Height = -1,
				FormatItem = x => x.Title,
			};
			_list.SelectionChanged = () => SelectedPageIndex = _list.SelectedIndex;
			_pageHost = new FrameLayout { Width = -1, Height = -1 };

			Content = new Forms.LinearLayout(Orientation.Vertical)
			{
				Padding = new EdgeInsets(10),
				Spacing = 10,
				InitSubViews = new View[]
				{
					new Forms.LinearLayout(Orientation.Horizontal)
					{
						Width = -1,
						Height = -1,
						Spacing = 10,
						InitSubViews = new View[] { _list, _pageHost },
					},
					new OKCancelButtons(Orientation.Horizontal),
				},
			};
		}

		/// <summary>
		/// The dialog runs as the first-run wizard (pages adapt their content to it).
		/// </summary>
		public bool WizardMode { get; }

		public OptionsPage[] Pages
		{
			get { return _pages; }
			set
			{
				_pages = value ?? new OptionsPage[0];
				foreach (var page in _pages)
					page.OptionsDialog = this;
				_list.Items.Clear();
				_list.Items.AddRange(_pages);
				_selected = -1;
				SelectedPageIndex = _pages.Length > 0 ? 0 : -1;
			}
		}

		/// <summary>
		/// The page shown, -1 for none; an index out of range shows the first page.
		/// </summary>
		public int SelectedPageIndex
		{
			get { return _selected; }
			set
			{
				if (value < 0 || value >= _pages.Length)
					value = _pages.Length > 0 ? 0 : -1;
				if (value == _selected)
					return;

				if (_selected >= 0)
				{
					var old = _pages[_selected];
					old.OnWillDisappear();
					old.View.Gone = true;
				}

				_selected = value;
				if (_list.SelectedIndex != value)
					_list.SelectedIndex = value;
				if (value < 0)
					return;

				var page = _pages[value];
				EnsurePageLoaded(page);
				page.OnWillAppear();
				page.View.Gone = false;
			}
		}

		/// <summary>
		/// Builds and fills the page's view if not done yet (kept hidden unless selected).
		/// </summary>
		public void EnsurePageLoaded(OptionsPage page)
		{
			if (page.View != null)
				return;
			page.View = page.CreateLayout();
			page.View.Width = -1;
			page.View.Height = -1;
			page.View.Gone = true;
			_pageHost.SubViews.Add(page.View);
			page.OnDidLoad();
		}

		public override void ApplyChanges()
		{
			foreach (var page in _pages.Where(x => x.IsLoaded))
				page.ApplyChanges();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (var page in _pages.Where(x => x.IsLoaded))
					page.OnWillUnload();
			}
			base.Dispose(disposing);
		}
	}
}
