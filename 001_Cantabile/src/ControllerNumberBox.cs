/*
 * A numeric text field for a controller value that clamps what is typed between a minimum and a
 * maximum and can show localized special text in place of a number. ParseValue reads the text into
 * a clamped integer and returns -1 for non-numeric text when any special text is switched on.
 * DisplayValue writes a value back, turning any negative value into special text. Changing the
 * controller kind, clicking the spinner and losing focus all parse and then display again, so the
 * text is put back into its normal form.
 */
using Cantabile;
using GuiKit;
using GuiKit.Forms;
using System;

internal sealed partial class ControllerNumberBox : TextField
{
    public ControllerNumberBox()
    {
        // Defaults to the 0..127 range until SetControllerKind picks a maximum for a kind.
        Width = 60;
        HasSpinner = true;

        SetMinimumValue(0);
        SetMaximumValue(127);
    }

    ControllerKind m_controllerKind;
    bool m_bAllowEmpty;
    bool m_bAllowNegateChannel;
    bool m_bAllowNoChange;
    int m_nMinValue;
    int m_nMaxValue;

    public ControllerKind GetControllerKind()
    {
        return m_controllerKind;
    }

    public void SetControllerKind(ControllerKind value)
    {
        if (m_controllerKind==value)
            return;

        m_controllerKind = value;
        // A maximum of 0 disables the field, and the value already shown is parsed and displayed
        // again so it is clamped to the new range.
        int max = ControllerHelpers.GetControllerMaxValue(m_controllerKind);
        SetMaximumValue(max);
        Enabled = max != 0;

        DisplayValue(ParseValue());
    }


    public override void OnSpinnerClick(int dir)
    {
        // Steps from the clamped parsed value, so with a maximum of 127 and text "200" an up click
        // gives 128, and DisplayValue clamps that back to 127.
        DisplayValue(ParseValue() + dir);
    }



    public bool GetShowsFirstSpecialText()
    {
        return this.m_bAllowEmpty;
    }

    public void SetShowsFirstSpecialText(bool value)
    {
        this.m_bAllowEmpty = value;
    }

    public bool GetShowsSecondSpecialText()
    {
        return this.m_bAllowNegateChannel;
    }

    public void SetShowsSecondSpecialText(bool value)
    {
        this.m_bAllowNegateChannel = value;
    }

    public bool GetShowsThirdSpecialText()
    {
        return this.m_bAllowNoChange;
    }

    public void SetShowsThirdSpecialText(bool value)
    {
        this.m_bAllowNoChange = value;
    }

    public int GetMinimumValue()
    {
        return this.m_nMinValue;
    }

    public void SetMinimumValue(int value)
    {
        this.m_nMinValue = value;
    }

    public int GetMaximumValue()
    {
        return this.m_nMaxValue;
    }

    public void SetMaximumValue(int value)
    {
        this.m_nMaxValue = value;
    }

    /// <summary>
    /// Numeric text is clamped, so with min 0 and max 127 "200" gives 127 and "-5" gives 0; only
    /// non-numeric text can give -1, and only when a special text is enabled, otherwise it gives 0.
    /// </summary>
    public int ParseValue()
    {
        int n;
        if (Int32.TryParse(Text, out n))
        {
            if (n < GetMinimumValue())
                n = GetMinimumValue();
            if (n > GetMaximumValue())
                n = GetMaximumValue();

            return n;
        }

        if (!GetShowsFirstSpecialText() && !GetShowsSecondSpecialText() && !GetShowsThirdSpecialText())
            return 0;

        return -1;
    }


    public void DisplayValue(int nVal)
    {
        if (GetShowsFirstSpecialText() || GetShowsSecondSpecialText() || GetShowsThirdSpecialText())
        {
            // Negative values pick one special text in a fixed priority: third (no change), then
            // first (any), then second (negated).
            if (nVal < 0)
            {
                if (GetShowsThirdSpecialText())
                    Text = Localizer.Localize("ControllerMapValueField_ShowNoChange");
                else if (GetShowsFirstSpecialText())
                    Text = Localizer.Localize("ControllerMapValueField_ShowAny");
                else if (GetShowsSecondSpecialText())
                    Text = Localizer.Localize("ControllerMapValueField_ShowNegated");
                return;
            }
        }

        if (nVal < GetMinimumValue())
            nVal = GetMinimumValue();
        if (nVal > GetMaximumValue())
            nVal = GetMaximumValue();

        Text = nVal.ToString();
    }

    protected override void OnKillFocus()
    {
        // Normalizes whatever was typed before the base focus handling runs.
        DisplayValue(ParseValue());
        base.OnKillFocus();
    }
}
