using System.Collections.Generic;

/// <summary>
/// An object of a rack whose settings are captured per state. Its state manager holds the
/// snapshots and the behaviour flags that say which settings a state captures.
/// </summary>
public interface IStatefulObject
{
    // The state manager of this object
    IStateManager __n8de3457eeeeafd52df393f00();

    // The settings the behaviour flags can select, by flag index, for the state behaviour panel
    IEnumerable<IndexedText> __nc36fe113c5fd98462a19910e();

    // The kind of object, as shown in the state behaviour panel
    string __nb15e9a41abb2ee7edd20556b();

    RackDocument GetDocument();

    // Title of this object; also the key of its values in captured states
    string __n4b52f7df25d4610ce5a07d19();

    // The same members under the names other callers use
    IStateManager GetStateStore() => __n8de3457eeeeafd52df393f00();
    IStateManager GetStateCapture() => __n8de3457eeeeafd52df393f00();
    IStateManager GetStateController() => __n8de3457eeeeafd52df393f00();
    IStateManager GetNative() => __n8de3457eeeeafd52df393f00();
    IEnumerable<IndexedText> GetCaptureStateParameters() => __nc36fe113c5fd98462a19910e();
    string GetDescription() => __nb15e9a41abb2ee7edd20556b();
    string GetTitle() => __n4b52f7df25d4610ce5a07d19();
    string GetName() => __n4b52f7df25d4610ce5a07d19();
}
