/*
 * Looks up public methods, properties and fields by name through reflection: on an instance when
 * built from an object, and on static members when built from a Type. Method calls resolve by
 * argument types first, then fall back to a single same-named method with argument conversion.
 * Property and field reads share one lookup path.
 */
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Gives access to the public methods, properties and fields of an object
/// (or the static members of a type) by name.
/// </summary>
internal sealed class ReflectiveAccessor : MemberAccessorBase
{
    private object target;
    private Type type;

    public ReflectiveAccessor(object target)
    {
        type = target.GetType();
        this.target = target;
    }

    public ReflectiveAccessor(Type type)
    {
        target = null;
        this.type = type;
    }

    private BindingFlags Flags
    {
        get
        {
            // A null target selects static members. IgnoreCase applies to the GetMethod,
            // GetProperty and GetField lookups.
            return (target == null ? BindingFlags.Static : BindingFlags.Instance)
                | BindingFlags.Public
                | BindingFlags.IgnoreCase;
        }
    }

    public bool TryGetMember(string name, object[] args, out object result)
    {
        result = null;
        MethodInfo method = type.GetMethod(
            name,
            Flags,
            null,
            CallingConventions.Any,
            args.Select(a => a == null ? typeof(object) : a.GetType()).ToArray(),
            null);
        if (method == null)
        {
            // The fallback compares names exactly, so methods whose names differ only in case are
            // not counted. With exactly one candidate and a matching parameter count, args are
            // converted in place, which changes the caller's array.
            var candidates = type.GetMethods(Flags).Where(m => m.Name == name);
            if (candidates.Count() == 1)
            {
                method = candidates.First();
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == args.Length)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        args[i] = Convert.ChangeType(args[i], parameters[i].ParameterType);
                    }
                }
            }
            if (method == null)
            {
                // Several same-named methods with no exact match raise an error, and no such
                // method returns false.
                if (candidates.Any())
                {
                    throw new InvalidOperationException(string.Format(ResourceStrings.byg(-1339221782), name));
                }
                return false;
            }
        }
        result = method.Invoke(target, args);
        return true;
    }

    public bool TryGetMember(string name, out object value)
    {
        value = null;
        // A property is tried before a field of the same name.
        PropertyInfo property = type.GetProperty(name, Flags);
        if (property != null)
        {
            value = property.GetValue(target, null);
            return true;
        }
        FieldInfo field = type.GetField(name, Flags);
        if (field != null)
        {
            value = field.GetValue(target);
            return true;
        }
        return false;
    }

    public MemberAccessorBase GetParent()
    {
        // There is no parent accessor.
        return null;
    }
}
