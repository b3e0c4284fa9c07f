/*
 * Holds a range-and-curve mapping whose values live both in managed fields and in a native object
 * constructed for HandleKind.MidiScaleConversion. Each property setter stores its value and passes
 * it to MakeArgument under a fixed slot, 0 to 5. Map asks for slot 6 through GetScaledDouble with
 * the input value. Getters return the managed copies and do not read back from the native side.
 */
using Cantabile.Core;
using Cantabile.Host.ViewModels;
using Cantabile.Util;
using System;

public sealed class CurveMapping : NativeObject
{
    /// <summary>
    /// Both ranges start at 0..127 in the managed fields. MakeArgument is called only from the
    /// setters, not from the constructor.
    /// </summary>
    private double inputMin;
    private double inputMax = 127;
    private double outputMin;
    private double outputMax = 127;
    private CurveKind curveKind;
    private double curveAmount;

    public CurveMapping() : base(CoreInterop.Interop_Construct(HandleKind.MidiScaleConversion, IntPtr.Zero))
    {
    }

    [Configurable("inputMin")]
    public double InputMin
    {
        get
        {
            return inputMin;
        }
        set
        {
            MakeArgument(0, inputMin = value);
        }
    }

    [Configurable("inputMax")]
    public double InputMax
    {
        get
        {
            return inputMax;
        }
        set
        {
            MakeArgument(1, inputMax = value);
        }
    }

    [Configurable("outputMin")]
    public double OutputMin
    {
        get
        {
            return outputMin;
        }
        set
        {
            MakeArgument(2, outputMin = value);
        }
    }

    [Configurable("outputMax")]
    public double OutputMax
    {
        get
        {
            return outputMax;
        }
        set
        {
            MakeArgument(3, outputMax = value);
        }
    }

    [Configurable("curveKind")]
    public CurveKind CurveKind
    {
        get
        {
            return curveKind;
        }
        set
        {
            // The enum is stored, then sent as its int value.
            MakeArgument(4, (int)(curveKind = value));
        }
    }

    [Configurable("curveAmount")]
    public double CurveAmount
    {
        get
        {
            return curveAmount;
        }
        set
        {
            MakeArgument(5, curveAmount = value);
        }
    }

    public double Map(double value)
    {
        return GetScaledDouble(6, value);
    }

    /// <summary>
    /// Uses exact double equality on all six values, and other must be non-null.
    /// </summary>
    public bool IsEqualTo(CurveMapping other)
    {
        return other.InputMin == InputMin && other.InputMax == InputMax && other.OutputMin == OutputMin && other.OutputMax == OutputMax && other.CurveAmount == CurveAmount && other.CurveKind == CurveKind;
    }

    public CurveMapping Clone()
    {
        // The initializer goes through each setter, so the copy's native object also receives
        // every value through MakeArgument.
        return new CurveMapping() { InputMin = InputMin, InputMax = InputMax, OutputMin = OutputMin, OutputMax = OutputMax, CurveAmount = CurveAmount, CurveKind = CurveKind };
    }

    public static string GetCurveKindName(Cantabile.Core.CurveKind kind)
    {
        switch (kind)
        {
        case Cantabile.Core.CurveKind.None:
            return Localizer.Localize(StringTable2.cca(-1952064328));

        case Cantabile.Core.CurveKind.ExpandCompress:
            return Localizer.Localize(StringTable2.cca(-1952087850));

        case Cantabile.Core.CurveKind.Enhance:
            return Localizer.Localize(StringTable2.cca(-1952076457));

        // Kinds outside the three handled ones return a table string that is not passed through
        // Localizer.
        default:
            return StringTable2.cca(-1952076252);
        }
    }
}
