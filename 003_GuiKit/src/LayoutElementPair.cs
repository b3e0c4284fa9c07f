/*
 * Plain holder grouping two layout elements as public fields, without behavior.
 */
using GuiKit;

internal sealed class LayoutElementPair
{
    public ILayoutElement FirstElement;
    public ILayoutElement SecondElement;
}
