/// <summary>
/// Named variables and functions visible to expressions and templates.
/// </summary>
public interface DynamicBinderBase
{
    bool TryCallChild(string name, object[] args, out object result);

    bool TryGetChildValue(string name, out object result);
}
