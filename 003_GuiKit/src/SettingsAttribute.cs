/*
 * Attaches settings metadata to almost any program element: visibility, persistence, a category
 * string and a required flag. Several instances may sit on one element, and derived types do not
 * inherit them. A parameterless instance is browsable, serializable, required and uncategorized,
 * and named arguments change each value independently.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct 
    | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property 
    | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface 
    | AttributeTargets.Parameter | AttributeTargets.Delegate,
    AllowMultiple = true, Inherited = false)]
internal sealed class SettingsAttribute : Attribute
{
    private bool m_browsable;
    private bool m_serializable;
    private string m_category;
    private bool m_required;

    public SettingsAttribute()
    {
        m_browsable = true;
        m_serializable = true;
        // Category starts as the empty string rather than null, so it only becomes null if a
        // caller assigns null.
        m_category = string.Empty;
        m_required = true;
    }

    public bool Browsable
    {
        get
        {
            return m_browsable;
        }
        set
        {
            m_browsable = value;
        }
    }

    public bool Serializable
    {
        get
        {
            return m_serializable;
        }
        set
        {
            m_serializable = value;
        }
    }

    public string Category
    {
        get
        {
            return m_category;
        }
        set
        {
            m_category = value;
        }
    }

    public bool Required
    {
        get
        {
            return m_required;
        }
        set
        {
            m_required = value;
        }
    }
}
