/*
 * Maps an object's members to JSON keys for reading and writing through PetaJson readers and
 * writers. ForType builds a member list per type, using Configurable attributes, data contract
 * attributes or public members, and caches it. WriteObject and ReadObject walk that list, calling
 * the object's notification interfaces before and after. FindWriteMethod and FindReadMethod look
 * up custom ToJsonString and FromJsonString methods by signature.
 */
using PetaJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

internal sealed class JsonObjectMapper
{
    public List<PropertyAccessor> Members;
    /// <summary>
    /// Index of the last matched member, kept between lookups so the next search starts there.
    /// </summary>
    int lastIndex;

    static LockedCache<Type, JsonObjectMapper> _cache = new LockedCache<Type, JsonObjectMapper>();

    PropertyAccessor FindProperty(string name)
    {
        // Check around the last property
        for (int i = 0; i < Members.Count; i++)
        {
            // Starts at the last match and wraps around, so fields arriving in member order are
            // each found on the first probe; an empty list skips the loop, so there is no modulo
            // by zero.
            int index = (i + lastIndex) % Members.Count;
            var t = Members[index];
            if (t.Name == name)
            {
                lastIndex = index;
                return t;
            }
        }
        return null;
    }

    public static MethodInfo FindWriteMethod(Type t)
    {
        // Write methods are only looked up on value types: first ToJsonString(IJsonWriter)
        // returning void, then a parameterless ToJsonString returning string.
        if (t.IsValueType)
        {
            var m = t.GetMethod("ToJsonString", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(IJsonWriter) }, null);
            if (m != null && m.ReturnType == typeof(void))
                return m;

            m = t.GetMethod("ToJsonString", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { }, null);
            if (m != null && m.ReturnType == typeof(string))
                return m;
        }
        return null;
    }

    public static MethodInfo FindReadMethod(Type t)
    {
        // Check if object implements FromJsonString
        var m = t.GetMethod("FromJsonString", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(IJsonReader) }, null);
        // A static FromJsonString must return the type itself, taking either an IJsonReader or a
        // string, with the reader form tried first.
        if (m != null && m.ReturnType == t)
            return m;

        m = t.GetMethod("FromJsonString", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (m != null && m.ReturnType == t)
            return m;

        return null;
    }

    public void WriteObject(IJsonWriter w, object o)
    {
        w.WriteDictionary(() =>
        {
            var wx = o as IJsonWriting;
            if (wx != null)
                wx.OnJsonWriting(w);

            // IsVisible holds the attribute's IsHidden value, so only members not flagged hidden
            // are written.
            foreach (var p in Members.Where(x => !x.IsVisible))
            {
                w.WriteKeyNoEscaping(p.Name);
                w.WriteValue(p.Getter(o));
            }


            var written = o as IJsonWritten;
            if (written != null)
                written.OnJsonWritten(w);
        });
    }

    public void ReadObject(IJsonReader r, object o)
    {
        // Notify before
        var loading = o as IJsonLoading;
        if (loading != null)
            loading.OnJsonLoading(r);

        // Parse
        r.ParseDictionary(field => ReadMember(r, o, field));

        // Notify after
        var re = o as IJsonLoaded;
        if (re != null)
            re.OnJsonLoaded(r);
    }

    public void ReadMember(IJsonReader r, object o, string field)
    {
        // Let the object handle the field itself
        var rx = o as IJsonLoadField;
        if (rx != null)
        {
            // A true result from OnJsonField means the object consumed the field, so the usual
            // lookup is skipped; field names with no matching member are ignored.
            if (rx.OnJsonField(r, field))
                return;
        }

        // Find the property
        var match = FindProperty(field);
        if (match != null)
        {
            // If flagged to keep the existing instance, parse into it
            object target;
            bool bHandled = false;
            // IsEnabled holds the attribute's IsRequired value: a non-null current value is filled
            // in place, while null falls through to parsing a new value and setting it.
            if (match.IsEnabled)
            {
                target = match.Getter(o);
                if (target != null)
                {
                    r.ParseInto(target);
                    bHandled = true;
                }
            }
            if (!bHandled)
            {
                // Find type to parse into
                var value = r.Parse(match.GetMemberType());

                // Then set the property
                match.Setter(o, value);
            }
        }
    }

    public static JsonObjectMapper ForType(Type type)
    {
        return _cache.GetOrAdd(type, () =>
        {
            var members = ReflectionHelpers.GetSerializableMembers(type);
            // The type's own Configurable mark is also looked up on base types, but member marks
            // are only looked up on the members themselves.
            bool typeMarked = type.GetCustomAttributes(typeof(ConfigurableAttribute), true).OfType<ConfigurableAttribute>().Any();
            bool anyMemberMarked = members.Any(x => x.GetCustomAttributes(typeof(ConfigurableAttribute), false).OfType<ConfigurableAttribute>().Any());

            // Data contract types use their data member attributes
            if (!typeMarked && !anyMemberMarked && type.GetCustomAttributes(typeof(DataContractAttribute), true).OfType<DataContractAttribute>().Any())
            {
                var mapper = BuildFor(type, mi =>
                {
                    var dm = mi.GetCustomAttributes(typeof(DataMemberAttribute), false).OfType<DataMemberAttribute>().FirstOrDefault();
                    if (dm != null)
                    {
                        var accessor = new PropertyAccessor();
                        accessor.SetMember(mi);
                        accessor.Name = dm.Name ?? mi.Name;
                        return accessor;
                    }
                    return null;
                });
                if (mapper != null)
                    mapper.Members.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                return mapper;
            }

            // If only some members are marked, just those are mapped; if the type is marked or no
            // member is, public unmarked members are mapped too.
            bool includeUnattributed = typeMarked || !anyMemberMarked;
            return BuildFor(type, mi =>
            {
                // Members with FieldPropertyMarkerAttribute are never mapped.
                if (AttributeHelper.HasItems(mi.GetCustomAttributes(typeof(FieldPropertyMarkerAttribute), false)))
                    return null;

                var attr = mi.GetCustomAttributes(typeof(ConfigurableAttribute), false).OfType<ConfigurableAttribute>().FirstOrDefault();
                if (attr != null)
                {
                    var accessor = new PropertyAccessor();
                    accessor.SetMember(mi);
                    // With no argument the key is the name with its first letter lowercased, so
                    // "Volume" becomes "volume".
                    accessor.Name = attr.GetArgument() ?? mi.Name.Substring(0, 1).ToLower() + mi.Name.Substring(1);
                    accessor.IsEnabled = attr.IsRequired;
                    accessor.IsVisible = attr.IsHidden;
                    return accessor;
                }

                if (includeUnattributed && ReflectionHelpers.IsPublicMember(mi))
                {
                    var accessor = new PropertyAccessor();
                    accessor.SetMember(mi);
                    accessor.Name = mi.Name.Substring(0, 1).ToLower() + mi.Name.Substring(1);
                    return accessor;
                }

                return null;
            });
        });
    }

    public static JsonObjectMapper BuildFor(Type type, Func<MemberInfo, PropertyAccessor> createBinding)
    {
        var members = ReflectionHelpers.GetSerializableMembers(type).Select(x => createBinding(x)).Where(x => x != null).ToList();

        // Value types can't be parsed into an existing instance
        var invalid = members.FirstOrDefault(x => x.IsEnabled && x.GetMemberType().IsValueType);
        // Filling in place needs a reference, so marking a value-type member this way throws while
        // the mapper is built.
        if (invalid != null)
            throw new InvalidOperationException(string.Format("Member '{1}' of type '{0}' is a value type and can't keep its existing instance", type.FullName, invalid.GetMember()));

        // A type with no mapped members gets no mapper unless it is compiler generated.
        if (!members.Any() && !Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute), false))
            return null;

        return new JsonObjectMapper() { Members = members };
    }
}
