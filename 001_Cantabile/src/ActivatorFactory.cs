/// <summary>
/// Creates sessions of type T0 through its parameterless constructor for FactoryBase.
/// </summary>
internal sealed class ActivatorFactory<T0> : FactoryBase where T0 : WebSocketSession, new()
{
    protected override WebSocketSession CreateInstance()
    {
        return new T0();
    }
}
