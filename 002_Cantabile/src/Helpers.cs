using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class Helpers
{
    /// <summary>
    /// The instance fields and properties of every access level, the type's own first, then each
    /// base type's.
    /// </summary>
    public static IEnumerable<MemberInfo> GetMembers(Type type)
    {
        const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (Type t = type; t != null; t = t.BaseType)
        {
            foreach (MemberInfo member in t.GetMembers(flags).Where(m => m is FieldInfo || m is PropertyInfo))
                yield return member;
        }
    }
}
