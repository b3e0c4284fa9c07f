/// <summary>
/// The resource store shared by the whole program (created once by AppResources.GetStore).
/// </summary>
internal sealed class at
{
}
