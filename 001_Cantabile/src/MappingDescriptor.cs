/// <summary>
/// Exposes a configuration's name and its assignments as Configurable properties, wrapping each
/// assignment record in a SessionContext bound to the routing host.
/// </summary>
internal sealed class MappingDescriptor
	{
		private RoutingPanel.IRoutingHost host;
		private ConfigurationBase configuration;
		public MappingDescriptor(RoutingPanel.IRoutingHost host, ConfigurationBase configuration)
		{
			this.host = host;
			this.configuration = configuration;
		}

		[Configurable("name")]
		public string Name => configuration.Name;

		[Configurable("assignments")]
		public System.Collections.Generic.IEnumerable<SessionContext> Assignments
		{
			get
			{
				// Select is lazy, so each enumeration calls GetAssignments again and builds new
				// SessionContext objects rather than reusing earlier ones.
				return System.Linq.Enumerable.Select<AssignmentRecord, SessionContext>(configuration.GetAssignments(null), new System.Func<AssignmentRecord, SessionContext>(CreateContext));
			}
		}

		private SessionContext CreateContext(AssignmentRecord record)
		{
			return new SessionContext(host, record);
		}
	}
