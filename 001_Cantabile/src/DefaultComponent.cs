/// <summary>
/// A HorizontalPager subclass that adds no members of its own.
/// </summary>
internal sealed class DefaultComponent : HorizontalPager
{
}
