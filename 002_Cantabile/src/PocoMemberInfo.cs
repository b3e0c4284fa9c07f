using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

/// <summary>
/// One field or property as JsonTypeInfo maps it: its key, its type and how to read and set it.
/// A member is mapped when it carries [JsonName]; when its declaring class and its bases name no
/// member that way, public fields and public read/write properties are mapped too, keyed by the
/// name with a lower-case first letter. [Ignore], indexers and get-only members of a value type or
/// string (which could not be read back) are never mapped.
/// </summary>
internal sealed class PocoMemberInfo
{
    private static readonly ConcurrentDictionary<Type, bool> namingTypes = new ConcurrentDictionary<Type, bool>();

    private readonly MemberInfo member;

    public string JsonKey;

    public Type MemberType;

    public bool IgnoreMember;

    /// <summary>
    /// Set for a get-only property of a reference type: reading fills the existing instance
    /// instead of replacing it.
    /// </summary>
    public bool Marshal1stParamIsJsonWriter;

    public PocoMemberInfo(MemberInfo mi)
    {
        member = mi;
        FieldInfo field = mi as FieldInfo;
        PropertyInfo property = mi as PropertyInfo;
        MemberType = field != null ? field.FieldType : property.PropertyType;

        JsonNameAttribute name = mi.GetCustomAttributes(typeof(JsonNameAttribute), true).OfType<JsonNameAttribute>().FirstOrDefault();
        JsonKey = name != null && !string.IsNullOrEmpty(name.Name) ? name.Name : char.ToLowerInvariant(mi.Name[0]) + mi.Name.Substring(1);

        bool readable = field != null || property.GetGetMethod(true) != null;
        bool writable = field != null ? !field.IsInitOnly : property.GetSetMethod(true) != null;
        if (property != null && property.GetIndexParameters().Length > 0 || !readable || mi.IsDefined(typeof(IgnoreAttribute), true))
        {
            IgnoreMember = true;
            return;
        }
        if (name == null)
        {
            bool isPublic = field != null ? field.IsPublic : property.GetGetMethod() != null;
            IgnoreMember = !isPublic || NamesMembers(mi.DeclaringType);
        }
        if (!writable)
        {
            Marshal1stParamIsJsonWriter = !MemberType.IsValueType && MemberType != typeof(string);
            IgnoreMember |= !Marshal1stParamIsJsonWriter;
        }
    }

    private static bool NamesMembers(Type type)
    {
        return namingTypes.GetOrAdd(type, t => Helpers.GetMembers(t).Any(m => m.IsDefined(typeof(JsonNameAttribute), true)));
    }

    public string GetMemberName()
    {
        return member.Name;
    }

    /// <summary>
    /// The type a JSON value is read as before it is set on the member.
    /// </summary>
    public Type MakeUnmarshalled()
    {
        return MemberType;
    }

    public object Get(object poco)
    {
        FieldInfo field = member as FieldInfo;
        return field != null ? field.GetValue(poco) : ((PropertyInfo)member).GetValue(poco, null);
    }

    public void Set(object poco, object value)
    {
        FieldInfo field = member as FieldInfo;
        if (field != null)
            field.SetValue(poco, value);
        else
            ((PropertyInfo)member).SetValue(poco, value, null);
    }
}
