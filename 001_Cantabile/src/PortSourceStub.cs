/// <summary>
/// Configuration object holding one Name string, marked Configurable as "name".
/// </summary>
public sealed class PortSourceStub : ConfigurationBase
{
    string _name;

    public PortSourceStub()
    {
    }

    // Name
    [Configurable("name")]
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }
}
