/// <summary>
/// An object that resolves member calls and reads by name itself, before reflection is tried.
/// </summary>
internal interface IDynamicObject
{
    bool TryInvokeMember(string name, object[] args, out object result);

    bool TryGetMember(string name, out object value);
}
