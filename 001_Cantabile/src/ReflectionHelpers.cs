/*
 * Helpers for reflection-driven serialization: collecting the fields and properties of a type and
 * its base types, testing whether a member is public, finding a closed generic interface, and
 * mapping collection interfaces to concrete types. It also converts between DateTime and
 * millisecond counts from the Unix epoch. Each method is independent; none keep state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class ReflectionHelpers
{
    /// <summary>
    /// Walks the inheritance chain by recursion. DeclaredOnly lists each member once, at the type
    /// that declares it. The walk ends when BaseType is null. The result is lazy, and the derived
    /// type's members come first.
    /// </summary>
    public static IEnumerable<MemberInfo> GetSerializableMembers(Type type)
    {
        if (type == null)
            return Enumerable.Empty<FieldInfo>();

        var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        return type.GetMembers(flags).Where(IsFieldOrProperty).Concat(GetSerializableMembers(type.BaseType));
    }

    public static Type FindGenericInterface(Type type, Type genericDefinition)
    {
        // Returns the first closed form found, for example IDictionary<string,int> for
        // IDictionary<,>. Returns null when the type implements none.
        foreach (var i in type.GetInterfaces())
        {
            if (i.IsGenericType && i.GetGenericTypeDefinition() == genericDefinition)
                return i;
        }
        return null;
    }

    public static bool IsPublicMember(MemberInfo member)
    {
        var field = member as FieldInfo;
        if (field != null)
            return field.IsPublic;

        var property = member as PropertyInfo;
        if (property != null)
        {
            // Asks for non-public getters too, so a property whose getter is private returns false
            // rather than failing. A write-only property also returns false.
            var getter = property.GetGetMethod(true);
            return getter != null && getter.IsPublic;
        }

        return false;
    }

    public static Type MapToConcreteType(Type type)
    {
        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(IList<>))
                return typeof(List<>).MakeGenericType(type.GetGenericArguments());

            // Only string-keyed dictionaries are mapped, so IDictionary<int,X> is returned
            // unchanged. Likewise, IList<int> becomes List<int>.
            if (definition == typeof(IDictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
                return typeof(Dictionary<,>).MakeGenericType(type.GetGenericArguments());
        }

        if (type == typeof(IEnumerable))
            return typeof(List<object>);

        if (type == typeof(IDictionary))
            return typeof(Dictionary<string, object>);

        return type;
    }

    public static long ToUnixMilliseconds(DateTime value)
    {
        // The epoch DateTime has unspecified kind, so the input's kind is not taken into account.
        // The cast truncates toward zero: 1.9 ms gives 1, and -1.5 ms gives -1.
        return (long)value.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    public static DateTime FromUnixMilliseconds(long value)
    {
        // For example, 1500 adds 1.5 seconds to the epoch.
        return new DateTime(1970, 1, 1).AddMilliseconds(value);
    }

    static bool IsFieldOrProperty(MemberInfo member)
    {
        return member is FieldInfo || member is PropertyInfo;
    }
}
