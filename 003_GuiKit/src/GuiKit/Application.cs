namespace GuiKit
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows.Threading;
    using GuiKit.WinInterop;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Utility class for dealing with application initialization and
    /// for main window activation.
    /// </summary>
    /// <remarks>
    /// Calling Run is optional. Most GuiKit functions will call and use
    /// the function if needed to initialize. Run should only be used in
    /// applications that need the Application.EndModalSession function.
    /// </remarks>
    [ComVisible(false)]
    public static class Application
    {
        /// <summary>
        /// Throws unless Run has been called; nothing in this class other than Run sets
        /// m_isRunning.
        /// </summary>
        internal static void EnsureRunning()
        {
            if (!m_isRunning)
                throw new InvalidOperationException(ResourceStrings.Get(65670600));
        }

        /// <summary>
        /// Init and UISynchronizationContext.Init run before any static member is used, so the
        /// native library, OLE and the 1 ms timer resolution are in place first.
        /// </summary>
        static Application()
        {
            Init();
            UISynchronizationContext.Init();

            // At process exit, pending messages are pumped, finalizers are forced so their posted
            // work reaches the UI thread, and only then is that thread drained and the context
            // shut down. Reordering these steps can leave finalizer work unprocessed.
            AppDomain.CurrentDomain.ProcessExit += delegate
                {
                    // Input and timer messages are dropped here so that shutdown does not start
                    // new user actions.
                    PumpEvents();

                    // Finalize everything
                    GC.Collect(2, GCCollectionMode.Forced, true);
                    GC.WaitForPendingFinalizers();

                    // Make sure UI thread has drained the queue
                    UIThread.Drain();
                    UISynchronizationContext.Done();
                };

            Console.WriteLine(ResourceStrings.Get(65670451));
        }

        /// <summary>
        /// Gets or sets the application's name. This is used when giving titles to windows
        /// </summary>
        public static string Name
        {
            get { return m_name; }

            set
            {
                m_name = value;
                InternalOnNameChanged();
            }
        }
        private static string m_name = ResourceStrings.Get(65670442);

        /// <summary>
        /// Gets or sets the application's main window
        /// </summary>
        public static Window MainWindow
        {
            get { return m_mainWindow; }

            set
            {
                // Only one main window may ever be set. Assigning the same window again is
                // allowed, and null can be assigned only while none is set.
                if (m_mainWindow != null && m_mainWindow != value)
                    throw new InvalidOperationException(ResourceStrings.Get(65670416));
                m_mainWindow = value;
            }
        }
        private static Window m_mainWindow;

        /// <summary>
        /// Runs the main application message pump until Quit() is called
        /// </summary>
        /// <param name="initCallback"></param>
        public static int Run(Func<object> initCallback)
        {
            m_isRunning = true;
            // Set before the callback runs, so code inside the callback already passes
            // EnsureRunning.
            return RunInternal(initCallback);
        }

        private static bool m_isRunning = false;

        public interface ICloseListener
        {
            bool CanClose();
            void OnClose();
        }

        /// <summary>
        /// Registers an object to receive application close notifications
        /// </summary>
        /// <param name="listener"></param>
        public static void RegisterCloseListener(ICloseListener listener)
        {
            m_closeListeners.Add(listener);
        }

        /// <summary>
        /// Revokes an application close notification listener
        /// </summary>
        /// <param name="listener"></param>
        public static void RevokeCloseListener(ICloseListener listener)
        {
            m_closeListeners.Remove(listener);
        }

        /// <summary>
        /// Returns true if the application can close. Will call ICloseListeners to
        /// allow them to cancel the close by returning false
        /// </summary>
        /// <returns></returns>
        public static bool CanClose()
        {
            // IsClosing reads true only while listeners are being asked. It is reset on both the
            // veto path and the success path.
            m_isClosing = true;
            // Listeners are asked newest first. The first one that returns false stops the loop,
            // so earlier-registered listeners are not asked.
            for (int i = m_closeListeners.Count - 1; i >= 0; i--)
            {
                if (!m_closeListeners[i].CanClose())
                {
                    m_isClosing = false;
                    return false;
                }
            }
            m_isClosing = false;

            return true;
        }

        private static List<ICloseListener> m_closeListeners = new List<ICloseListener>();

        /// <summary>
        /// Returns true if currently in process of closing the app (between Close() and CloseAndQuit()
        /// </summary>
        public static bool IsClosing { get { return m_isClosing; } }

        private static bool m_isClosing = false;

        /// <summary>
        /// Closes the app by calling the close listeners and then quitting the app
        /// </summary>
        public static void CloseAndQuit()
        {
            // m_isClosing is never reset here. Once CloseAndQuit runs, IsClosing stays true.
            m_isClosing = true;

            // CanClose has already been called
            // Give close listeners a chance to prepare (e.g. save documents).
            for (int i = m_closeListeners.Count - 1; i >= 0; i--)
            {
                m_closeListeners[i].OnClose();
            }

            Quit();
        }

        /// <summary>
        /// A convienence function which calls CanClose() and, if true, CloseAndQuit(). Returns
        /// true if the app is closed, or false if it is canceled
        /// </summary>
        /// <returns></returns>
        public static bool Close()
        {
            if (!CanClose())
                return false;
            CloseAndQuit();
            return true;
        }

        /// <summary>
        /// Quits the application
        /// </summary>
        public static void Quit()
        {
            InternalQuit();
        }

        /// <summary>
        /// Gets the window state requested by Explorer or command line shell when it starts the application, if any.
        /// </summary>
        public static WindowState? ShellRequestedWindowsState
        {
            get { return InternalGetShellWindowState(); }
        }

        /// <summary>
        /// Tell the system to enable standard cut/copy/paste commands for app (WPF-like behaviour)
        /// </summary>
        /// <param name="enable"></param>
        public static void EnableOsxEditMenuCommands(bool enable)
        {
            InternalEnableOsxEditMenuCommands(enable);
        }

        /// <summary>
        /// Customize the OS X app menu with application specific menu items
        /// </summary>
        public static Menu OsxAppMenu
        {
            get => m_appMenu;
            set
            {
                m_appMenu = value;
                InternalInstallCustomAppMenu();
            }
        }
        private static Menu m_appMenu;

        /// <summary>
        /// Start a modal session, beginning the local quit loop.
        /// </summary>
        /// <param name="window">The window to show</param>
        /// <returns></returns>
        public static IDisposable StartModalSession(Window window)
        {
            // Ensure that the specified window has a modal owner, if possible
            if (window.Owner == null && Window.Active != window)
                window.Owner = Window.Active;

            // Show the window
            window.Show();

            // Only one session is tracked. Starting a second session replaces this field, and the
            // first session's end then clears it.
            m_modalSessionWindow = window;

            // Also resets the cancel flag, so a cancel left over from an earlier session does not
            // end this one at once.
            Application.DisableOtherAppsWhileUpdatingGui(window);

            // Return a disposable that will end the modal session
            return new ModalSessionScope();
        }

        /// <summary>
        /// Disposing the scope ends whichever modal session is current, not necessarily the one
        /// that created it. Disposing it twice calls EndModalSession twice.
        /// </summary>
        private sealed class ModalSessionScope : IDisposable
        {
            public ModalSessionScope()
            {
            }

            public void Dispose()
            {
                EndModalSession();
            }
        }

        /// <summary>
        /// Call periodically from user code while in a modal session
        /// </summary>
        public static bool ContinueModalSession()
        {
            return InternalContinueModalSession();
        }

        /// <summary>
        /// Tell the current modal session to cancel. Typically in response
        /// to the user choosing to cancel a modal dialog. May be overridden by apps.
        /// </summary>
        public static void CancelModalSession()
        {
            InternalCancelModalSession();
        }

        /// <summary>
        /// call when the current modal session is over.
        /// </summary>
        public static void EndModalSession()
        {
            // Other top-level windows are enabled again before the owner is activated, because
            // activating a disabled window would not work.
            Application.EnableOtherAppsAfterUpdatingGui();

            if (ModalSessionWindow != null && ModalSessionWindow.Owner != null)
                ModalSessionWindow.Owner.Activate();

            m_modalSessionWindow = null;
        }

        /// <summary>
        /// Busy-loops while pumping messages until the timer sets the flag. The loop keeps going
        /// even if the session is cancelled, since the result of ContinueModalSession is ignored
        /// here.
        /// </summary>
        public static void SleepModalSession(double seconds)
        {
            var timeout = false;
            var t = new Timer(seconds, _ => timeout = true);
            t.Start();
            while (!timeout)
                ContinueModalSession();
        }

        /// <summary>
        /// Returns the active modal session window
        /// </summary>
        public static Window ModalSessionWindow
        {
            get { return m_modalSessionWindow; }
        }

        /// <summary>
        /// Enable or disable trapping of unhandled exceptions.
        /// If enabled, unhandled exceptions of the app domain are passed
        /// to HandleException.
        ///
        /// The default is to turn off trapping of exceptions
        /// </summary>
        public static bool TrapExceptions
        {
            get { return m_trapExceptions; }
            set
            {
                // Returning early on an unchanged value keeps the handler from being subscribed
                // twice, which would make it run twice per exception.
                if (m_trapExceptions == value)
                    return;
                m_trapExceptions = value;
                if (m_trapExceptions)
                    AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                else
                    AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            }
        }
        private static bool m_trapExceptions = false;

        internal static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // canIgnore is false because an app-domain unhandled exception cannot be resumed.
            HandleException((Exception)e.ExceptionObject, false);
        }

        /// <summary>
        /// The default exception handler. Can be overridden by app.
        /// </summary>
        public static Action<Exception, bool> ExceptionHandler;

        /// <summary>
        /// Handle an exception by passing it to the ExceptionHandler, if one is set.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="canIgnore"></param>
        public static void HandleException(Exception x, bool canIgnore)
        {
            // With no handler set, the exception is silently ignored here.
            if (ExceptionHandler != null)
                ExceptionHandler(x, canIgnore);
        }

        #region Win32 Implementation

        internal static void Initialize()
        {
        }

        private static void Init()
        {
            // Chooses the native library name by pointer size: 8 bytes means a 64-bit process.
            string mode = Marshal.SizeOf(typeof(IntPtr)) == 8 ? ResourceStrings.Get(65670557) : ResourceStrings.Get(65670531);
            var filename = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), string.Format(ResourceStrings.Get(65670551), mode));

            // The library is loaded early only if it sits next to the entry assembly. A missing
            // file is not an error here.
            if (File.Exists(filename))
                Win32.LoadLibrary(filename);

            OleInitialize(IntPtr.Zero);
            // Raises the system timer resolution to 1 ms, which makes sleeps and timers more
            // precise.
            Win32.timeBeginPeriod(1);
        }

        [DllImport("ole32.dll", EntryPoint = "OleInitialize")]
        private static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll", EntryPoint = "OleUninitialize")]
        private static extern int OleUninitialize();

        private static void InternalOnNameChanged()
        {
        }

        private static void InternalEnableOsxEditMenuCommands(bool enable)
        {
        }

        private static void InternalInstallCustomAppMenu()
        {
        }

        private static int RunInternal(Func<object> a)
        {
            var r = a();
            // The callback's result controls startup. An int is returned at once as the exit code.
            // A Window becomes the main window and the loop starts. Anything else, or a Quit
            // during the callback, returns 0 without pumping.
            if (r is int)
                return (int)r;
            if (r is Window && !m_quitRequested)
                MainWindow = r as Window;
            else
                return 0;

            if (MainWindow != null)
                MainWindow.Show();

            Win32.MSG msg;
            // GetMessage returns false on WM_QUIT, which InternalQuit posts, so the loop ends
            // there.
            while (Win32.GetMessage(out msg, IntPtr.Zero, 0, 0))
            {
                HandleMessage(ref msg);
            }
            return 0;
        }

        private static Window m_modalSessionWindow;

        private static bool m_modalSessionIsCanceled = false;

        private static bool m_quitRequested;

        private static void DisableOtherAppsWhileUpdatingGui(Window activeWindow)
        {
            m_modalSessionIsCanceled = false;

            Window.DisableTopLevelWindows(activeWindow);
        }

        private static bool InternalContinueModalSession()
        {
            // Checked first so that a cancel requested before this call takes effect without
            // pumping.
            if (m_modalSessionIsCanceled)
                return false;

            for (; ; )
            {
                Win32.MSG msg;
                // Removes and handles every pending message, then returns without waiting. A
                // cancel raised by a handled message is seen on the return.
                if (!Win32.PeekMessage(out msg, IntPtr.Zero, 0, 0, 1))
                    return !m_modalSessionIsCanceled;

                HandleMessage(ref msg);
            }
        }

        private static void InternalCancelModalSession()
        {
            m_modalSessionIsCanceled = true;
        }

        private static void EnableOtherAppsAfterUpdatingGui()
        {
            Window.EnableTopLevelWindows();
        }

        private static void PumpEvents()
        {
            for (;;)
            {
                Win32.MSG msg;
                if (!Win32.PeekMessage(out msg, IntPtr.Zero, 0, 0, 1))
                    break;

                // Input and timer (WM_TIMER) messages are dropped
                if (IsInputMessage(msg.message) || msg.message == 0x113)
                {
                    // Button-up and key-up messages get 0x1f (WM_CANCELMODE) sent to their window,
                    // so that a capture or mode started by the dropped down-message is ended.
                    if (IsDefaultActionMessage(msg.message))
                        Win32.SendMessage(msg.hWnd, 0x1f, IntPtr.Zero, IntPtr.Zero);
                    continue;
                }

                Win32.DispatchMessage(ref msg);
            }
        }

        /// <summary>
        /// Converts and handles Win32 messages for the caller. Useful for pumping messages when entering modal states.
        /// </summary>
        /// <param name="msg"></param>
        private static void HandleMessage(ref Win32.MSG msg)
        {
            // A ref parameter cannot be captured by a lambda, so a copy is made. Changes made by
            // the UI thread do not flow back to the caller.
            var _msg = msg;
            UiDispatcher.Invoke(() =>
                {
                    if (!PreTranslateMessage(ref _msg))
                    {
                        Win32.TranslateMessage(ref _msg);
                        Win32.DispatchMessage(ref _msg);
                    }
                });
        }

        internal static bool IsSystemWindow(nint hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return false;

            // Bit 0x8 of WM_GETDLGCODE is DLGC_HASSETSEL, which edit-type controls return. A
            // class-name match is also accepted.
            return (Win32.SendMessage(hWnd, Win32.WM_GETDLGCODE, IntPtr.Zero, IntPtr.Zero).ToInt32() & 0x8) != 0 ||
                   string.Compare(Win32.GetClassName(hWnd), ResourceStrings.Get(65670258), true) == 0;
        }

        private static bool PreTranslateMessage(ref Win32.MSG msg)
        {
            if (msg.message == Win32.WM_KEYDOWN || msg.message == Win32.WM_SYSKEYDOWN ||
                msg.message == Win32.WM_KEYUP || msg.message == Win32.WM_SYSKEYUP ||
                msg.message == Win32.WM_CHAR
                || msg.message == Win32.WM_SYSCHAR
                || msg.message == 0x20A  // WM_MOUSEWHEEL
                || msg.message == 0x20E) // WM_MOUSEHWHEEL
            {
                var key = Keyboard.KeyFromMessage(msg.message, msg.wParam, msg.lParam);

                // Avoid intercepting keystrokes going into other apps.
                // Controls in GuiKit apps can overrride to receive all input, but that doesn't include other Apps.
                if (!IsSystemWindow(Win32.GetFocus()))
                {
                    // Windows are tried newest first, and the first one that handles the message
                    // consumes it.
                    foreach (var w in Window.AllWindows.Reverse())
                        if (w.PreTranslateGlobalMessage(ref msg, key))
                            return true;
                }

                // The message goes to the top-level window that contains the target child, even if
                // no global handler took it.
                var clicked = TopLevelWindow(msg.hWnd);
                var win = Window.FromHandle(clicked);
                if (win != null && win.PreTranslateMessage(ref msg, key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the root level window parent or *this* if this isn't a child window.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        public static nint TopLevelWindow(nint hWnd)
        {
            for (; ; )
            {
                if (hWnd == IntPtr.Zero)
                    break;
                // Walking up stops at the first window without WS_CHILD. A null handle is returned
                // unchanged.
                if ((Win32.GetWindowLong(hWnd, Win32.GWL_STYLE) & Win32.WS_CHILD) == 0)
                    break;
                hWnd = Win32.GetParent(hWnd);
            }
            return hWnd;
        }

        private static void InternalQuit()
        {
            // RunInternal checks this flag, so a Quit called during the init callback keeps the
            // main window from ever being shown.
            m_quitRequested = true;
            Win32.PostQuitMessage(0);
        }

        internal static bool IsMouseMessage(uint msg)
        {
            // 0x20D is WM_XBUTTONDBLCLK, so wheel and X-button messages are included.
            if (msg >= Win32.WM_MOUSEFIRST && msg <= 0x20D)
                return true;

            if (msg >= Win32.WM_NCMOUSEMOVE && msg <= 0xA9)
                return true;
            return false;
        }

        internal static bool IsKeyboardMessage(uint msg)
        {
            // 0x109 is the upper bound of the key range, which takes in WM_UNICHAR.
            if (msg >= Win32.WM_KEYFIRST && msg <= 0x109)
                return true;
            if (msg >= Win32.WM_SYSKEYDOWN && msg <= Win32.WM_SYSDEADCHAR)
                return true;
            return false;
        }

        internal static bool IsGestureMessage(uint msg)
        {
            // Touch and pointer gesture ranges.
            if (msg >= 0x245 && msg <= 0x24A)
                return true;
            if (msg >= 0x241 && msg <= 0x243)
                return true;
            return false;
        }

        internal static bool IsDefaultActionMessage(uint msg)
        {
            switch (msg)
            {
                case 0xA2:  // WM_NCLBUTTONUP
                case 0xA5:  // WM_NCRBUTTONUP
                case 0xA8:  // WM_NCMBUTTONUP

                case 0x101: // WM_KEYUP
                case 0x105: // WM_SYSKEYUP

                case 0x202: // WM_LBUTTONUP
                case 0x205: // WM_RBUTTONUP
                case 0x208: // WM_MBUTTONUP
                    return true;
            }
            return false;
        }

        internal static bool IsInputMessage(uint msg)
        {
            return IsMouseMessage(msg) || IsKeyboardMessage(msg) || IsGestureMessage(msg);
        }

        private static WindowState? InternalGetShellWindowState()
        {
            switch (Win32.StartupInfo.GetInitialWindowStyle())
            {
                case ProcessWindowStyle.Minimized:
                    return WindowState.Minimized;
                case ProcessWindowStyle.Maximized:
                    return WindowState.Maximized;
            }
            return null;
        }

        #endregion
    }
}
