using System;
using PetaJson;

/// <summary>
/// The default writer and reader resolvers of Serializer, built from JsonObjectMapper: a type's
/// own ToJsonString/FromJsonString methods when it has them, else its mapped members.
/// </summary>
internal static class axh
{
    // Writer of a type without a registered writer
    public static Action<IJsonWriter, object> ResolveWriter(Type type)
    {
        var write = JsonObjectMapper.FindWriteMethod(type);
        if (write != null)
        {
            if (write.ReturnType == typeof(void))
                return (w, o) => write.Invoke(o, new object[] { w });
            return (w, o) => w.WriteStringLiteral((string)write.Invoke(o, new object[0]));
        }

        var mapper = JsonObjectMapper.ForType(type);
        if (mapper == null)
            return null;
        return mapper.WriteObject;
    }

    // Reader of a value type without a registered reader
    public static Func<IJsonReader, Type, object> ResolveReader(Type type)
    {
        var read = JsonObjectMapper.FindReadMethod(type);
        if (read != null)
        {
            if (read.GetParameters()[0].ParameterType == typeof(IJsonReader))
                return (r, t) => read.Invoke(null, new object[] { r });
            return (r, t) => r.ReadLiteral(o => read.Invoke(null, new object[] { (string)o }));
        }

        var mapper = JsonObjectMapper.ForType(type);
        if (mapper == null)
            return null;

        // The members are set on the boxed instance, which is returned
        return (r, t) =>
        {
            object boxed = Activator.CreateInstance(t);
            mapper.ReadObject(r, boxed);
            return boxed;
        };
    }

    // Into-reader of a type without a registered one
    public static Action<IJsonReader, object> ResolveIntoReader(Type type)
    {
        var mapper = JsonObjectMapper.ForType(type);
        if (mapper == null)
            return null;
        return mapper.ReadObject;
    }
}
