/// <summary>
/// Maps between an item path and the numeric id that bindings store for it.
/// </summary>
public interface IPathResolver
{
    // Path to id (-1 when unknown)
    int PathToId(bool isOutput, string path);

    // Id to path (null when it has none)
    string IdToPath(bool isOutput, int id);
}
