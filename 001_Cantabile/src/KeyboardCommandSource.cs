/*
 * Exposes fifteen keyboard commands as binding points and turns a binding write into a simulated
 * key press. ListBindingPoints hands out ids 0 to 14 with their names and labels. SetBindingValue
 * maps the same ids to hotkey names and passes them to GuiKit.Keyboard.SendKey. The ids in the two
 * methods must stay in step, because an id with no case in the switch is silently ignored.
 */
using System;
using System.Collections.Generic;

internal sealed class KeyboardCommandSource : IBindingTarget, BindingSource
{
    /// <summary>
    /// Returned both as Target and as the source this one resolves from.
    /// </summary>
    DefaultBindingSource _source;

    public KeyboardCommandSource(DefaultBindingSource source)
    {
        _source = source;
    }

    public string GetPickerDescription(bool web)
    {
        return Localizer.Localize("control_surface_cantabile_auto");
    }

    /// <summary>
    /// Gives the same object as Target, so both views of the source agree.
    /// </summary>
    IBindingSource BindingSource.GetResolvedFrom() => Target;

    public IBindingSource Target
    {
        get
        {
            return _source;
        }
    }

    string BindingSource.GetBindingDisplayName() => Caption;

    public string Caption
    {
        get
        {
            return Localizer.Localize("control_surface_keyboard");
        }
    }

    /// <summary>
    /// Lazy iterator: nothing, not even the localized labels, is produced until it is enumerated,
    /// and forEditor does not affect the result.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool forEditor, bool includeOptional)
    {
        // Without optional points the list is empty, so these commands only appear when callers
        // ask for optional ones.
        if (!includeOptional)
            yield break;

        yield return new BindingPoint(0, "escape", Localizer.Localize("cmd_escape"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(1, "left", Localizer.Localize("cmd_lefthand"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(2, "up", Localizer.Localize("cmd_up"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(3, "right", Localizer.Localize("cmd_right"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(4, "down", Localizer.Localize("cmd_down"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(5, "mainPanel", Localizer.Localize("MainPanel"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(6, "mainPanel2", Localizer.Localize("MainPanel2"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(7, "enter", Localizer.Localize("cmd_enter"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(8, "delete", Localizer.Localize("cmd_delete"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(9, "home", Localizer.Localize("cmd_home"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(10, "pgdn", Localizer.Localize("cmd_pgdn"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(11, "end", Localizer.Localize("cmd_end"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(12, "pgup", Localizer.Localize("cmd_pgup"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(13, "right2", Localizer.Localize("cmd_right2"), Cantabile.BindingPointKind.Command);
        yield return new BindingPoint(14, "left2", Localizer.Localize("cmd_left2"), Cantabile.BindingPointKind.Command);
    }

    public FloatRange GetBindingRange(int id)
    {
        throw new NotImplementedException("Not supported");
    }

    public float GetBindingValue(int id)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Only the id decides the key sent; value, param and controller are not read. For example, id
    /// 12 ("pgup") sends "hk_key_prevpage", and id 13 ("right2") sends "hk_next".
    /// </summary>
    public void SetBindingValue(int id, float value, uint param, int controller)
    {
        switch (id)
        {
            case 0:
                SendKey("hk_back");
                break;
            case 1:
                SendKey("hk_clef");
                break;
            case 2:
                SendKey("hk_up");
                break;
            case 3:
                SendKey("hk_right");
                break;
            case 4:
                SendKey("hk_down");
                break;
            case 5:
                SendKey("hk_mainpanel");
                break;
            case 6:
                SendKey("hk_mainpanel2");
                break;
            case 7:
                SendKey("hk_key_enter");
                break;
            case 8:
                SendKey("hk_key_delete");
                break;
            case 9:
                SendKey("hk_key_home");
                break;
            case 10:
                SendKey("hk_key_nextpage");
                break;
            case 11:
                SendKey("hk_key_end");
                break;
            case 12:
                SendKey("hk_key_prevpage");
                break;
            case 13:
                SendKey("hk_next");
                break;
            case 14:
                SendKey("hk_prev");
                break;
            // An id outside 0 to 14 sends nothing.
            default:
                break;
        }
    }

    /// <summary>
    /// Every command goes through this one call, so each handled id raises exactly one key send.
    /// </summary>
    void SendKey(string key) => GuiKit.Keyboard.SendKey(key);
}
