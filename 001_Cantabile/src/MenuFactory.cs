/*
 * Builds the main menu bar as one nested tree of GuiKit menus, menu items and separators, and
 * returns it after three follow-up steps. Every label is a StringTable2 lookup passed through
 * Localizer.Localize, and each item carries a command identifier. In the first two top-level menus
 * that identifier is a literal such as "File.New", except inside the submenu nested in the first;
 * everywhere else it comes from StringTable2. Three menus fill themselves through MenuOpening
 * callbacks when opened. Two locals are assigned from inside the initializers so that later code
 * can reach those exact nodes.
 */
using System.Collections.Generic;
using System.Linq;

internal static class MenuFactory
{
    /// <summary>
    /// Each call builds and returns a new tree, with nothing cached, so every call looks up every
    /// localized string again. The three MenuOpening lambdas reach AppHost.Shell through static
    /// access rather than through a value taken here. They therefore see the shell's state at the
    /// moment a submenu opens, not at the moment the tree was built.
    /// </summary>
    public static GuiKit.Menu CreateMainMenu()
    {
        // Starts null and is set only once, inside the initializer of the seventh top-level menu.
        // That menu's MenuOpening lambda reads this variable itself, not a copy. The assignment
        // finishes before this method returns, so the lambda never sees null when it runs.
        GuiKit.MenuBase toolsSeparator = null;
        // Set from inside the first top-level menu's initializer, so that the edition check after
        // construction can detach this exact submenu. It is non-null once the array below has been
        // built.
        GuiKit.Menu recentSetListsMenu = null;

        // The root container has a null label, and its items are the eight top-level menus.
        var menu = new GuiKit.Menu(null);
        // The whole tree is one array literal, so every nested node, including both captured
        // locals, exists before any statement after this assignment runs.
        menu.InitItems = new GuiKit.MenuBase[]
        {
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952110255)))
            {
                // Items here use literal command ids in the File namespace, apart from the item
                // bound to "OpenRecentPlaceholder". The nested submenu is the exception, since its
                // ids come from StringTable2. The File.Exit item at the end is the first of three
                // items guarded by a macOS check.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110267)), "File.New"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110219)), "File.NewPreUnit"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110239)), "File.Open"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089745)), "OpenRecentPlaceholder"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110315)), "File.OpenLast"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110334)), "File.OpenNext"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110291)), "File.OpenPrevious"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110113)), "File.ExportConfig"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952110129)))
                    {
                        // Three labels here reuse the keys of the parent's items bound to
                        // File.Open, OpenRecentPlaceholder and File.OpenLast, but bind to
                        // different command ids. Changing one of those label keys changes the text
                        // in both places while the commands stay separate. This submenu has
                        // fifteen items in five groups split by separators.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110081)), StringTable2.Get(-1952082770)),
                            new GuiKit.MenuSeparator(),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110097)), StringTable2.Get(-1952082208)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110112)), StringTable2.Get(-1952082290)),
                            new GuiKit.MenuSeparator(),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110239)), StringTable2.Get(-1952082249)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089745)), StringTable2.Get(-1952082084)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110315)), StringTable2.Get(-1952082105)),
                            new GuiKit.MenuSeparator(),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110191)), StringTable2.Get(-1952083548)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110151)), StringTable2.Get(-1952082367)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952110171)), StringTable2.Get(-1952082431)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108975)), StringTable2.Get(-1952082234)),
                            new GuiKit.MenuSeparator(),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108949)), StringTable2.Get(-1952082153)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109031)), StringTable2.Get(-1952082119)),
                        }
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109053)))
                    {
                        // The contents are rebuilt on every opening from GetRecentSongs(), and the
                        // lambda's argument a is passed through as the second BuildRecentMenu
                        // argument. The fourth argument opens the chosen file with OpenFile(fn,
                        // null). No InitItems is given, so this submenu has no fixed entries of
                        // its own, and KeepEvenIfEmpty is set on it.
                        MenuOpening = a => RecentFilesExtensions.BuildRecentMenu(AppHost.Shell.GetRecentSongs(), a, null, (fn) => AppHost.Shell.OpenFile(fn, null)),
                        KeepEvenIfEmpty = true,
                    },
                    recentSetListsMenu = new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109009)))
                    {
                        // Follows the same pattern as the submenu above but is fed from
                        // GetRecentSetLists(). Assigning it to recentSetListsMenu here is what
                        // lets the code after construction remove it by reference.
                        MenuOpening = a => RecentFilesExtensions.BuildRecentMenu(AppHost.Shell.GetRecentSetLists(), a, null, (fn) => AppHost.Shell.OpenFile(fn, null)),
                        KeepEvenIfEmpty = true,
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108841)), "File.Exit") { OnlyIf = !GuiKit.Platform.IsOSX },
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952108853)))
            {
                // Every entry here uses a literal Edit id: nine items in four groups. The label
                // key of the Edit.Paste item is reused by an item in the next top-level menu,
                // which is bound to a StringTable2 command id instead.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108802)), "Edit.Undo"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108820)), "Edit.Redo"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952098248)), "Edit.Cut"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108911)), "Edit.Copy"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086620)), "Edit.Paste"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952090422)), "Edit.InsertAction"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108921)), "Edit.MoveUp"),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108873)), "Edit.MoveDown"),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108895)), "Edit.Delete"),
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952099781)))
            {
                // From this menu on, both labels and command ids come from StringTable2. This menu
                // holds fifteen direct items and two nested submenus, with separators between the
                // groups.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108716)), StringTable2.Get(-1952088283)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108730)), StringTable2.Get(-1952088114)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086626)), StringTable2.Get(-1952086637)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086656)), StringTable2.Get(-1952086604)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952066987)), StringTable2.Get(-1952067000)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086620)), StringTable2.Get(-1952085414)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108688)), StringTable2.Get(-1952086548)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952085436)), StringTable2.Get(-1952085387)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952085401)), StringTable2.Get(-1952085482)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952067867)), StringTable2.Get(-1952082788)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952067900)), StringTable2.Get(-1952082809)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952108701)))
                    {
                        // A two-item submenu with no separator, placed between two separators.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108782)), StringTable2.Get(-1952081692)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108798)), StringTable2.Get(-1952081781)),
                        }
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108756)), StringTable2.Get(-1952089017)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108577)), StringTable2.Get(-1952089057)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108605)), StringTable2.Get(-1952089043)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108567)), StringTable2.Get(-1952088891)),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952108652)))
                    {
                        // Also holds exactly two items. It follows four plain items with no
                        // separator in between, and a separator comes after it.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108619)), StringTable2.Get(-1952118947)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109474)), StringTable2.Get(-1952119058)),
                        }
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952096414)), StringTable2.Get(-1952079907)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109454)), StringTable2.Get(-1952088948)),
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109551)))
            {
                // Nine items in three groups of one, six and two, split by separators. It has no
                // submenus and no opening callback, so its contents are fixed once built.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109561)), StringTable2.Get(-1952081503)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109517)), StringTable2.Get(-1952066891)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109534)), StringTable2.Get(-1952066735)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109367)), StringTable2.Get(-1952066713)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109339)), StringTable2.Get(-1952066783)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109425)), StringTable2.Get(-1952066569)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109396)), StringTable2.Get(-1952066625)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109224)), StringTable2.Get(-1952080158)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109239)), StringTable2.Get(-1952080247)),
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109199)))
            {
                // Seven direct items in groups of five and two come before four submenus whose
                // items share label keys, and four more items follow them.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109210)), StringTable2.Get(-1952078999)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109286)), StringTable2.Get(-1952079078)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109303)), StringTable2.Get(-1952079098)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109251)), StringTable2.Get(-1952079053)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109268)), StringTable2.Get(-1952078849)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109090)), StringTable2.Get(-1952081752)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109109)), StringTable2.Get(-1952081591)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109063)))
                    {
                        // This submenu and the next three share label keys. Each starts with the
                        // same label key and ends with the same two label keys, yet every item has
                        // its own command id. Editing one of these shared keys changes the text in
                        // all four submenus, while the commands behind them stay distinct.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089845)), StringTable2.Get(-1952082883)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109076)), StringTable2.Get(-1952081912)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109160)), StringTable2.Get(-1952081115)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109169)), StringTable2.Get(-1952079577)),
                        }
                    },
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952109123)))
                    {
                        // Five items. Its second and third label keys are also used by the next
                        // submenu, in the same positions.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089845)), StringTable2.Get(-1952082734)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109135)), StringTable2.Get(-1952081850)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109147)), StringTable2.Get(-1952081024)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109160)), StringTable2.Get(-1952080908)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109169)), StringTable2.Get(-1952079366)),
                        }
                    },
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952107951)))
                    {
                        // Uses the same five label keys, in the same order, as the submenu above,
                        // each bound to a different command id.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089845)), StringTable2.Get(-1952082693)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109135)), StringTable2.Get(-1952081813)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109147)), StringTable2.Get(-1952080985)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109160)), StringTable2.Get(-1952080996)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109169)), StringTable2.Get(-1952079473)),
                        }
                    },
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952107967)))
                    {
                        // Four items. Its second label key occurs only here among the four sibling
                        // submenus, while the other three keys are shared with them.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952089845)), StringTable2.Get(-1952082907)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107915)), StringTable2.Get(-1952081876)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109160)), StringTable2.Get(-1952080948)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952109169)), StringTable2.Get(-1952078248)),
                        }
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107935)), StringTable2.Get(-1952080166)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108026)), StringTable2.Get(-1952080075)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107989)), StringTable2.Get(-1952077908)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107820)), StringTable2.Get(-1952078783)),
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952107788)))
            {
                // Holds nine direct items in five separator-divided groups plus two submenus. The
                // first submenu has seven items and no separator. The second has one item, a
                // separator, then three items.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107800)), StringTable2.Get(-1952080305)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107877)), StringTable2.Get(-1952107896)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107853)), StringTable2.Get(-1952081463)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107687)), StringTable2.Get(-1952107704)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107657)), StringTable2.Get(-1952081426)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107679)), StringTable2.Get(-1952080356)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107759)), StringTable2.Get(-1952107720)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952107556)))
                    {
                        // Seven items with no separator between them.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107570)), StringTable2.Get(-1952081956)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107522)), StringTable2.Get(-1952082605)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107544)), StringTable2.Get(-1952081711)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107618)), StringTable2.Get(-1952081725)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107641)), StringTable2.Get(-1952081550)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952107599)), StringTable2.Get(-1952081640)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108449)), StringTable2.Get(-1952108468)),
                        }
                    },
                    new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952108428)))
                    {
                        // One item set apart by a separator from the three that follow.
                        InitItems = new GuiKit.MenuBase[]
                        {
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108442)), StringTable2.Get(-1952082021)),
                            new GuiKit.MenuSeparator(),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108531)), StringTable2.Get(-1952080271)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108481)), StringTable2.Get(-1952079877)),
                            new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108500)), StringTable2.Get(-1952080138)),
                        }
                    },
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108324)), StringTable2.Get(-1952080112)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108352)), StringTable2.Get(-1952080018)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108311)), StringTable2.Get(-1952108391)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108411)), StringTable2.Get(-1952108367)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108194)), StringTable2.Get(-1952108163)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108186)), StringTable2.Get(-1952108285)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108245)), StringTable2.Get(-1952108088)),
                }
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952108047)))
            {
                // The fixed items end with the separator captured as toolsSeparator and one item
                // shown only off macOS. Further entries come from the MenuOpening callback below.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108060)), StringTable2.Get(-1952108148)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952108112)), StringTable2.Get(-1952106914)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106943)), StringTable2.Get(-1952106896)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952114650)), StringTable2.Get(-1952114482)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106977)), StringTable2.Get(-1952106952)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106785)), StringTable2.Get(-1952106759)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106851)), StringTable2.Get(-1952106879)),
                    toolsSeparator = new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106842)), StringTable2.Get(-1952106672)) { OnlyIf = !GuiKit.Platform.IsOSX },
                },
                MenuOpening = a => ExternalCommand.AddMenuItems(a, toolsSeparator, AppHost.Shell.ExternalTools.Where(t => t.ShowInToolsMenu))
            },
            new GuiKit.Menu(Localizer.Localize(StringTable2.Get(-1952098263)))
            {
                // Ten items in four groups of two, five, two and one. The last item is guarded by
                // the same macOS check as File.Exit.
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106628)), StringTable2.Get(-1952117531)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106646)), StringTable2.Get(-1952117545)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106733)), StringTable2.Get(-1952117697)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106751)), StringTable2.Get(-1952117407)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106697)), StringTable2.Get(-1952117498)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106716)), StringTable2.Get(-1952117424)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106537)), StringTable2.Get(-1952117471)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106549)), StringTable2.Get(-1952106510)),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106603)), StringTable2.Get(-1952117576)),
                    new GuiKit.MenuSeparator(),
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952106568)), StringTable2.Get(-1952117736)) { OnlyIf = !GuiKit.Platform.IsOSX },
                }
            },
        };

        // FilterMenu receives the complete tree before the edition removal, so recentSetListsMenu
        // is still attached when it runs.
        GuiKit.CommandAuth.FilterMenu(menu);
        // The OnlyIf items carry a condition fixed at construction. This submenu is instead
        // removed afterwards, and only when the edition lacks FeatureFlag.SetLists.
        if (!AppInfo.HasEdition(FeatureFlag.SetLists))
        {
            // Owner gives the parent menu's live Items list, so the submenu is taken out of the
            // built tree rather than out of the InitItems array.
            recentSetListsMenu.Owner.Items.Remove(recentSetListsMenu);
        }
        // Runs after both filtering and the edition removal, so it works on the tree after every
        // removal has been made.
        menu.RemoveUnnecessarySeparators();
        return menu;
    }
}
