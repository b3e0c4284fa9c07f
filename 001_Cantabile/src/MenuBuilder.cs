/*
 * Fills a text-insert menu with a fixed set of localized entries for a text target. The caller
 * passes the target as a delegate and the base class receives it. Separators split the entries
 * into groups. The last item does not insert text: clicking it opens a documentation page.
 */
using System;
using GuiKit;
using GuiKit.Forms;

public sealed class MenuBuilder : TextInsertMenu
{
    public MenuBuilder(Func<TextBase> target) : base(target)
    {
        // InitItems is assigned only after the base constructor has stored the target.
        InitItems = SetupMenu();
    }

    /// <summary>
    /// Static and called once per constructor call, so each menu gets its own array and its own
    /// localized strings.
    /// </summary>
    static MenuBase[] SetupMenu()
    {
        // Each entry pairs a key with localized text, and some entries also pass true as a third
        // argument.
        return new MenuBase[]
            {
                new MenuEntry("1.1", Localizer.Localize("2.1"), true),
                new MenuEntry("2.1", Localizer.Localize("2.2"), true),
                new MenuSeparator(),

                new MenuEntry("3.1", Localizer.Localize("3.2"), true),
                new MenuEntry("3.3", Localizer.Localize("3.4"), true),
                new MenuEntry("3.5", Localizer.Localize("3.6"), true),
                new MenuSeparator(),

                new MenuEntry("4.1", Localizer.Localize("4.2")),
                new MenuEntry("4.3", Localizer.Localize("4.4")),
                new MenuEntry("4.5", Localizer.Localize("4.6")),
                new MenuSeparator(),

                new MenuEntry("5.1", Localizer.Localize("5.2")),
                new MenuEntry("5.3", Localizer.Localize("5.4"), true),
                new MenuEntry("5.5", Localizer.Localize("5.6"), true),
                new MenuEntry("5.7", Localizer.Localize("5.8"), true),
                new MenuEntry("5.9", Localizer.Localize("5.10"), true),
                new MenuSeparator(),

                new MenuEntry("6.1", Localizer.Localize("6.2"), true),
                new MenuEntry("6.3", Localizer.Localize("6.4"), true),
                new MenuSeparator(),

                new MenuItem("7.1", null) { Clicked = m => Platform.OpenURL("http://docs.example") },
            };
    }
}
