using Cantabile;

public sealed class ChannelRoute
{
    /// <summary>
    /// Mix level starts at full (1.0) rather than the float default of zero, which would silence
    /// the route.
    /// </summary>
    public ChannelRoute()
    {
        MixLevel = 1.0f;
    }

    /// <summary>
    /// Gets or sets the port name.
    /// </summary>
    [Configurable("portName")]
    public string PortName { get; set; }

    /// <summary>
    /// Gets or sets the port channel.
    /// </summary>
    [Configurable("portChannel")]
    public string PortChannel { get; set; }

    /// <summary>
    /// Gets or sets the source channel.
    /// </summary>
    [Configurable("sourceChannel")]
    public int SourceChannel { get; set; }

    /// <summary>
    /// Gets or sets the mix level.
    /// </summary>
    [Configurable("mixLevel")]
    public float MixLevel { get; set; }

    /// <summary>
    /// Gets or sets the pan placement.
    /// </summary>
    [Configurable("panPlacement")]
    public PanPlacement PanPlacement { get; set; }

    /// <summary>
    /// Gets or sets the fade placement.
    /// </summary>
    [Configurable("fadePlacement")]
    public FadePlacement FadePlacement { get; set; }
}
