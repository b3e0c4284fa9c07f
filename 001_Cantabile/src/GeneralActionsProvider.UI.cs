/*
 * Builds small GuiKit views and dialogs that share a style: shown text comes from StringTable2.cca
 * lookups, usually passed through Localizer.Localize, and layouts are nested LinearLayouts.
 * LocalizedButton renders a parsed shortcut binding and keeps a live subscription to it only while
 * it is visible. The plugin-scan progress dialog is driven by callbacks: AttachTo puts a session
 * object on a PluginLibrary. Its report callback opens a modal session on the first call, updates
 * the dialog and returns whether the scan should go on. Its finish callback shows a completed
 * state, ends the session and disposes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GuiKit;
using GuiKit.Forms;

#region LocalizedButton
/// <summary>
/// The button's text is always monitor.Render of the parsed key, and the subscription that
/// refreshes it exists only while the button is super-visible.
/// </summary>
class LocalizedButton : GuiKit.Composited.Button
{
	/// <summary>
	/// Raw key string as given to SetKey and returned by GetKey; the parsed form lives in
	/// shortcutKey.
	/// </summary>
	private string keyCode;
	/// <summary>
	/// Object returned by monitor.Parse; the same instance is passed to Subscribe and Unsubscribe,
	/// so it may only be replaced while no subscription on it is live.
	/// </summary>
	private object shortcutKey;
	private BindingTemplate monitor;
	/// <summary>
	/// Last super-visibility seen; true exactly when a subscription on shortcutKey is live.
	/// </summary>
	private bool visible;

	public LocalizedButton(string keyCode = null)
		: base (string.Empty)
	{
		// Base text is empty; the real text is set by the SetKey call below.
		this.monitor = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
		// At construction visible is still false, so this only parses and renders without
		// subscribing.
		SetKey(keyCode);
	}

	public string GetKey() => this.keyCode;
	/// <summary>
	/// The order is required: the old parsed key is unsubscribed before shortcutKey is overwritten,
	/// otherwise the live subscription could no longer be removed.
	/// </summary>
	public void SetKey(string value)
	{
		this.keyCode = value;

		if (this.visible)
		{
			this.monitor.Unsubscribe(this.shortcutKey, null);
		}

		this.shortcutKey = this.monitor.Parse(value);

		if (this.visible)
		{
			this.monitor.Subscribe(this.shortcutKey, new Action(this.UpdateText));
		}

		// Renders even while hidden, so Text matches the new key straight away.
		this.UpdateText();
	}

	private void UpdateText()
	{
		Text = this.monitor.Render(this.shortcutKey, null);
	}

	/// <summary>
	/// The early return for an unchanged state keeps Subscribe from running twice for one key.
	/// </summary>
	protected override void OnSuperVisibilityChanged()
	{
		base.OnSuperVisibilityChanged();

		var vis = this.IsSuperVisible;
		if (vis == this.visible)
		{
			return;
		}

		if (vis)
		{
			this.monitor.Subscribe(this.shortcutKey, new Action(this.UpdateText));
			// Rerenders on becoming visible, because updates made while hidden were not delivered.
			this.UpdateText();
		}
		else
		{
			this.monitor.Unsubscribe(this.shortcutKey, null);
		}

		// Updated only after subscribing or unsubscribing, keeping the field in step with the
		// subscription.
		this.visible = vis;
	}
}
#endregion

#region TranslationEntry
/// <summary>
/// Pairs a translation string with a flag, both stored under the Configurable keys shown.
/// </summary>
sealed class TranslationEntry
{
	[Configurable("translation")]
	public string Translation;

	[Configurable("machine")]
	public bool IsMachine;
}
#endregion

#region IndexComboBox
/// <summary>
/// Items are integers where -1 stands for the "none" entry and values from 0 up are shown
/// one-based.
/// </summary>
sealed class IndexComboBox : ComboBox<int>
{
	private bool allowNone = true;

	public IndexComboBox()
	{
		// The field initializer alone adds no items; this call fills the list.
		SetAllowNone(true);
		Width = 60;
	}

	/// <summary>
	/// Negative items get a localized label; others are formatted with item + 1, so item 0 is
	/// displayed with the value 1.
	/// </summary>
	public override string OnFormatItem(int item)
	{
		if (item >= 0)
			return string.Format(StringTable2.cca(-1952079893), item + 1);
		else
			return Localizer.Localize(StringTable2.cca(-1952083533));
	}

	public bool GetAllowNone() => this.allowNone;

	public void SetAllowNone(bool value)
	{
		this.allowNone = value;
		Items.Clear();
		// Clearing first stops toggles from stacking duplicates; the range always has 17 entries,
		// -1..15 with none allowed or 0..16 without.
		Items.AddRange(Enumerable.Range(allowNone ? -1 : 0, 17));
	}
}
#endregion

#region PatternValidator
static class PatternValidator
{
	/// <summary>
	/// Case-insensitive regex match on the whole input string; Regex.IsMatch throws
	/// ArgumentNullException for a null input.
	/// </summary>
	public static bool IsValid(string version)
	{
		return Regex.IsMatch(version, StringTable2.cca(-1951934314), RegexOptions.IgnoreCase);
	}
}
#endregion

#region ValueDialog
/// <summary>
/// Dialog with a prompt, an InputSelector seeded with the given value, a note label and OK/Cancel
/// buttons.
/// </summary>
sealed class ValueDialog : Dialog
{
	private InputSelector _input;

	public ValueDialog(int value, bool option)
	{
		Title = StringTable2.cca(-1952076231);

		var prompt = new Label(Localizer.Localize(StringTable2.cca(-1952092630)));

		_input = new InputSelector(option);
		_input.DisplayValue(value);
		_input.Width = 300;
		_input.MarginTop = -3;

		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 8,
			InitSubViews = new View[]
			{
				prompt,
				_input,
				new Label(StringTable2.cca(-1952092480))
				{
					Width = -1
				},
				new OKCancelButtons(Orientation.Horizontal)
			}
		};
	}

	/// <summary>
	/// Parses the current input on each call, so it is meaningful once OnOK has accepted the input.
	/// </summary>
	public int GetValue() => this._input.ParseValue();

	public override void OnOK()
	{
		// On invalid input it shows an error and returns before base.OnOK, so the dialog stays
		// open for correction.
		if (!_input.IsValid())
		{
			MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952092503)));
			return;
		}

		base.OnOK();
	}
}
#endregion

#region ProgressDialog2
public sealed class ProgressDialog2 : Dialog
{
	private Label _caption;
	private ProgressBar _progress;
	private Label _currentItem;
	private Button _cancelButton;
	/// <summary>
	/// Set only by OnCancel and never cleared; UpdateProgress returns its negation.
	/// </summary>
	bool _cancelled;

	public ProgressDialog2()
	{
		Title = Localizer.Localize(StringTable2.cca(-1952141870));
		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 10,
			InitSubViews = new View[]
			{
				_caption = new Label(StringTable2.cca(-1952087678)) { Width = 400 },
				_progress = new ProgressBar() { Width = -1 },
				_currentItem = new Label(StringTable2.cca(-1952087678)) { Width = -1 },
				_cancelButton = new Button(Localizer.Localize(StringTable2.cca(-1952100503))) { GravityOverride = Gravity.Right, IsCancel = true, Click = OnCancel }
			}
		};
	}

	/// <summary>
	/// Shows the path and a progress line: a two-argument format when there are no sub-items,
	/// otherwise one that also gives SubIndex + 1 (one-based) and SubCount.
	/// </summary>
	public bool UpdateProgress(PluginScanner.ScanProgress progress)
	{
		_caption.Text = progress.CurrentPath;

		if (progress.SubCount == 0)
		{
			_currentItem.Text = string.Format(Localizer.Localize(StringTable2.cca(-1952141833)), progress.FileIndex, progress.TotalFiles);
		}
		else
		{
			_currentItem.Text = string.Format(Localizer.Localize(StringTable2.cca(-1952141850)), progress.FileIndex, progress.TotalFiles, progress.SubIndex + 1, progress.SubCount);
		}

		// Float division gives a fraction, e.g. file 3 of 12 gives 0.25; a TotalFiles of 0 yields
		// NaN or infinity rather than throwing.
		_progress.Value = (float)progress.FileIndex / (float)progress.TotalFiles;

		// Returns false once Cancel has been pressed, telling the caller to stop.
		return !_cancelled;
	}

	/// <summary>
	/// Finished state: a full bar, a reset caption and a cleared item line, set by Close before its
	/// pause.
	/// </summary>
	public void ResetProgress()
	{
		_caption.Text = Localizer.Localize(StringTable2.cca(-1952141950));
		_currentItem.Text = string.Empty;
		_progress.Value = 1.0;
	}

	/// <summary>
	/// Each call makes a fresh session; no dialog appears until the first progress report, so a
	/// scan that reports nothing shows none.
	/// </summary>
	public static void AttachTo(PluginLibrary library)
	{
		var session = new DialogSession();
		library.scanFilter = session.Report;
		library.scanFinished = session.Close;
	}

	/// <summary>
	/// Only flags the request and disables the button; the scan stops when its next report receives
	/// false.
	/// </summary>
	private void OnCancel()
	{
		_cancelled = true;
		_cancelButton.Enabled = false;
	}

	/// <summary>
	/// Keeps the dialog alive across the library's callbacks.
	/// </summary>
	private sealed class DialogSession
	{
		public ProgressDialog2 dialog;

		internal bool Report(PluginScanner.ScanProgress p)
		{
			// Lazily creates the dialog and starts its modal session on the first report.
			if (dialog == null)
			{
				dialog = new ProgressDialog2();
				Application.StartModalSession(dialog);
			}

			// If the modal session should not continue, it reports false without updating, as a
			// cancel would.
			if (!Application.ContinueModalSession())
			{
				return false;
			}

			return dialog.UpdateProgress(p);
		}

		/// <summary>
		/// Does nothing when no report ever arrived; otherwise shows the finished state first, then
		/// pauses, ends the session and disposes.
		/// </summary>
		internal void Close()
		{
			if (dialog != null)
			{
				dialog.ResetProgress();

				// Comes after ResetProgress and before EndModalSession, so the filled bar is on
				// screen during the pause.
				Application.SleepModalSession(0.5);

				Application.EndModalSession();

				dialog.Dispose();
				// Cleared so a later Report on the same session opens a new dialog.
				dialog = null;
			}
		}
	}
}
#endregion

#region DefaultShortcutKeys
/// <summary>
/// Builds the default key table by pairing looked-up strings; two entries choose their first string
/// by Platform.IsOSX.
/// </summary>
public sealed class DefaultShortcutKeys : ShortcutKeys
{
	public DefaultShortcutKeys()
		: base(null)
	{
		// Sorted by id before AddRange, so the base receives the entries in id order whatever
		// their listing order here.
		base.AddRange(new ShortcutKey[] {
			new ShortcutKey(StringTable2.cca(-1952133588), StringTable2.cca(-1952133596)),
			new ShortcutKey(StringTable2.cca(-1952133432), StringTable2.cca(-1952133440)),
			new ShortcutKey(StringTable2.cca(-1952133402), StringTable2.cca(-1952133474)),
			new ShortcutKey(StringTable2.cca(-1952133445), StringTable2.cca(-1952133453)),
			new ShortcutKey(StringTable2.cca(-1952133286), StringTable2.cca(-1952082809)),
			new ShortcutKey(StringTable2.cca(-1952133294), StringTable2.cca(-1952082788)),
			new ShortcutKey(StringTable2.cca(-1952133302), StringTable2.cca(-1952081850)),
			new ShortcutKey(StringTable2.cca(-1952133310), StringTable2.cca(-1952081591)),
			new ShortcutKey(StringTable2.cca(-1952133310), StringTable2.cca(-1952133254)),
			new ShortcutKey(StringTable2.cca(-1952133354), StringTable2.cca(-1952082734)),
			new ShortcutKey(StringTable2.cca(-1952133362), StringTable2.cca(-1952080908)),
			new ShortcutKey(StringTable2.cca(-1952133370), StringTable2.cca(-1952079366)),
			new ShortcutKey(StringTable2.cca(-1952099202), StringTable2.cca(-1952133314)),
			new ShortcutKey(StringTable2.cca(-1952118043), StringTable2.cca(-1952106914)),
			new ShortcutKey(StringTable2.cca(-1952133160), StringTable2.cca(-1952106896)),
			new ShortcutKey(StringTable2.cca(-1952133175), StringTable2.cca(-1952086548)),
			new ShortcutKey(StringTable2.cca(-1952133184), StringTable2.cca(-1952080305)),
			new ShortcutKey(StringTable2.cca(-1952133125), StringTable2.cca(-1952114482)),
			new ShortcutKey(StringTable2.cca(-1952083467), StringTable2.cca(-1952085414)),
			new ShortcutKey(StringTable2.cca(-1952133139), StringTable2.cca(-1952079053)),
			new ShortcutKey(StringTable2.cca(-1952133151), StringTable2.cca(-1952119845)),
			new ShortcutKey(StringTable2.cca(-1952133223), StringTable2.cca(-1952119837)),
			new ShortcutKey(StringTable2.cca(-1952133231), StringTable2.cca(-1952120642)),
			new ShortcutKey(StringTable2.cca(-1952133239), StringTable2.cca(-1952120456)),
			new ShortcutKey(StringTable2.cca(-1952080644), StringTable2.cca(-1952081426)),
			new ShortcutKey(StringTable2.cca(-1952133188), StringTable2.cca(-1952086604)),
			new ShortcutKey(StringTable2.cca(-1952133203), StringTable2.cca(-1952080138)),
			new ShortcutKey(StringTable2.cca(-1952133214), StringTable2.cca(-1952080356)),
			new ShortcutKey(StringTable2.cca(-1952134061), StringTable2.cca(-1952082021)),
			new ShortcutKey(StringTable2.cca(-1952134080), StringTable2.cca(-1952079877)),
			new ShortcutKey(StringTable2.cca(-1952134031), StringTable2.cca(-1952107720)),
			new ShortcutKey(StringTable2.cca(-1952134042), StringTable2.cca(-1952081956)),
			new ShortcutKey(StringTable2.cca(-1952134121), StringTable2.cca(-1952107704)),
			new ShortcutKey(StringTable2.cca(-1952134140), StringTable2.cca(-1952118345)),
			new ShortcutKey(StringTable2.cca(-1952134091), StringTable2.cca(-1952117167)),
			new ShortcutKey(StringTable2.cca(-1952134102), StringTable2.cca(-1952117641)),
			new ShortcutKey(StringTable2.cca(-1952133925), StringTable2.cca(-1952081550)),
			new ShortcutKey(StringTable2.cca(-1952133944), StringTable2.cca(-1952117135)),
			new ShortcutKey(StringTable2.cca(-1952133895), StringTable2.cca(-1952081711)),
			new ShortcutKey(StringTable2.cca(-1952133906), StringTable2.cca(-1952082686)),
			new ShortcutKey(StringTable2.cca(-1952133985), StringTable2.cca(-1952067000)),
			new ShortcutKey(StringTable2.cca(-1952134004), StringTable2.cca(-1952086637)),
			new ShortcutKey(StringTable2.cca(-1952133955), StringTable2.cca(-1952080271)),
			new ShortcutKey(StringTable2.cca(-1952133966), StringTable2.cca(-1952088114)),
			new ShortcutKey(StringTable2.cca(-1952133981), StringTable2.cca(-1952088283)),
			new ShortcutKey(StringTable2.cca(-1952133808), StringTable2.cca(-1952078849)),
			new ShortcutKey(StringTable2.cca(-1952133763), StringTable2.cca(-1952085387)),
			new ShortcutKey(StringTable2.cca(-1952133779), StringTable2.cca(-1952085482)),
			new ShortcutKey(StringTable2.cca(-1952133857), StringTable2.cca(-1952133879)),
			new ShortcutKey(StringTable2.cca(-1952133843), StringTable2.cca(-1952133666)),
			new ShortcutKey(StringTable2.cca(-1952133693), StringTable2.cca(-1952080376)),
			new ShortcutKey(StringTable2.cca(-1952133650), StringTable2.cca(-1952133739)),
			new ShortcutKey(StringTable2.cca(-1952133703), StringTable2.cca(-1952105068)),
			new ShortcutKey(Platform.IsOSX ? StringTable2.cca(-1952132525) : StringTable2.cca(-1952133724), StringTable2.cca(-1952106672)),
			new ShortcutKey(StringTable2.cca(-1952132541), StringTable2.cca(-1952132498)),
			new ShortcutKey(StringTable2.cca(-1952132591), StringTable2.cca(-1952080166)),
			new ShortcutKey(StringTable2.cca(-1952132548), StringTable2.cca(-1952066891)),
			new ShortcutKey(StringTable2.cca(-1952132565), StringTable2.cca(-1952088948)),
			new ShortcutKey(StringTable2.cca(-1952132394), StringTable2.cca(-1952082070)),
			new ShortcutKey(StringTable2.cca(-1952132355), StringTable2.cca(-1952082562)),
			new ShortcutKey(StringTable2.cca(-1952132376), StringTable2.cca(-1952088114)),
			new ShortcutKey(StringTable2.cca(-1952132457), StringTable2.cca(-1952132417)),
			new ShortcutKey(StringTable2.cca(-1952132444), StringTable2.cca(-1952132273)),
			new ShortcutKey(StringTable2.cca(-1952132230), StringTable2.cca(-1952120198)),
			new ShortcutKey(StringTable2.cca(-1952132248), StringTable2.cca(-1952088658)),
			new ShortcutKey(StringTable2.cca(-1952132322), StringTable2.cca(-1952080996)),
			new ShortcutKey(StringTable2.cca(-1952132340), StringTable2.cca(-1952082693)),
			new ShortcutKey(StringTable2.cca(-1952132350), StringTable2.cca(-1952081813)),
			new ShortcutKey(StringTable2.cca(-1952132304), StringTable2.cca(-1952079473)),
			new ShortcutKey(StringTable2.cca(-1952132314), StringTable2.cca(-1952120720)),
			new ShortcutKey(StringTable2.cca(-1952132140), StringTable2.cca(-1952120776)),
			new ShortcutKey(StringTable2.cca(-1952132148), StringTable2.cca(-1952120578)),
			new ShortcutKey(Platform.IsOSX ? StringTable2.cca(-1952132111) : StringTable2.cca(-1952132156), StringTable2.cca(-1952108163)),
			new ShortcutKey(StringTable2.cca(-1952132196), StringTable2.cca(-1952088077)),
			new ShortcutKey(StringTable2.cca(-1952132215), StringTable2.cca(-1952119088)),
			new ShortcutKey(StringTable2.cca(-1952132224), StringTable2.cca(-1952108285)),
			new ShortcutKey(StringTable2.cca(-1952132165), StringTable2.cca(-1952108088)),
			new ShortcutKey(StringTable2.cca(-1952132184), StringTable2.cca(-1952132189)),
			new ShortcutKey(StringTable2.cca(-1952133049), StringTable2.cca(-1952132998)),
		}.OrderBy(x => x.id));
	}
}
#endregion

#region GeneralOptionsPage2
sealed class GeneralOptionsPage2 : OptionsPage
{
	/// <summary>
	/// The same lookup gives both the page title here and the section header in CreateLayout.
	/// </summary>
	public GeneralOptionsPage2() : base(StringTable2.cca(-1952146859))
	{
	}

	/// <summary>
	/// Builds a new view tree on each call; both combo boxes load the same three items and start on
	/// the third.
	/// </summary>
	public override View CreateLayout()
	{
		return new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(20, -5, 10, 10),
			InitSubViews = new View[]
			{
				new SectionHeader(StringTable2.cca(-1952146859)),
				new Label(StringTable2.cca(-1952146875)),
				new TextField() {MarginTop = 5, Width = -1 },
				new Button(StringTable2.cca(-1952149004)) { GravityOverride = Gravity.Right },
				new CheckBox(StringTable2.cca(-1952146942)),
				new CheckBox(StringTable2.cca(-1952146691)),
				new CheckBox(StringTable2.cca(-1952146813)),
				new CheckBox(StringTable2.cca(-1952146563)),
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2, MarginTop = 15,
					InitSubViews = new View[]{
						new Label(StringTable2.cca(-1952146631))
						{
							// Both row labels are 160 wide, so the two combo boxes line up in one
							// column.
							Width = 160,
						},
						new ComboBox<string>()
						{
							LoadItems = new string[] { StringTable2.cca(-1952152011), StringTable2.cca(-1952152020), StringTable2.cca(-1952152058) },
							SelectedIndex = 2,
							Width=150
						}
					}
				},
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2, MarginTop = 5,
					InitSubViews = new View[]{
						new Label(StringTable2.cca(-1952146467))
						{
							Width = 160,
						},
						new ComboBox<string>()
						{
							LoadItems = new string[] { StringTable2.cca(-1952152011), StringTable2.cca(-1952152020), StringTable2.cca(-1952152058) },
							SelectedIndex = 2,
							Width=150
						}
					}
				},
			}
		};
	}

	static View _row(string buttonCaption, string description)
	{
		return new LinearLayout(Orientation.Horizontal)
		{
			Height = -2,
			MarginTop = 5,
			MarginBottom = 5,
			Spacing = 10,
			Gravity = Gravity.VertCentered,
			InitSubViews = new View[]
			{
				new Button(buttonCaption),
				new Label(description)
			}
		};
	}

	public override void ApplyChanges()
	{
	}
}
#endregion
