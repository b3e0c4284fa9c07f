/*
 * An attribute that holds a serialized name and a settable flag saying whether the value is
 * required.
 */
using System;

internal sealed class SerializedNameAttribute : Attribute
{
	string _name;
	bool _isRequired;

	public SerializedNameAttribute(string name)
	{
		_name = name;
	}

	public string GetName()
	{
		return _name;
	}

	public bool IsRequired
	{
		get { return _isRequired; }
		set { _isRequired = value; }
	}
}
