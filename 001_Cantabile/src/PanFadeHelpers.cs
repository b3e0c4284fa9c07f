/*
 * Static helpers for pan and fade controls. They map placements to localized labels, convert
 * percent text to and from fractions, and compute a channel gain from a position. The label
 * methods throw InvalidOperationException for unknown placements. ComputeFadePan forwards to
 * ComputePan by casting the placement.
 */
using System;
using System.Text;

static class PanFadeHelpers
{
    public static string PanPlacementLabel(Cantabile.PanPlacement pl)
    {
        switch (pl)
        {
            case Cantabile.PanPlacement.LeftBalance:
                return LC.BalanceLeft;
            case Cantabile.PanPlacement.RightBalance:
                return LC.BalanceRight;
            case Cantabile.PanPlacement.LeftPan:
                return LC.PanLeft;
            case Cantabile.PanPlacement.RightPan:
                return LC.PanRight;
            case Cantabile.PanPlacement.None:
                return LC.None;
            default:
                throw new InvalidOperationException(StringTable2.GetString(-1952146261));
        }
    }

    public static string FadePlacementLabel(Cantabile.FadePlacement pl)
    {
        switch (pl)
        {
            case Cantabile.FadePlacement.FrontBalance:
                return LC.FadeFrontBalance;
            case Cantabile.FadePlacement.RearBalance:
                return LC.FadeRearBalance;
            case Cantabile.FadePlacement.FrontPan:
                return Localizer.Localize(StringTable2.GetString(-1952146080));
            case Cantabile.FadePlacement.RearPan:
                return LC.FadeRearPan;
            case Cantabile.FadePlacement.None:
                return LC.None;
            default:
                throw new InvalidOperationException(StringTable2.GetString(-1952146115));
        }
    }

    public static double ParseBalance(string s)
    {
        // Percent text becomes a fraction, so "50" gives 0.5 and "-25" gives -0.25; double.Parse
        // throws on text that is not a number.
        return double.Parse(s) / 100.0;
    }

    public static string FormatBalance(double s)
    {
        // Exactly zero shows the centre text. Negative values are shown as positive percent with
        // the left format, so -0.25 prints 25, and positive values use the right format.
        if (s == 0)
            return LC.Centre;

        if (s < 0)
            return string.Format(LC._0__L, -100 * s);

        return string.Format(LC._0__R, 100 * s);
    }

    public static double ParsePan(string s)
    {
        return double.Parse(s) / 100.0;
    }

    public static string FormatPan(double s)
    {
        // Same scheme as FormatBalance, with fade labels in place of balance labels.
        if (s == 0)
            return LC.FadeLevelCentre;

        if (s < 0)
            return string.Format(Localizer.Localize(StringTable2.GetString(-1952145934)), -100 * s);

        return string.Format(LC._0__F, 100 * s);
    }

    public static float ComputeFadePan(float pos, Cantabile.PanningLaw law, Cantabile.FadePlacement o)
    {
        // The cast keeps the underlying number, so each fade placement becomes the pan placement
        // with the same value.
        return ComputePan(pos, law, (Cantabile.PanPlacement)o);
    }

    public static float ComputePan(float pos, Cantabile.PanningLaw law, Cantabile.PanPlacement o)
    {
        // Maps pos onto 0 to 1: -1 gives 0, 0 gives 0.5 and 1 gives 1.
        pos = (pos + 1) / 2;
        law = Cantabile.PanningLaw.Linear2;

        switch (o)
        {
            case Cantabile.PanPlacement.RightBalance:
                // Gain rises from 0 at full left to 1 at centre and stays 1 to the right; an input
                // of -0.5 gives pos 0.25 and gain 0.5.
                return (float)(pos <= 0.5 ? pos * 2 : 1);

            case Cantabile.PanPlacement.LeftBalance:
                // Mirror of RightBalance: gain is 1 up to centre and then falls to 0 at full
                // right; an input of 0.5 gives pos 0.75 and gain 0.5.
                return (float)((pos <= 0.5) ? 1 : (1.0 - pos) * 2);

            case Cantabile.PanPlacement.LeftPan:
                switch (law)
                {
                    case Cantabile.PanningLaw.Sine3dB:
                        return (float)Math.Cos(pos * Math.PI / 2.0);
                    case Cantabile.PanningLaw.Sine6dB:
                        return (float)Math.Sqrt(1.0 - pos);
                    case Cantabile.PanningLaw.Linear:
                        return (float)(1.0 - pos);
                    case Cantabile.PanningLaw.CutTo25Pct:
                        return (float)Math.Pow(1.0 - pos, 0.25);
                    case Cantabile.PanningLaw.CutTo50Pct:
                        return (float)Math.Pow(1.0 - pos, 0.5);
                    case Cantabile.PanningLaw.CutTo75Pct:
                        return (float)Math.Pow(1.0 - pos, 0.75);
                    case Cantabile.PanningLaw.Linear2:
                        // Linear2 on the left channel has the same shape as LeftBalance, full gain
                        // up to centre.
                        return (float)((pos <= 0.5) ? 1 : (1.0 - pos) * 2);
                }
                break;

            case Cantabile.PanPlacement.RightPan:
                switch (law)
                {
                    case Cantabile.PanningLaw.Sine3dB:
                        return (float)Math.Sin(pos * Math.PI / 2.0);
                    case Cantabile.PanningLaw.Sine6dB:
                        return (float)Math.Sqrt(pos);
                    case Cantabile.PanningLaw.Linear:
                        return (float)pos;
                    case Cantabile.PanningLaw.CutTo25Pct:
                        return (float)Math.Pow(pos, 0.25);
                    case Cantabile.PanningLaw.CutTo50Pct:
                        return (float)Math.Pow(pos, 0.5);
                    case Cantabile.PanningLaw.CutTo75Pct:
                        return (float)Math.Pow(pos, 0.75);
                    case Cantabile.PanningLaw.Linear2:
                        // Linear2 on the right channel has the same shape as RightBalance,
                        // reaching full gain at centre.
                        return (float)(pos <= 0.5 ? pos * 2 : 1);
                }
                break;
        }

        // Unity
        return 1;
    }
}
