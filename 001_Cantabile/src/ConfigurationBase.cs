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
    IEnumerable<AssignmentRecord> __n7114a508f296542e0bdf903e(object context) => Enumerable.Empty<AssignmentRecord>();

    // Replaces the assignments for a context
    void __nbb4e5007a53029b001d968fd(object context, IEnumerable<AssignmentRecord> records)
    {
    }

    // A new, unattached assignment of the kind this item keeps
    AssignmentRecord __n3614f2327692f289c71beb2d() => throw new NotSupportedException();

    IEnumerable<AssignmentRecord> GetAssignments(object context) => __n7114a508f296542e0bdf903e(context);
    void SetAssignments(object context, IEnumerable<AssignmentRecord> records) => __nbb4e5007a53029b001d968fd(context, records);
    void ApplyRoutes(object context, IEnumerable<AssignmentRecord> records) => __nbb4e5007a53029b001d968fd(context, records);
    AssignmentRecord CreateAssignment() => __n3614f2327692f289c71beb2d();
    AssignmentRecord CreateRoute() => __n3614f2327692f289c71beb2d();
}
