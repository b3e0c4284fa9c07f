using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GuiKit;

/// <summary>
/// The commands a user can bind to keys or buttons: every id handled by a [Command] method of
/// the program plus the commands of the main menu, leaving out those the edition disables. A
/// command is shown by its main-menu path when it has one, else by its id.
/// </summary>
public sealed class CommandCatalog
{
    static List<string> s_declared;
    readonly Dictionary<string, string> _menuNames = new Dictionary<string, string>();

    public CommandCatalog()
    {
        if (AppHost.Shell != null)
            CollectMenuNames(AppHost.Shell.Menu, null);
    }

    void CollectMenuNames(Menu menu, string path)
    {
        if (menu == null)
            return;
        foreach (var item in menu.Items)
        {
            if (item is Menu sub)
                CollectMenuNames(sub, Join(path, CleanTitle(sub.Title)));
            else if (item is MenuItem mi && mi.CommandId != null && !_menuNames.ContainsKey(mi.CommandId))
                _menuNames[mi.CommandId] = Join(path, CleanTitle(mi.Title));
        }
    }

    static string Join(string path, string title)
    {
        return string.IsNullOrEmpty(path) ? title : path + " > " + title;
    }

    static string CleanTitle(string title)
    {
        if (title == null)
            return string.Empty;
        int tab = title.IndexOf('\t');
        if (tab >= 0)
            title = title.Substring(0, tab);
        return title.Replace("&&", "\u0001").Replace("&", string.Empty).Replace("\u0001", "&");
    }

    static List<string> DeclaredCommands()
    {
        if (s_declared == null)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var type in typeof(CommandCatalog).Assembly.GetTypes())
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    foreach (CommandAttribute attr in method.GetCustomAttributes(typeof(CommandAttribute), false))
                        names.Add(attr.Name);
                }
            }
            s_declared = names.ToList();
        }
        return s_declared;
    }

    /// <summary>
    /// Authorized command ids, ordered by display name.
    /// </summary>
    public IEnumerable<string> GetCommandNames()
    {
        return DeclaredCommands().Concat(_menuNames.Keys)
            .Distinct()
            .Where(CommandAuth.IsCommandAuthorized)
            .OrderBy(GetDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public string GetDisplayName(string command)
    {
        string name;
        if (command != null && _menuNames.TryGetValue(command, out name) && !string.IsNullOrEmpty(name))
            return name;
        return command ?? string.Empty;
    }
}
