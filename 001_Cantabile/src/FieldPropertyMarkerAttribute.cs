/*
 * Empty marker attribute allowed only on fields and properties.
 */
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
internal sealed class FieldPropertyMarkerAttribute : Attribute
{
}
