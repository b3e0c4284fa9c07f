/// <summary>
/// A MIDI source that owns a chain of MIDI hooks (bindings and learn listeners attach there).
/// </summary>
public interface IChainHolder
{
    ChildCollectionHost GetChildHost();
}
