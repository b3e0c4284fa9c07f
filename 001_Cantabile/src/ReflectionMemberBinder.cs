/*
 * Resolves member names case-insensitively through reflection. It uses instance binding when built
 * from an object and static binding when built from a Type, since each lookup picks its flags from
 * whether _obj is null.
 */
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Exposes an object's public members (field, property or method) by name
/// </summary>
sealed class ReflectionMemberBinder : DynamicBinderBase
{
	private object _obj;
	private Type _type;

	public ReflectionMemberBinder(object obj)
	{
		_type = obj.GetType();
		_obj=obj;
	}

	public ReflectionMemberBinder( Type t )
	{
		_obj=null;
		_type=t;
	}

	public bool TryCallChild(string name, object[] args, out object result)
	{
		result = null;
		// First tries an exact overload match on the runtime types of the arguments. A null
		// argument is matched as type object.
		var mi = _type.GetMethod(name,
						(_obj==null ? BindingFlags.Static : BindingFlags.Instance) |
						BindingFlags.Public | BindingFlags.IgnoreCase, null, CallingConventions.Any, args.Select(x=>x==null ? typeof(object) : x.GetType()).ToArray(), null);
		// With no exact match, a single method of that name is accepted, and when the counts agree
		// each argument is converted with Convert.ChangeType to its parameter type, overwriting
		// the caller's args array in place.
		if (mi == null)
		{
			// Try again but "fix" the parameter types
			var methods = _type.GetMethods((_obj==null ? BindingFlags.Static : BindingFlags.Instance) |
									BindingFlags.Public | BindingFlags.IgnoreCase).Where(x=>string.Compare(x.Name, name, true)==0);
			if (methods.Count()==1)
			{
				mi=methods.First();
				var mip=mi.GetParameters();
				if (mip.Length==args.Length)
				{
					for (int i=0; i<args.Length; i++)
					{
						args[i]=Convert.ChangeType( args[i], mip[i].ParameterType);
					}
				}
			}


			// No candidates means the name is not a method and returns false; two or more
			// same-named overloads without an exact match throw instead.
			if (mi == null)
			{
				if (methods.Any())
					throw new InvalidOperationException(string.Format("Failed to find matching overload of '{0}'", name));

				return false;
			}
		}


		result = mi.Invoke(_obj, args);
		return true;
	}

	public bool TryGetChildValue(string name, out object result)
	{
		result = null;
		// Properties are checked before fields, so a property wins when both share a name ignoring
		// case.
		var prop = _type.GetProperty(name, 
						(_obj==null ? BindingFlags.Static : BindingFlags.Instance) |
						BindingFlags.Public | BindingFlags.IgnoreCase);
		if (prop!=null)
		{
			result = prop.GetValue( _obj, null);
			return true;
		}

		var field=_type.GetField(name, 
						(_obj==null ? BindingFlags.Static : BindingFlags.Instance) |
						BindingFlags.Public | BindingFlags.IgnoreCase);
		if (field!=null)
		{
			result=field.GetValue(_obj);
			return true;
		}

		return false;
	}

	public DynamicBinderBase Unwrap()
	{
		return null;
	}
}
