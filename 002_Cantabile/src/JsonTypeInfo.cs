/*
 * Holds per-type serialization metadata for the PetaJson reader and writer, as one list of member
 * descriptors that drives both directions. WriteObject emits the members as a single dictionary in
 * list order. ReadObject walks an incoming dictionary and calls the object's optional loading,
 * per-field and loaded hooks around the member lookup. GetOrCreate caches one instance per type,
 * while Build uses a caller-supplied descriptor factory and adds checks. FindWriteMethod and
 * FindReadMethod look for custom ToJson/FromJson methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class JsonTypeInfo
{
    public System.Collections.Generic.List<PocoMemberInfo> Members;

    /// <summary>
    /// Because of this cache the member list for each type is built once, and the cached instance,
    /// including m_LastReadIndex, is shared by all its users.
    /// </summary>
    private static LockedCache<System.Type, JsonTypeInfo> cache = new LockedCache<System.Type, JsonTypeInfo>();

    /// <summary>
    /// Index of the last matched member. FindMember starts its search here, so keys that arrive in
    /// member order are found in one or two steps.
    /// </summary>
    private int m_LastReadIndex;
    public static System.Reflection.MethodInfo FindWriteMethod(System.Type type)
    {
        // Only value types are searched, so a reference type always yields null. An instance
        // ToJson(IJsonWriter) returning void is preferred over a parameterless ToJson returning
        // string.
        if (type.IsValueType)
        {
            System.Reflection.MethodInfo method = type.GetMethod("ToJson", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new System.Type[]
            {
                typeof(PetaJson.IJsonWriter)
            }, null);
            if (method != null && method.ReturnType == typeof(void))
            {
                return method;
            }
            method = type.GetMethod("ToJson", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new System.Type[0], null);
            if (method != null && method.ReturnType == typeof(string))
            {
                return method;
            }
        }
        return null;
    }

    public static System.Reflection.MethodInfo FindReadMethod(System.Type type)
    {
        // Requires a static FromJson whose return type is exactly the given type, trying the
        // IJsonReader overload before the string overload.
        System.Reflection.MethodInfo method = type.GetMethod("FromJson", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new System.Type[]
        {
            typeof(PetaJson.IJsonReader)
        }, null);
        if (method != null && method.ReturnType == type)
        {
            return method;
        }
        method = type.GetMethod("FromJson", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new System.Type[]
        {
            typeof(string)
        }, null);
        if (method != null && method.ReturnType == type)
        {
            return method;
        }
        return null;
    }

    public void WriteObject(PetaJson.IJsonWriter w, object poco)
    {
        w.WriteDictionary(delegate
        {
            foreach (PocoMemberInfo current in this.Members)
            {
                w.WriteKey(current.JsonKey);
                w.WriteValue(current.Get(poco));
            }
        });
    }

    public void ReadObject(PetaJson.IJsonReader r, object poco)
    {
        PetaJson.IJsonLoading jsonLoading = poco as PetaJson.IJsonLoading;
        if (jsonLoading != null)
        {
            jsonLoading.OnJsonLoading(r);
        }
        r.ParseDictionary(delegate(string k)
        {
            this.ReadMember(r, poco, k);
        });
        PetaJson.IJsonLoaded jsonLoaded = poco as PetaJson.IJsonLoaded;
        if (jsonLoaded != null)
        {
            jsonLoaded.OnJsonLoaded(r);
        }
    }

    private bool FindMember(string k, out PocoMemberInfo member)
    {
        for (int i = 0; i < this.Members.Count; i++)
        {
            // Example: with members [a, b, c], last index 1 and key "c", it tries b, then c, and
            // stores 2. An empty list skips the loop, so the modulo never divides by zero.
            int num = (i + this.m_LastReadIndex) % this.Members.Count;
            PocoMemberInfo pocoMemberInfo = this.Members[num];
            if (pocoMemberInfo.JsonKey == k)
            {
                this.m_LastReadIndex = num;
                member = pocoMemberInfo;
                return true;
            }
        }
        member = null;
        return false;
    }

    public void ReadMember(PetaJson.IJsonReader r, object poco, string k)
    {
        PetaJson.IJsonLoadField jsonLoadField = poco as PetaJson.IJsonLoadField;
        // A true return from the object's field hook means the hook took the key, so the member
        // lookup is skipped.
        if (jsonLoadField != null && jsonLoadField.OnJsonField(r, k))
        {
            return;
        }
        PocoMemberInfo pocoMemberInfo;
        if (this.FindMember(k, out pocoMemberInfo))
        {
            // When this flag is set and the member already holds an object, the JSON is parsed
            // into that instance and no setter runs; otherwise a new value is parsed and assigned.
            // Keys that match no member assign nothing.
            if (pocoMemberInfo.Marshal1stParamIsJsonWriter)
            {
                object obj = pocoMemberInfo.Get(poco);
                if (obj != null)
                {
                    r.ParseInto(obj);
                    return;
                }
            }
            object setterArg = r.Parse(pocoMemberInfo.MakeUnmarshalled());
            pocoMemberInfo.Set(poco, setterArg);
            return;
        }
    }

    /// <summary>
    /// Unlike Build, this performs no value-type check and never returns null.
    /// </summary>
    public static JsonTypeInfo GetOrCreate(System.Type t)
    {
        return JsonTypeInfo.cache.GetOrAdd(t, () => new JsonTypeInfo
        {
            Members = (from mi in Helpers.GetMembers(t)
                       select new PocoMemberInfo(mi) into pmi
                       where !pmi.IgnoreMember
                       select pmi).ToList<PocoMemberInfo>()
        });
    }

    public static JsonTypeInfo Build(System.Type type, System.Func<System.Reflection.MemberInfo, PocoMemberInfo> create)
    {
        List<PocoMemberInfo> pocoMembers = (from x in Helpers.GetMembers(type)
                                            select create(x) into pmi
                                            where !pmi.IgnoreMember
                                            select pmi).ToList<PocoMemberInfo>();
        // Any member of a non-nullable value type, such as int, stops the build with an exception;
        // int? passes.
        PocoMemberInfo pocoMemberInfo = pocoMembers.FirstOrDefault((PocoMemberInfo x) => x.MemberType.IsValueType && Nullable.GetUnderlyingType(x.MemberType) == null);
        if (pocoMemberInfo != null)
        {
            throw new System.InvalidOperationException(string.Format("Type '{0}' doesn't fully assign all value type members.  Consider making member '{1}' nullable or using a class instead of struct", type.FullName, pocoMemberInfo.GetMemberName()));
        }
        // A type without serializable members yields null unless it is compiler-generated, in
        // which case an empty member list is kept.
        if (!pocoMembers.Any<PocoMemberInfo>() && !System.Attribute.IsDefined(type, typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
        {
            return null;
        }
        return new JsonTypeInfo
        {
            Members = pocoMembers
        };
    }
}
