/*
 * Assembly-level, single-use attribute holding a boolean fixed by its constructor, plus a settable
 * Enabled flag that starts true.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class AssemblyFlagAttribute : Attribute
{
    private bool m_flagValue;

    public AssemblyFlagAttribute(bool flagValue)
    {
        m_flagValue = flagValue;
        Enabled = true;
    }

    public bool GetFlagValue()
    {
        return m_flagValue;
    }

    public bool Enabled { get; set; }
}
