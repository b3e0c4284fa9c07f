/// <summary>
/// Maps between an item path and the numeric id that bindings store for it.
/// </summary>
public interface IPathResolver
{
    // Path to id (-1 when unknown)
    int __nec3b12e7a3f1fdc3d299e36c(bool isOutput, string path);

    // Id to path (null when it has none)
    string __n835efde98bad407fc46a9b76(bool isOutput, int id);
}
