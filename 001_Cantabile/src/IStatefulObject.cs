using System.Collections.Generic;

/// <summary>
/// An object of a rack whose settings are captured per state. Its state manager holds the
/// snapshots and the behaviour flags that say which settings a state captures.
/// </summary>
public interface IStatefulObject
{
    // The state manager of this object
    IStateManager GetStateManager();

    // The settings the behaviour flags can select, by flag index, for the state behaviour panel
    IEnumerable<IndexedText> GetBehaviourSettings();

    // The kind of object, as shown in the state behaviour panel
    string GetObjectKindName();

    RackDocument GetDocument();

    // Title of this object; also the key of its values in captured states
    string GetStateTitle();

    // The same members under the names other callers use
    IStateManager GetStateStore() => GetStateManager();
    IStateManager GetStateCapture() => GetStateManager();
    IStateManager GetStateController() => GetStateManager();
    IStateManager GetNative() => GetStateManager();
    IEnumerable<IndexedText> GetCaptureStateParameters() => GetBehaviourSettings();
    string GetDescription() => GetObjectKindName();
    string GetTitle() => GetStateTitle();
    string GetName() => GetStateTitle();
}
