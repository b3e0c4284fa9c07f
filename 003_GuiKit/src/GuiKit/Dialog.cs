/*
 * Runs a window modally through its own message loop. DoModal picks an owner, and DoModalImpl
 * shows the dialog, disables the other top-level windows and the owner, and pumps messages until
 * EndModalImpl marks the shared DialogState as done. That state exists only during the loop, and
 * IsModal simply tests for it. OK applies changes and ends with true, while Close ends with false
 * after CanClose agrees.
 */
using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;
using KeyHelper = GuiKit.Keyboard;

namespace GuiKit
{
    [ComVisible (false)]
    public class Dialog : Window
    {
        const uint WM_CANCELMODE = 0x001F;
        const uint WM_QUIT = 0x0012;
        const uint WM_KEYDOWN = 0x0100;
        const uint WM_SYSKEYDOWN = 0x0104;
        const uint WM_UPDATEUISTATE = 0x0128;
        const int UIS_CLEAR = 2;
        const int UISF_HIDEFOCUS = 1;
        const int UISF_HIDEACCEL = 2;
        const int GWL_STYLE = -16;
        const uint WS_DISABLED = 0x08000000;
        const uint PM_REMOVE = 1;

        public Dialog ()
        {
            CanMinimize = false;
            Resizeable = false;

            Init ();
        }
        
        public bool DoModal ()
        {
            // Defaults the owner to the active window, unless the active window is this dialog.
            if (Owner == null && Window.Active != this) {
                Owner = Window.Active;
            }
            
            using (Window.EnterModal (Owner)) {
                var rv = DoModalImpl ();
                // AutoDispose is true by default, so the dialog is disposed after each modal run
                // unless the caller clears it first.
                if (AutoDispose) {
                    PostedCallback.Invoke (() => {
                        Dispose ();
                    });
                }
                return rv;
            }
        }

        public void EndModal (bool value)
        {
            // Outside the loop the state is null, so there is nothing to end.
            if (!IsModal) {
                throw new InvalidOperationException ("Dialog is not modal");
            }
            
            EndModalImpl (value);
        }

        public override bool IsModal {
            get {
                return IsModalImpl ();
            }
        }

        bool escapeKeyCloses = false;
        public bool EscapeKeyCloses {
            get {
                return escapeKeyCloses;
            }
            set {
                escapeKeyCloses = value;
            }
        }

        public override void Close ()
        {
            if (IsModal) {
                // Escape closing also comes here, so CanClose can veto it.
                if (CanClose ()){
                    EndModal (false);
                }
            } else {
                base.Close ();
            }
        }

        /// <summary>
        /// Any exception from ApplyChanges keeps the dialog open. A cancellation is silent, a
        /// validation error is shown and then told it was shown, and any other exception has its
        /// message shown. The catch order puts the specific types before Exception.
        /// </summary>
        public override void OnOK ()
        {
            try {
                ApplyChanges ();
            } catch (OperationCanceledException) {
                return;
            } catch (ValidationErrorBase error) {
                MessageBox.Error (error.Message);
                error.OnErrorShown ();
                return;
            } catch (Exception ex) {
                MessageBox.Error (ex.Message);
                return;
            }

            if (IsModal) {
                EndModal (true);
            } else {
                Hide ();
            }
        }

        public virtual void ApplyChanges ()
        {    
        }

        public bool AutoDispose = true;

        void Init ()
        {
        }

        bool DoModalImpl ()
        {
			nint capt = Win32.GetCapture ();
			// Cancels any mouse capture so the captured window lets go before the nested loop
			// takes over.
			if (capt != IntPtr.Zero) {
				Win32.SendMessage (capt, WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);
			}

            try {
                result = new DialogState ();
                result.OwnerHandle = Owner == null ? IntPtr.Zero : Owner.Handle;
                this.Show ();
                Window.DisableTopLevelWindows (this);
                result.OwnerWasEnabled = false;
                if (result.OwnerHandle != IntPtr.Zero) {
                    // The owner is recorded as enabled only if it lacked WS_DISABLED, so
                    // EndModalImpl re-enables only an owner that was enabled before.
                    result.OwnerWasEnabled = (Win32.GetWindowLong (result.OwnerHandle, GWL_STYLE) & WS_DISABLED) == 0;
                    Win32.EnableWindow (result.OwnerHandle, false);
                }

                Win32.MSG msg = default(Win32.MSG);
                while (!result.Done) {
                    // WaitMessage blocks until input arrives, so an empty queue does not spin the
                    // loop.
                    if (!Win32.PeekMessage (out msg, IntPtr.Zero, 0, 0, PM_REMOVE)) {
                        Win32.WaitMessage ();
                    } else {
                        // Show keyboard cues once the keyboard is used
                        if (msg.message == WM_SYSKEYDOWN) {
                            // UIS_CLEAR with the flag in the high word clears the hidden state.
                            // Alt shows accelerator underlines, and Tab (virtual key 9) shows
                            // focus rectangles.
                            Win32.SendMessage (Handle, WM_UPDATEUISTATE, (IntPtr)((UISF_HIDEACCEL << 16) | UIS_CLEAR), IntPtr.Zero);
                        }
                        if (msg.message == WM_KEYDOWN && ((IntPtr)msg.wParam).ToInt32 () == 9) {
                            Win32.SendMessage (Handle, WM_UPDATEUISTATE, (IntPtr)((UISF_HIDEFOCUS << 16) | UIS_CLEAR), IntPtr.Zero);
                        }
                        var key = KeyHelper.KeyFromMessage (msg.message, msg.wParam, msg.lParam);
                        if (!PreTranslateMessage (ref msg, key)) {
                            Win32.TranslateMessage (ref msg);
                            Win32.DispatchMessage (ref msg);
                        }
                    }
                }

                // If the last message taken was WM_QUIT, it is posted again so the outer message
                // loop also ends.
                if (msg.message == WM_QUIT) {
                    Win32.PostQuitMessage (((IntPtr)msg.wParam).ToInt32 ());
                }

                return result.Result;
            } finally {
                // Cleared even when an exception escapes, so IsModal becomes false once the loop
                // is left.
                result = null;
            }
        }

        void EndModalImpl (bool value)
        {
            // The owner is re-enabled before Hide, so activation can return to it when the dialog
            // disappears.
            if (result.OwnerWasEnabled) {
                Win32.EnableWindow (result.OwnerHandle, true);
            }
            EnableTopLevelWindows ();
            Hide ();

            result.Result = value;
            // The loop reads Done after the current dispatch returns, then exits with Result.
            result.Done = true;
        }

        bool IsModalImpl ()
        {
            return result != null;
        }

        class DialogState
        {
            public bool Done;
            public bool Result;
            public IntPtr OwnerHandle;
            public bool OwnerWasEnabled;
        }

        DialogState result;

        protected internal override bool PreTranslateMessage (ref Win32.MSG msg, Key key)
        {
            // Order: base handling first, then Escape (virtual key 27) when enabled, then
            // IsDialogMessage for Tab and arrow navigation between controls.
            if (base.PreTranslateMessage (ref msg, key)) {
                return true;
            }
            if (EscapeKeyCloses) {
                if (msg.message == WM_KEYDOWN && ((IntPtr)msg.wParam).ToInt64 () == 27) {
                    Close ();
                    return true;
                }
            }
            if (Win32.IsDialogMessage (Handle, ref msg)) {
                return true;
            }
            return false;
        }

        protected internal override bool ShouldDisableOwner ()
        {
            // Returns false while modal, because DoModalImpl then disables and restores the owner
            // itself.
            return !IsModal;
        }

        protected internal override IntPtr WndProc (IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            IntPtr lr = IntPtr.Zero;
            // Messages that are reflected to child controls return their result without reaching
            // the base WndProc.
            if (MessageReflection.ReflectMessages (Handle, message, wParam, lParam, ref lr)) {
                return lr;
            }
            return base.WndProc (hWnd, message, wParam, lParam);
        }

        protected override bool impl_ShouldRepositionOnShow ()
        {
            return true;
        }
    }
}
