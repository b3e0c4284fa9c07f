/// <summary>
/// Keeps the routing host and assignment record given at construction; nothing here reads them.
/// </summary>
internal sealed class SessionContext
{
    RoutingPanel.IRoutingHost _host;
    AssignmentRecord _assignment;

    public SessionContext(RoutingPanel.IRoutingHost host, AssignmentRecord assignment)
    {
        _host = host;
        _assignment = assignment;
    }
}
