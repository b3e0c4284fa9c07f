using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A named item of a channel-routing group whose channel assignments are kept per context (e.g.
/// per scene). Items that keep no assignments have none and ignore new ones.
/// </summary>
public interface ConfigurationBase
{
    string Name { get; set; }

    // The assignments for a context
    IEnumerable<AssignmentRecord> GetAssignments(object context) => Enumerable.Empty<AssignmentRecord>();

    // Replaces the assignments for a context
    void SetAssignments(object context, IEnumerable<AssignmentRecord> records)
    {
    }

    // A new, unattached assignment of the kind this item keeps
    AssignmentRecord CreateAssignment() => throw new NotSupportedException();

    void ApplyRoutes(object context, IEnumerable<AssignmentRecord> records) => SetAssignments(context, records);
    AssignmentRecord CreateRoute() => CreateAssignment();
}
