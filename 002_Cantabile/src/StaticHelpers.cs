/// <summary>
/// The private constructor means no instance can be created; it is the only member.
/// </summary>
internal sealed class StaticHelpers
{
	private StaticHelpers()
	{

	}
}
