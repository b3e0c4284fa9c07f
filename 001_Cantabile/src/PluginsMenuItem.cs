/*
 * Shows a popup menu for a click on a view tagged with an IndexSelection, listing the parameter
 * bindings that already target the selected indices. FindTrackContext is the shared step: it walks
 * up from the last clicked view to find the selection, a target name and the owning rack, then
 * resolves the target plug-in or route. When the menu opens, OnMenuOpening uses that context to
 * collect matching bindings from the context's racks and inserts a submenu of them right after
 * this item. OnMenuClosing removes that submenu, so the two calls must come in pairs.
 */
using System;
using System.Linq;
using System.Collections.Generic;

#pragma warning disable 67,169

using Cantabile;
using GuiKit;
using GuiKit.Composited;

internal sealed class PluginsMenuItem : MenuItem
{
    private Menu _parentMenu;

    public PluginsMenuItem()
        : base(Localizer.Localize("menuID_CreateParametricBinding"), "insert.createBinding")
    {
    }

    protected override void OnMenuOpening()
    {
        // Target context
        int nameableIndex = Owner.Items.IndexOf(this);
        // The shell's workspace is used as the sender, so the clicked view has to lie inside it.
        var context = FindTrackContext(AppHost.Shell.Content as WorkspaceLayout);
        if (context != null)
        {
            // Get the binding source
            var source = context.Document.ResolveBindingPoints(null);

            List<ParameterBinding> bindings = new List<ParameterBinding>();
            // For each selected index, the binding point name is looked up, then each rack's MIDI
            // assignments are searched for bindings whose target object and point both match;
            // Distinct means a rack listed more than once is searched only once.
            foreach (int index in context.Session.Indices)
            {
                // Get target binding point name
                var name = ItemLookupExtensions.GetNameByCode(source, true, index);
                foreach (var rack in context.Items.Distinct())
                {
                    foreach (var binding in rack.GetMidiAssignments().GetBindings())
                    {
                        if (binding.GetTargetObject() == context.Document.GetStoredName())
                        {
                            if (binding.GetTargetBindingPointName() == name)
                            {
                                bindings.Add(binding);
                            }
                        }
                    }
                }
            }

            if (bindings.Count > 0)
            {
                // The submenu is kept in _parentMenu so OnMenuClosing can remove it; nothing is
                // inserted when no binding matches.
                _parentMenu = new Menu(null);
                Owner.Items.Insert(nameableIndex + 1, _parentMenu);

                foreach (var i in bindings)
                    _parentMenu.Items.Add(new WeakMenuItem(i));

            }
        }

        base.OnMenuOpening();
    }

    protected override void OnMenuClosing()
    {
        if (_parentMenu != null)
        {
            _parentMenu.Owner.Items.Remove(_parentMenu);
            _parentMenu = null;
        }

        base.OnMenuClosing();
    }

    public static bool CanShowMenu(View senderView)
    {
        // Check edition
        if (!AppInfo.HasEdition(FeatureFlag.Bindings))
        {
            return false;
        }

        // Only checks for an IndexSelection tag on the clicked view or one of its ancestors;
        // FindTrackContext may still find no target, so a menu can open without a submenu.
        View targetView = View.LastClickedView;
        if (targetView == null || !senderView.IsSuperviewOf(targetView))
            return false;

        while (targetView != null)
        {
            if (targetView.Tag is IndexSelection)
                return true;

            targetView = targetView.Superview;
        }

        return false;
    }

    public static ViewContext FindTrackContext(View senderView)
    {
        if (!AppInfo.HasEdition(FeatureFlag.Bindings))
        {
            return null;
        }

        // Get clicked view, if it's not inside the sender do nothing
        View targetView = View.LastClickedView;
        if (targetView == null || !senderView.IsSuperviewOf(targetView))
            return null;

        // Walk up the view tree and find the selection, its name and the owning rack
        IndexSelection selection = null;
        string targetName = null;
        RackDocument rack = null;
        for (; targetView != null; targetView = targetView.Superview)
        {
            if (selection == null)
            {
                var tagSelection = targetView.Tag as IndexSelection;
                if (tagSelection != null)
                {
                    selection = tagSelection;
                    targetName = tagSelection.Label;
                }
            }

            // A title is looked up, starting at the view that holds the selection and moving
            // upward, only when the selection's Label is null.
            if (targetName == null && selection != null)
            {
                var titled = (object)targetView as ITitled;
                if (titled != null)
                    targetName = titled.GetTitle();
                else
                    targetName = targetView.GetMetaData<string>("Title");
            }

            // The rack comes from the nearest IDocumentHost at or above the view where a name was
            // found, and the walk stops once both are known.
            if (rack == null && targetName != null)
            {
                var documentHost = (object)targetView as IDocumentHost;
                if (documentHost != null)
                    rack = documentHost.GetDocument();
            }

            if (targetName != null && rack != null)
                break;
        }

        if (targetName == null)
            return null;

        // A global plug-in with that stored name takes precedence; only when none exists is the
        // name searched among the rack's routes, which requires a rack.
        var target = HostController.GetInstance().EnumeratePlugins().FirstOrDefault(x => x.GetStoredName() == targetName);
        bool isGlobal = true;
        if (target == null)
        {
            if (rack == null)
                return null;

            target = rack.EnumerateRoutes(false).FirstOrDefault(x => x.GetStoredName() == targetName);
            if (target == null)
                return null;

            isGlobal = false;
        }

        if (!target.CanBindAsTarget())
            return null;

        var context = new ViewContext() { Session = selection, Document = target };
        // A global target can be bound from the current song and the global rack as well as the
        // owning rack; nulls, such as a missing rack, are removed afterwards.
        if (isGlobal)
        {
            context.Items.Add((RackDocument)HostController.GetInstance().GetCurrentSong());
            context.Items.Add((RackDocument)HostController.GetInstance().GetGlobalRack());
        }
        context.Items.Add(rack);
        context.Items.RemoveAll(x => x == null);
        return context;
    }

    public static bool ShowMenu(View view, PointerKind pointerKind, View sourceView, Vector? position)
    {
        // Without a position no menu is shown and the method returns false.
        if (!position.HasValue)
            return false;

        if (!CanShowMenu(view))
            return false;

        var menu = new Menu((string)null)
        {
            InitItems = new MenuItem[] { new PluginsMenuItem() },
        };
        view.TrackPopupMenu(menu, position.Value, pointerKind);
        return true;
    }

    public static CommandState GetMenuState(View view)
    {
        if (!CanShowMenu(view))
            return CommandState.Hidden;

        return CommandState.Enabled;
    }

    public static void ShowPluginsForView(View view)
    {
        var context = FindTrackContext(view);
        if (context == null)
            return;

        LearnBindingDialog.Open(context);
    }
}
