/// <summary>
/// A value (variable, expression) that can be read and watched for changes.
/// </summary>
internal interface IBindingNotifier
{
    /// <summary>Current value.</summary>
    object GetNotifierValue();

    /// <summary>Adds a change listener.</summary>
    void AddValueListener(IChangeListener listener);

    /// <summary>Removes a change listener.</summary>
    void RemoveValueListener(IChangeListener listener);
}
