using System;

/// <summary>
/// Includes a field or property in JSON under the given key. Once a type names any member this
/// way, its other members are left out.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
internal sealed class JsonNameAttribute : Attribute
{
    public JsonNameAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; private set; }
}
