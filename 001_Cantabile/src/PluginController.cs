/// <summary>
/// Links a plugin channel, found by PluginPortName, to a model/view pair kept in the owner's
/// automation context. On start, the channel index is looked up and that channel is attached to the
/// model, and reset detaches it. Validation refreshes the label and container on both, and detach
/// clears both containers.
/// </summary>
internal sealed class PluginController : ProjectItem
{
    public ChildCollectionHost model;
    public ConnectionNode view;
    private int portIndex;

    public PluginController()
    {
        model = new ChildCollectionHost();
        view = new ConnectionNode();
        view.SetTarget(model);
    }

    public override bool __ne097eceea17289181e32b985()
    {
        return false;
    }

    internal override void OnStarted()
    {
        portIndex = GetOwner().GetPluginInstance().FindChannelIndex(false, PluginPortName);
        if (portIndex >= 0)
        {
            model.SetAttached(GetOwner().GetPluginInstance().GetChannel(portIndex));
        }
    }

    internal override void OnReset()
    {
        // Only a non-negative index from OnStarted led to an attach, so only then is the model
        // detached.
        if (portIndex >= 0)
        {
            model.SetAttached(null);
        }
    }

    internal override void OnValidating()
    {
        base.OnValidating();

        view.SetLabel(this.Name);
        view.SetContainer(GetOwner().GetAutomationContext());

        model.SetLabel(this.Name);
        model.SetContainer(GetOwner().GetAutomationContext());
    }

    internal override void OnAttached()
    {
        base.OnAttached();
    }

    internal override void OnDetached()
    {
        base.OnDetached();

        view.SetContainer(null);
        model.SetContainer(null);
    }
}
