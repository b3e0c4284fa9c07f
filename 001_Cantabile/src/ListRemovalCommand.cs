/*
 * Undoable removal of a connection from its owner's route list: the constructor records the
 * connection's current index, Apply removes it, and Revert inserts it back at that same index.
 */
using System;
using System.Collections.Generic;

internal sealed class ListRemovalCommand : ReversibleAction<RackDocument>
{
    RoutableObject __owner;
    Connection __connection;
    int __index;

    public ListRemovalCommand(Connection connection)
    {
        __owner = connection.GetOwner();
        __connection = connection;
        __index = __owner.GetRoutes().IndexOf(__connection);
    }

    public override void Apply(RackDocument document)
    {
        __owner.GetRoutes().Remove(__connection);
    }

    public override void Revert(RackDocument document)
    {
        __owner.GetRoutes().Insert(__index, __connection);
    }
}
