/// <summary>
/// A request handler the web router can hold: either a HandlerBase, which answers requests, or an
/// AsyncHandlerBase, which answers the error left by an earlier handler.
/// </summary>
internal interface IAsyncHandler
{
}
