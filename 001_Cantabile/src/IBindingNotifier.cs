/// <summary>
/// A value (variable, expression) that can be read and watched for changes.
/// </summary>
internal interface IBindingNotifier
{
    /// <summary>Current value.</summary>
    object __ne73818991b8df327a4caffd1();

    /// <summary>Adds a change listener.</summary>
    void __n57ab0fb1529d74259422bbb2(IChangeListener listener);

    /// <summary>Removes a change listener.</summary>
    void __n3e835acfcc040f178a48edf0(IChangeListener listener);
}
