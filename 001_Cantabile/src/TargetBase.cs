/*
 * An abstract base whose subclasses must implement AttachTarget for a ContextStack.
 */
using GuiKit;
using GuiKit.Forms;

internal abstract class TargetBase : IndentedWriter2
{
    internal abstract void AttachTarget(ContextStack context);

    internal TargetBase(StateLocator locator) : base(locator)
    {
    }
}
