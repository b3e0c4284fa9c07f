/*
 * Registers route handlers on a Router by wrapping each path, method string, handler delegate and
 * option flag in a RouteHandler2 and passing it to Router.Use. The two general Register overloads
 * do that wrapping, one for synchronous Action handlers and one for Task-returning handlers. The
 * Primary, Secondary, Tertiary and Quaternary helpers each fetch a fixed method string from
 * StringTable2 by its integer key and forward it to the matching Register.
 */
using System;
using System.Threading.Tasks;
using SkiaSharp;

internal static class CommandExtensions
{
    public static void Register(this Router router, string path, string method, System.Action<WebRequestContext> handler, bool option)
    {
        router.Use(new RouteHandler2(path, method, handler, option));
    }
    public static void RegisterPrimary(this Router router, string path, System.Action<WebRequestContext> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1952114776), handler, option);
    }
    public static void RegisterSecondary(this Router router, string path, System.Action<WebRequestContext> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1952115637), handler, option);
    }
    public static void RegisterTertiary(this Router router, string path, System.Action<WebRequestContext> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1951956380), handler, option);
    }
    public static void RegisterQuaternary(this Router router, string path, System.Action<WebRequestContext> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1951956367), handler, option);
    }
    /// <summary>
    /// An async lambda converts to both Action and this Func type, and C# overload resolution
    /// prefers this overload because the lambda's inferred return type is Task, so async handlers
    /// land here instead of becoming async void Actions.
    /// </summary>
    public static void Register(this Router router, string path, string method, System.Func<WebRequestContext, System.Threading.Tasks.Task> handler, bool option)
    {
        router.Use(new RouteHandler2(path, method, handler, option));
    }
    /// <summary>
    /// Uses the same StringTable2 key as the synchronous RegisterPrimary, so a helper name gives
    /// one method string in both overload sets; Secondary, Tertiary and Quaternary pair up the same
    /// way.
    /// </summary>
    public static void RegisterPrimary(this Router router, string path, System.Func<WebRequestContext, System.Threading.Tasks.Task> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1952114776), handler, option);
    }
    public static void RegisterSecondary(this Router router, string path, System.Func<WebRequestContext, System.Threading.Tasks.Task> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1952115637), handler, option);
    }
    public static void RegisterTertiary(this Router router, string path, System.Func<WebRequestContext, System.Threading.Tasks.Task> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1951956380), handler, option);
    }
    public static void RegisterQuaternary(this Router router, string path, System.Func<WebRequestContext, System.Threading.Tasks.Task> handler, bool option)
    {
        Register(router, path, StringTable2.GetString(-1951956367), handler, option);
    }
}
