/*
 * Marker attribute without data, allowed only on properties and fields.
 */
using System;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
internal sealed class IgnoreAttribute : Attribute
{
    public IgnoreAttribute()
    {
    }
}
