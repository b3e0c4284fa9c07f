/*
 * Turns off commands and one command context that the running edition does not include.
 * ApplyCommandAuth makes a fixed series of calls, each pairing a FeatureFlag with a command name
 * looked up from StringTable2. DC calls CommandAuth.DisableCommand when AppInfo.HasEdition reports
 * that flag absent, and DCX does the same for a whole context through CommandAuth.DisableContext.
 * One final command is gated on two flags together rather than one. No code here re-enables
 * anything; it only adds disables.
 */
using GuiKit;

public static class CommandAuthSetup
{
    /// <summary>
    /// Each call checks only its own flag, and a command is disabled by its own check alone. If the
    /// same name were listed under two flags, DisableCommand would be called when either flag is
    /// missing.
    /// </summary>
    public static void ApplyCommandAuth()
    {
        // Basic group, 28 calls: these commands are turned off only in an edition that lacks
        // FeatureFlag.Basic.
        DC(FeatureFlag.Basic, StringTable2.Get(-1952083548));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082367));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082332));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082431));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082396));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082234));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082208));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082290));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082249));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082084));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082105));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082070));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082153));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082119));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952081956));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952081975));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952081930));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082021));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952081986));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082849));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082819));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082845));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082883));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082907));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082734));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082693));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082788));
        DC(FeatureFlag.Basic, StringTable2.Get(-1952082809));
        // A single command is gated on Reload rather than Basic or Edit.
        DC(FeatureFlag.Reload, StringTable2.Get(-1952082770));
        // Edit group, 37 calls: the largest block, all disabled together when the edition lacks
        // FeatureFlag.Edit.
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082605));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082562));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082578));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082669));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082686));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082641));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082472));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082486));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082441));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082461));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082551));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952082509));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081318));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081341));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081309));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081408));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081375));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081214));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081250));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081226));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081072));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081042));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081141));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081115));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952080948));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952080908));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952080996));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081024));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952080985));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081850));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081813));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081912));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081876));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081711));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081725));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081692));
        DC(FeatureFlag.Edit, StringTable2.Get(-1952081781));
        // Performance gates four commands and Windows the nine that follow.
        DC(FeatureFlag.Performance, StringTable2.Get(-1952081752));
        DC(FeatureFlag.Performance, StringTable2.Get(-1952081591));
        DC(FeatureFlag.Performance, StringTable2.Get(-1952081550));
        DC(FeatureFlag.Performance, StringTable2.Get(-1952081640));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081661));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081626));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081463));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081426));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081515));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081476));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952081503));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952080305));
        DC(FeatureFlag.Windows, StringTable2.Get(-1952080271));
        // Settings gates five commands here, plus the context handled through DCX at the end.
        DC(FeatureFlag.Settings, StringTable2.Get(-1952066625));
        DC(FeatureFlag.Settings, StringTable2.Get(-1952080356));
        DC(FeatureFlag.Settings, StringTable2.Get(-1952080376));
        DC(FeatureFlag.Settings, StringTable2.Get(-1952080336));
        DC(FeatureFlag.Settings, StringTable2.Get(-1952080166));
        // Scripting group, five commands; the command at the bottom of the method also depends on
        // Scripting, combined with Professional.
        DC(FeatureFlag.Scripting, StringTable2.Get(-1952080138));
        DC(FeatureFlag.Scripting, StringTable2.Get(-1952080158));
        DC(FeatureFlag.Scripting, StringTable2.Get(-1952080247));
        DC(FeatureFlag.Scripting, StringTable2.Get(-1952080205));
        DC(FeatureFlag.Scripting, StringTable2.Get(-1952080044));
        // Layouts, Triggers, Recording, Media, Monitoring and RemoteControl each gate only one or
        // two commands.
        DC(FeatureFlag.Layouts, StringTable2.Get(-1952066783));
        DC(FeatureFlag.Layouts, StringTable2.Get(-1952066569));
        DC(FeatureFlag.Triggers, StringTable2.Get(-1952066735));
        DC(FeatureFlag.Triggers, StringTable2.Get(-1952066713));
        DC(FeatureFlag.Recording, StringTable2.Get(-1952080018));
        DC(FeatureFlag.Media, StringTable2.Get(-1952080112));
        DC(FeatureFlag.Monitoring, StringTable2.Get(-1952080075));
        DC(FeatureFlag.RemoteControl, StringTable2.Get(-1952079907));
        // DCX targets a context rather than a single command name, so whatever DisableContext
        // covers goes with the Settings flag.
        DCX(FeatureFlag.Settings, StringTable2.Get(-1952079926));

        // Both flags must be absent for this command to be disabled. For example, an edition with
        // Professional but without Scripting keeps it enabled, because the second operand of && is
        // false.
        if (!AppInfo.HasEdition(FeatureFlag.Scripting) && !AppInfo.HasEdition(FeatureFlag.Professional))
        {
            CommandAuth.DisableCommand(StringTable2.Get(-1952079877));
        }
    }

    /// <summary>
    /// Does nothing when the edition has the flag; otherwise the name is passed straight to
    /// DisableCommand with no check on it.
    /// </summary>
    static void DC(FeatureFlag flag, string command)
    {
        if (!AppInfo.HasEdition(flag))
        {
            CommandAuth.DisableCommand(command);
        }
    }

    /// <summary>
    /// Same test as DC, but the string is passed to DisableContext as a context name.
    /// </summary>
    static void DCX(FeatureFlag flag, string context)
    {
        if (!AppInfo.HasEdition(flag))
        {
            CommandAuth.DisableContext(context);
        }
    }
}
