/*
 * Enum-only attribute holding one tag object, set by the constructor and returned by GetTag.
 */
using System;

[AttributeUsage(AttributeTargets.Enum)]
sealed class MethodTagAttribute : Attribute
{
    object _tag;

    public MethodTagAttribute(object tag)
    {
        SetTag(tag);
    }

    public object GetTag()
    {
        return _tag;
    }

    void SetTag(object tag)
    {
        _tag = tag;
    }
}
