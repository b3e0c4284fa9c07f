/*
 * Vertical linear layout base class whose subclasses receive their owning form host dialog through
 * SetHost.
 */
using GuiKit;
using GuiKit.Forms;

internal abstract class HostedLayout : LinearLayout
{
    protected FormHostDialog host;

    public HostedLayout()
        : base(Orientation.Vertical)
    {
    }

    public virtual void SetHost(FormHostDialog dlg)
    {
        host = dlg;
    }
}
