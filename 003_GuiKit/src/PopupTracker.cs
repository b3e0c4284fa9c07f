/*
 * Runs a modal message loop for a stack of popups kept in one static instance. The first
 * TrackPopup call pushes its popup and pumps messages until the stack empties, while nested calls
 * only push and return zero, leaving the work to the outer pump. The pump sends keyboard and wheel
 * input to the top popup and closes it on Escape or a system key. It cancels the whole stack when
 * the active window changes or a button goes down outside every popup; StopTracking empties the
 * stack and sets what the outer call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Internal;
using GuiKit.WinInterop;

internal sealed class PopupTracker
{
    private const uint WM_MOUSEHWHEEL = 0x020E;
    private const uint WM_NCPOINTERDOWN = 0x0242;
    private const uint WM_POINTERDOWN = 0x0246;

    private static PopupTracker s_instance = new PopupTracker();
    private int m_result;
    private Rectangle m_trackingArea;
    private OwnerMessageRelay m_messageRelay;
    private List<IPopup> m_popupStack = new List<IPopup>();

    public static int TrackPopup(IPopup popup, Rectangle trackingArea)
    {
        return s_instance.RunTracking(popup, trackingArea);
    }

    public static void StopTracking(int result)
    {
        s_instance.DoCancel(result);
    }

    public int RunTracking(IPopup popup, Rectangle trackingArea)
    {
        OnBeforeTrack(popup);

        m_popupStack.Add(popup);
        popup.OnTrackingStarted();
        popup.OnTrackingActivate();

        // Only the outermost call runs the pump and returns m_result; a call that finds the pump
        // already running returns 0 at once.
        if (m_popupStack.Count > 1)
            return 0;

        m_result = 0;
        m_trackingArea = trackingArea;

        TrackMessagePump(popup);

        TrimPopupStack(null);

        return m_result;
    }

    private void DoCancel(int result)
    {
        TrimPopupStack(null);
        // The result is set after trimming, so this value is what the outer RunTracking returns
        // once the pump sees the empty stack.
        m_result = result;
    }

    /// <summary>
    /// Pops popups until targetPopup is on top, or until the stack is empty for null. Only the
    /// first popped popup is deactivated, each popped one is finished, and the new top is
    /// reactivated. Example: trimming [A,B,C] to A calls C.Deactivate, C.Finished, B.Finished, then
    /// A.Activate.
    /// </summary>
    private void TrimPopupStack(IPopup targetPopup)
    {
        bool changed = true;

        while (m_popupStack.Count > 0 && m_popupStack[m_popupStack.Count - 1] != targetPopup)
        {
            IPopup popup = m_popupStack[m_popupStack.Count - 1];

            if (changed)
            {
                popup.OnTrackingDeactivate();
                changed = false;
            }

            popup.OnTrackingFinished();

            m_popupStack.RemoveAt(m_popupStack.Count - 1);
        }

        if (!changed && m_popupStack.Count > 0)
            m_popupStack[m_popupStack.Count - 1].OnTrackingActivate();
    }

    private void OnBeforeTrack(IPopup popup)
    {
        if (popup.CancelParentMode)
            Win32.SendMessage(Win32.GetActiveWindow(), Win32.WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);

        // Reset the mouse cursor to the basic arrow.
        Win32.SetCursor(Win32.LoadCursor(IntPtr.Zero, (IntPtr)Win32.IDC_ARROW));
    }

    private void TrackMessagePump(IPopup popup)
    {
        IntPtr topWindow = Win32.GetActiveWindow();

        if (popup.CancelParentMode)
            Win32.SendMessage(topWindow, Win32.WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);

        m_messageRelay = new OwnerMessageRelay(popup.Handle);

        Win32.MSG msg;

        // Ends through DoCancel or when Escape closes the last popup.
        while (m_popupStack.Count > 0)
        {
            // Any change of the active window cancels all popups with result 0.
            if (Win32.GetActiveWindow() != topWindow)
            {
                DoCancel(0);
                break;
            }

            // Peeking without removal lets the message be inspected first and, for a click outside
            // the tracking area, left queued for normal processing after tracking ends.
            if (!Win32.PeekMessage(out msg, IntPtr.Zero, 0, 0, 0))
            {
                Win32.WaitMessage();
                continue;
            }

            IPopup targetPopup = null;
            bool eventInArea = true;
            bool handled = true;
            IntPtr targetWindow = msg.hWnd;

            if (Application.IsKeyboardMessage(msg.message))
            {
                // Escape or any system key closes only the top popup; handled stays false, so the
                // key is removed from the queue but not dispatched.
                if ((msg.message == Win32.WM_KEYDOWN && msg.wParam.ToInt32() == Win32.VK_ESCAPE)
                    || msg.message == Win32.WM_SYSKEYDOWN)
                {
                    m_popupStack[m_popupStack.Count - 1].OnTrackingDeactivate();
                    m_popupStack[m_popupStack.Count - 1].OnTrackingFinished();
                    m_popupStack.RemoveAt(m_popupStack.Count - 1);
                    if (m_popupStack.Count > 0)
                        m_popupStack[m_popupStack.Count - 1].OnTrackingActivate();
                    handled = false;
                }
                else
                {
                    targetPopup = m_popupStack[m_popupStack.Count - 1];
                    targetWindow = targetPopup.KeyboardTarget;
                }
            }
            else if (msg.message == Win32.WM_MOUSEWHEEL || msg.message == WM_MOUSEHWHEEL)
            {
                // Wheel input goes to the top popup's keyboard target regardless of cursor
                // position.
                targetPopup = m_popupStack[m_popupStack.Count - 1];
                targetWindow = targetPopup.KeyboardTarget;
            }
            else if (Application.IsMouseMessage(msg.message) || Application.IsGestureMessage(msg.message)
                || msg.message == WM_MOUSEHWHEEL)
            {
                Win32.POINT p;
                Win32.GetCursorPos(out p);

                // Searches from the top of the stack for the popup whose window is the message
                // window or one of its ancestors.
                for (int i = m_popupStack.Count - 1; i >= 0; i--)
                {
                    if (m_popupStack[i].Handle == msg.hWnd || Win32.IsChild(m_popupStack[i].Handle, msg.hWnd))
                    {
                        targetPopup = m_popupStack[i];
                        break;
                    }
                }

                if (targetPopup == null)
                {
                    switch (msg.message)
                    {
                        case Win32.WM_NCLBUTTONDBLCLK:
                        case Win32.WM_NCLBUTTONDOWN:
                        case Win32.WM_NCMBUTTONDBLCLK:
                        case Win32.WM_NCMBUTTONDOWN:
                        case Win32.WM_NCRBUTTONDBLCLK:
                        case Win32.WM_NCRBUTTONDOWN:
                        case Win32.WM_LBUTTONDBLCLK:
                        case Win32.WM_LBUTTONDOWN:
                        case Win32.WM_MBUTTONDBLCLK:
                        case Win32.WM_MBUTTONDOWN:
                        case Win32.WM_RBUTTONDBLCLK:
                        case Win32.WM_RBUTTONDOWN:
                        case WM_NCPOINTERDOWN:
                        case WM_POINTERDOWN:
                            // A press outside all popups cancels every popup. Inside the tracking
                            // area the press is removed and dropped; outside it the press stays
                            // queued and reaches its own window after tracking.
                            eventInArea = m_trackingArea.Contains(GeometryUtils.FromWin32(p, SystemMetrics.SystemScale));
                            handled = false;
                            DoCancel(0);
                            break;

                        default:
                            break;
                    }
                }
            }

            if (eventInArea)
            {
                // This removal refetches msg, so the retarget must come after it.
                Win32.PeekMessage(out msg, msg.hWnd, msg.message, msg.message, Win32.PM_REMOVE);
                msg.hWnd = targetWindow;
            }

            if (handled)
            {
                // Make sure the message target is correct.
                msg.hWnd = targetWindow;
                Win32.TranslateMessage(ref msg);
                Win32.DispatchMessage(ref msg);
            }
        }

        m_messageRelay.Detach();
    }

    /// <summary>
    /// Subclasses the window that had focus when tracking began, posts a copy of each WM_MOUSEWHEEL
    /// it receives to the popup window, and still lets the focused window process the message.
    /// Nothing is attached when no window has focus.
    /// </summary>
    private sealed class OwnerMessageRelay : NativeWindow
    {
        private IntPtr m_forwardWindow;

        public OwnerMessageRelay(IntPtr forwardWindow)
        {
            m_forwardWindow = forwardWindow;
            if (Win32.GetFocus() != IntPtr.Zero)
                Attach(Win32.GetFocus());
        }

        public override IntPtr WndProc(uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == Win32.WM_MOUSEWHEEL)
                Win32.PostMessage(m_forwardWindow, msg, wParam, lParam);
            return base.WndProc(msg, wParam, lParam);
        }
    }
}
