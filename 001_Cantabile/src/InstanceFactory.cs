/*
 * Creates an object through its parameterless constructor, wrapping any failure in an
 * InvalidOperationException that names the type.
 */
using System;

internal static class InstanceFactory
{
    public static object CreateInstance(Type type)
    {
        try
        {
            return Activator.CreateInstance(type);
        } catch (Exception ex)
        {
            throw new InvalidOperationException(string.Format(StringTable2.cca(-1951946029), type.FullName), ex);
        }
    }
}
