/*
 * Creates one activation context, during type initialization, from a manifest resource in the
 * executing assembly, and hands out disposable scopes that activate it. EnableVisualStyles(true)
 * keeps the context active until the returned object is disposed, while false returns a scope that
 * does nothing. The first call of either kind also initializes the common controls, inside the
 * context when true was passed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

internal sealed class VisualStyleContext
{
    private static IntPtr s_manifestContext;
    private static bool s_initComCtlLib;

    static VisualStyleContext()
    {
        Win32.ACTCTX context = new Win32.ACTCTX();
        context.cbSize = Marshal.SizeOf(typeof(Win32.ACTCTX));
        context.lpSource = Assembly.GetExecutingAssembly().Location;
        context.dwFlags = Win32.ACTCTX_FLAG_RESOURCE_NAME_VALID;
        context.lpResourceName = 2;
        s_manifestContext = Win32.CreateActCtx(ref context);
    }

    public static IDisposable EnableVisualStyles(bool comCtlLib)
    {
        IDisposable disposable = new ActivationScope(comCtlLib ? s_manifestContext : IntPtr.Zero);

        if (!s_initComCtlLib)
        {
            Win32.INITCOMMONCONTROLSEX init = new Win32.INITCOMMONCONTROLSEX();
            Win32.InitCommonControlsEx(ref init);
            s_initComCtlLib = true;
        }

        return disposable;
    }

    private sealed class ActivationScope : IDisposable
    {
        private IntPtr m_cookie;

        public ActivationScope(IntPtr context)
        {
            if (context != IntPtr.Zero)
                Win32.ActivateActCtx(context, out m_cookie);
        }

        public void Dispose()
        {
            // The cookie stays zero when nothing was activated, so disposing such a scope does
            // nothing.
            if (m_cookie != IntPtr.Zero)
                Win32.DeactivateActCtx(0, m_cookie);
        }
    }
}
