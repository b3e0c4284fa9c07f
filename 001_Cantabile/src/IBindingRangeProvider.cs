/// <summary>
/// A binding source that notifies value changes of its points: listeners subscribe by point id.
/// </summary>
public interface IBindingRangeProvider
{
    SubscriptionTable Notifier();
}
