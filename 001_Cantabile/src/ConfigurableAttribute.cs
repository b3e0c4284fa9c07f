/*
 * Declares an attribute for classes, structs, properties and fields that carries an optional
 * argument string plus required and hidden flags, read back through GetArgument and the two
 * properties.
 */
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field)]
internal sealed class ConfigurableAttribute : Attribute
{
	string argument;
	bool isRequired;
	bool isHidden;

	/// <summary>
	/// Without an argument, GetArgument returns null.
	/// </summary>
	public ConfigurableAttribute()
	{
		argument = null;
	}
	public ConfigurableAttribute(string P_0)
	{
		argument = P_0;
	}
	public string GetArgument()
	{
		return argument;
	}

	public bool IsRequired
	{
		get
		{
			return isRequired;
		}
		set
		{
			isRequired = value;
		}
	}
	public bool IsHidden
	{
		get
		{
			return isHidden;
		}
		set
		{
			isHidden = value;
		}
	}
}
