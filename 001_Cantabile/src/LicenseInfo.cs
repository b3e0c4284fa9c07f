/// <summary>
/// Holds license account data keyed by Configurable names; either expiry value may be null.
/// </summary>
public sealed class LicenseInfo
{
    [Configurable("id")]
    public long Id;

    [Configurable("name")]
    public string Name;

    [Configurable("subscriptionExpiry")]
    public long? SubscriptionExpiry;

    [Configurable("trialExpiry")]
    public long? TrialExpiry;

    [Configurable("licenseType")]
    public string LicenseType;

    [Configurable("activation")]
    public LicenseInfo2 Activation;
}
