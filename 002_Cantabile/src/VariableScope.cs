using System;
using System.Collections.Generic;

/// <summary>
/// Named values plus named child accessors. A name is looked up in the values, then among the
/// children's names, then inside each inherited child in the order added; calls go to the
/// inherited children only. Names ignore case.
/// </summary>
internal class VariableScope : MemberAccessorBase
{
	private Dictionary<string, object> mValues;
	private readonly List<KeyValuePair<string, MemberAccessorBase>> mChildren = new List<KeyValuePair<string, MemberAccessorBase>>();
	private readonly List<MemberAccessorBase> mInherited = new List<MemberAccessorBase>();

	/// <summary>
	/// Adds a child reachable by name; an inherited child's members are also reachable directly.
	/// </summary>
	public void AddChild( string name, MemberAccessorBase child, bool inherited )
	{
		mChildren.Add( new KeyValuePair<string, MemberAccessorBase>( name, child ) );
		if( inherited )
		{
			mInherited.Add( child );
		}
	}

	public void SetValue( string name, object value )
	{
		if( mValues == null )
		{
			mValues = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );
		}
		mValues[ name ] = value;
	}

	public bool TryGetMember( string name, out object result )
	{
		if( mValues != null && mValues.TryGetValue( name, out result ) )
		{
			return true;
		}
		foreach( KeyValuePair<string, MemberAccessorBase> child in mChildren )
		{
			if( string.Equals( child.Key, name, StringComparison.OrdinalIgnoreCase ) )
			{
				result = child.Value;
				return true;
			}
		}
		foreach( MemberAccessorBase child in mInherited )
		{
			if( child.TryGetMember( name, out result ) )
			{
				return true;
			}
		}
		result = null;
		return false;
	}

	public bool TryGetMember( string name, object[] args, out object result )
	{
		foreach( MemberAccessorBase child in mInherited )
		{
			if( child.TryGetMember( name, args, out result ) )
			{
				return true;
			}
		}
		result = null;
		return false;
	}
}
