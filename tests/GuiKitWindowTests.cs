/*
 * Tests GuiKit's application loop, modal dialogs, native pickers, native form controls, DPI
 * handling and drop target, each with its body on the shared UI thread through Ui.Run. Run and
 * DoModal block the test, so a GuiKit.Timer or PostedCallback acts on the windows from inside the
 * running message loop. Native windows are driven with raw Win32 messages and read back through
 * handles.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GuiKit;
using GuiKit.Forms;
using GuiKit.WinInterop;
using Xunit;

namespace Tests;

// B1 application loop, B2 dialogs, B3 file and folder pickers, B4 HWND layer, B5 DPI, B6 native forms controls.
public class GuiKitWindowTests
{
	/// <summary>
	/// CBN_SELCHANGE is a notification code, so it goes in the high word of WM_COMMAND's wParam, as
	/// the combo test shifts it by 16.
	/// </summary>
	const uint WM_COMMAND = 0x0111, WM_SETTEXT = 0x000C, CB_GETCOUNT = 0x0146, CB_GETCURSEL = 0x0147, CB_SETCURSEL = 0x014E, CBN_SELCHANGE = 1;

	/// <summary>
	/// Asked counts each CanClose query and Closed each OnClose; while Allow is false, CanClose
	/// vetoes the close.
	/// </summary>
	sealed class CloseListener : Application.ICloseListener
	{
		public bool Allow;
		public int Asked, Closed;
		public bool CanClose() { Asked++; return Allow; }
		public void OnClose() { Closed++; }
	}

	[Fact]
	public void RunPumpsUntilTheMainWindowClosesAndListenersMayVeto() => Ui.Run(() =>
	{
		// A start callback that returns a number instead of a window makes Run hand back that
		// number.
		Assert.Equal(3, Application.Run(() => 3));

		var listener = new CloseListener();
		Application.RegisterCloseListener(listener);
		var window = new Window { Title = "main", ClientSize = new Size(200, 120) };
		bool visibleAfterVeto = false;
		int step = 0;
		// Trace: tick 1 closes while the listener vetoes, records that the window stayed visible,
		// then allows closing; tick 2 closes again, which ends Run. The assertion step == 2 shows
		// the Quit branch was never needed.
		var timer = new GuiKit.Timer(0.05, t =>
		{
			if (++step == 1)
			{
				window.Close();
				visibleAfterVeto = window.Visible;
				listener.Allow = true;
			}
			else if (step == 2)
				window.Close();
			else
				Application.Quit();
		});
		int rc = Application.Run(() => { timer.Start(); return window; });
		timer.Dispose();
		Application.RevokeCloseListener(listener);
		window.Hide();

		// Both closes asked the listener, but only the allowed second one closed it, so Asked is 2
		// and Closed is 1.
		Assert.Equal(0, rc);
		Assert.Equal(2, step);
		Assert.True(visibleAfterVeto);
		Assert.Equal(2, listener.Asked);
		Assert.Equal(1, listener.Closed);
	});

	/// <summary>
	/// While Cancel is true, ApplyChanges throws OperationCanceledException, which must keep OnOK
	/// from ending the modal loop; Applied counts successful applies.
	/// </summary>
	sealed class ApplyDialog : Dialog
	{
		public bool Cancel = true;
		public int Applied;
		public override void ApplyChanges()
		{
			if (Cancel)
				throw new OperationCanceledException();
			Applied++;
		}
	}

	[Fact]
	public void DialogRunsModallyUntilEnded() => Ui.Run(() =>
	{
		var dialog = new ApplyDialog();
		bool modalAfterCanceledOK = false;
		// Runs inside DoModal's loop: the canceled OK leaves the dialog modal, then the second OK
		// applies once and ends it with true.
		PostedCallback.Invoke(() =>
		{
			dialog.OnOK();
			modalAfterCanceledOK = dialog.IsModal;
			dialog.Cancel = false;
			dialog.OnOK();
		});
		Assert.True(dialog.DoModal());
		Assert.True(modalAfterCanceledOK);
		Assert.Equal(1, dialog.Applied);
		Assert.False(dialog.IsModal);

		// Closing the window ends DoModal with false, and an EndModal on a dialog no longer modal
		// throws InvalidOperationException.
		var closed = new ApplyDialog();
		PostedCallback.Invoke(() => closed.Close());
		Assert.False(closed.DoModal());
		Assert.Throws<InvalidOperationException>(() => closed.EndModal(true));
	});

	[Fact]
	public void ExceptionDialogExitRethrows() => Ui.Run(() =>
	{
		// ExceptionHandler is cleared before ExceptionDialog.Install and put back in finally, so
		// this test's setting does not reach the tests after it.
		var saved = Application.ExceptionHandler;
		Application.ExceptionHandler = null;
		try
		{
			ExceptionDialog.Install();
			var error = new InvalidDataException("boom");
			// Enter in the dialog (IDOK) presses its default button, Exit.
			PostedCallback.Invoke(() => Win32.SendMessage(Window.AllWindows.OfType<ExceptionDialog>().Last().Handle, WM_COMMAND, (IntPtr)1, IntPtr.Zero));
			// Passing true makes HandleException rethrow; Assert.Same checks the very same
			// instance comes back after Exit is pressed.
			Assert.Same(error, Assert.Throws<InvalidDataException>(() => Application.HandleException(error, true)));
		}
		finally
		{
			Application.ExceptionHandler = saved;
		}
	});

	[Fact]
	public void FileDialogReturnsThePathConfirmedInTheNativePicker() => Ui.Run(() =>
	{
		// A unique existing file lets the open picker confirm it; paths are compared in full form
		// and without case, as the picker may return them written differently.
		string path = Path.Combine(Path.GetTempPath(), "picked-" + Guid.NewGuid().ToString("N") + ".txt");
		File.WriteAllText(path, "x");
		try
		{
			var dialog = new FileDialog { FileName = path };
			dialog.AddFileType("Text", "*.txt");
			Assert.True(PromptAndConfirm(dialog.PromptOpen));
			Assert.Equal(Path.GetFullPath(path), Path.GetFullPath(dialog.FileName), ignoreCase: true);
			Assert.Equal(Path.GetFileName(path), Path.GetFileName(dialog.FileNames.Single()), ignoreCase: true);
		}
		finally
		{
			File.Delete(path);
		}
	});

	[Fact]
	public void FolderDialogReturnsTheFolderConfirmedInTheNativePicker() => Ui.Run(() =>
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "folder-" + Guid.NewGuid().ToString("N"))).FullName;
		try
		{
			// The preset folder is selected when the picker opens, so IDOK confirms it. (On the drive root: in a
			// new prefix Wine's picker does not always walk down to a folder under the user profile.)
			var dialog = new FolderDialog { Folder = dir };
			Assert.True(PromptAndConfirm(dialog.Prompt));
			// Trailing backslashes are trimmed because the picker and the created folder may
			// differ only in one.
			Assert.Equal(dir.TrimEnd('\\'), dialog.Folder.TrimEnd('\\'), ignoreCase: true);
		}
		finally
		{
			Directory.Delete(dir);
		}
	});

	/// <summary>
	/// Runs a native modal picker, posting IDOK to it once it is active; IDCANCEL 2 s later only keeps a failure from hanging.
	/// </summary>
	static bool PromptAndConfirm(Func<bool> prompt)
	{
		bool posted = false;
		int ticks = 0;
		// Every 0.2 s it looks for an active standard dialog (class "#32770"). The first sighting
		// posts IDOK (1); ticks then count only sightings after that post, so a picker still up on
		// the tenth gets IDCANCEL (2).
		var timer = new GuiKit.Timer(0.2, t =>
		{
			var active = Win32.GetActiveWindow();
			if (active == IntPtr.Zero || Win32.GetClassName(active) != "#32770")
				return;
			if (!posted || ++ticks == 10)
				Win32.PostMessage(active, WM_COMMAND, (IntPtr)(posted ? 2 : 1), IntPtr.Zero);
			posted = true;
		});
		timer.Start();
		bool ok = prompt();
		timer.Dispose();
		// posted being false means no picker ever became active, which fails the test instead of
		// trusting the result.
		Assert.True(posted);
		return ok;
	}

	[Fact]
	public void FormLaysOutNativeControlsAndReflectsTheirNotifications() => Ui.Run(() =>
	{
		int clicks = 0, changes = 0, picks = 0;
		TextField field;
		GuiKit.Forms.Button button;
		// Items 2, 4, 8 with 4 selected put the native selection at index 1. After RemoveAt(0) the
		// list is 4, 8, so selecting index 1 and sending CBN_SELCHANGE gives one pick and
		// SelectedItem 8.
		var combo = new ComboBox<int> { LoadItems = new[] { 2, 4, 8 }, SelectedItem = 4, SelectionChanged = () => picks++ };
		var window = new Window
		{
			ClientSize = new Size(300, 80),
			Content = new GuiKit.Forms.LinearLayout(Orientation.Horizontal)
			{
				Padding = new EdgeInsets(10),
				Spacing = 10,
				InitSubViews =
				{
					(field = new TextField { Width = -1, Changed = () => changes++ }),
					(button = new GuiKit.Forms.Button("go") { Click = () => clicks++ }),
					combo,
				},
			},
		};
		try
		{
			window.Show();
			Ui.PumpFor(0.1);
			// Padding and spacing are both 10. The field's Width of -1 takes the free width, which
			// puts the combo's right edge 10 inside the client's.
			Win32.GetWindowRect(field.Handle, out var f);
			Win32.GetWindowRect(button.Handle, out var b);
			Win32.GetWindowRect(window.Client.Handle, out var c);
			Assert.Equal(c.Left + 10, f.Left);
			Win32.GetWindowRect(combo.Handle, out var cb);
			Assert.Equal(f.Right + 10, b.Left);
			Assert.Equal(b.Right + 10, cb.Left);
			Assert.Equal(c.Right - 10, cb.Right);

			// The child notifications reach the controls through the form's message reflection.
			// (BN_CLICKED as the button sends it to its parent.)
			Win32.SendMessage(Win32.GetParent(button.Handle), WM_COMMAND, IntPtr.Zero, button.Handle);
			Assert.Equal(1, clicks);
			// WM_SETTEXT on the native edit raises its change notification through the form's
			// reflection; only changes > 0 is checked, not an exact count.
			Win32.SendMessageW(field.Handle, WM_SETTEXT, IntPtr.Zero, "typed");
			Assert.Equal("typed", field.Text);
			Assert.True(changes > 0);

			// The combo mirrors its items into the native list; a user pick comes back as CBN_SELCHANGE.
			Assert.Equal(1, (int)Win32.SendMessage(combo.Handle, CB_GETCURSEL, IntPtr.Zero, IntPtr.Zero));
			combo.Items.RemoveAt(0);
			Assert.Equal(2, (int)Win32.SendMessage(combo.Handle, CB_GETCOUNT, IntPtr.Zero, IntPtr.Zero));
			Win32.SendMessage(combo.Handle, CB_SETCURSEL, (IntPtr)1, IntPtr.Zero);
			Win32.SendMessage(Win32.GetParent(combo.Handle), WM_COMMAND, (IntPtr)(CBN_SELCHANGE << 16), combo.Handle);
			Assert.Equal((1, 8), (picks, combo.SelectedItem));
		}
		finally
		{
			window.Dispose();
		}
	});

	[Fact]
	public void DpiContextSwitchesThreadModeForAScope() => Ui.Run(() =>
	{
		var window = new Window { ClientSize = new Size(100, 100) };
		try
		{
			// ScaleForWindow gives 1.0 in per-window DPI mode, otherwise the system scale.
			Assert.Equal(SystemMetrics.DpiMode == DpiMode.Window ? 1.0 : SystemMetrics.SystemScale, DpiContext.ScaleForWindow(window.Handle));
			var before = DpiContext.Current;
			// Only a per-window DPI process switches the thread's mode (Wine gives a system-aware one).
			using (DpiContext.EnterMode(DpiMode.Standard))
				Assert.Equal(SystemMetrics.DpiMode == DpiMode.Window ? DpiMode.Standard : SystemMetrics.DpiMode, DpiContext.Current);
			// The client rectangle of a frame, framed again, gives the frame back.
			const uint overlapped = 0x00CF0000;
			// 0x00CF0000 is the standard overlapped-window style, whose frame has borders and a
			// caption on every side.
			var rect = new Win32.RECT(0, 0, 400, 300);
			DpiContext.AdjustClientRect(window.Handle, ref rect, overlapped, false);
			Assert.True(rect.Left > 0 && rect.Top > 0 && rect.Right < 400 && rect.Bottom < 300);
			DpiContext.AdjustWindowRect(window.Handle, ref rect, overlapped, false);
			Assert.Equal((0, 0, 400, 300), (rect.Left, rect.Top, rect.Right, rect.Bottom));
			// Disposing the EnterMode scope must restore the thread's mode from before it.
			Assert.Equal(before, DpiContext.Current);
		}
		finally
		{
			window.Dispose();
		}
	});

	sealed class MoveTarget : GuiKit.Composited.View
	{
		public override GuiKit.DataTransfer.DragAction OnDragOver(GuiKit.DataTransfer.IDragOperation op) => GuiKit.DataTransfer.DragAction.Move;
	}

	// The OS asks the window's drop target as a drag passes: the source allows copy, move and link, the view chooses move.
	[Fact]
	public void DropReportsTheEffectTheTargetChose() => Ui.Run(() =>
	{
		// Width and Height of -1 make the view fill the window, so the point (50, 50) lands on it;
		// it accepts only file lists.
		var window = new Window { ClientSize = new Size(100, 100), Content = new MoveTarget { Width = -1, Height = -1, DropFormats = new[] { GuiKit.DataTransfer.DataBundle.Format.FileList } } };
		try
		{
			window.Show();
			Ui.PumpFor(0.1);
			var client = (GuiKit.Generic.GenericClient)window.Client;
			var bundle = new GuiKit.DataTransfer.DataBundle();
			bundle.Add(GuiKit.DataTransfer.DataBundle.Format.FileList, new GuiKit.DataTransfer.FileList());
			// The native COM data object is read from the bundle's private field "obj" so the
			// drop-target calls can be made directly.
			var data = (System.Runtime.InteropServices.ComTypes.IDataObject)AppRoutingTests.Field(bundle, "obj");
			var pt = new Win32.POINT(50, 50);
			Win32.ClientToScreen(client.Handle, ref pt);
			// 7 is copy (1), move (2) and link (4) together; each call replaces its value with the
			// chosen effect, and 2 is move.
			uint enter = 7, over = 7, drop = 7;
			((Win32.IDropTarget)client).DragEnter(data, 0, pt, ref enter);
			((Win32.IDropTarget)client).DragOver(0, pt, ref over);
			((Win32.IDropTarget)client).Drop(data, 0, pt, ref drop);
			Assert.Equal((2u, 2u, 2u), (enter, over, drop));
		}
		finally
		{
			window.Dispose();
		}
	});
}
