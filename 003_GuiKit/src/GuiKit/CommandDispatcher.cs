using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace GuiKit
{
	/// <summary>
	/// Command target for one object: the methods of its class marked [Command], [CommandState] and
	/// [CommandText] handle the ids named in those attributes. A handler takes no argument, the
	/// command id (string), or the id and the parameter. An id written "context|name" also answers to
	/// plain "name" when the class has no handler of that name. Commands switched off by CommandAuth
	/// read as Hidden and do not run.
	/// </summary>
	public class CommandDispatcher : ICommandTarget
	{
		public CommandDispatcher(object target) : this(target, null)
		{
		}

		/// <summary>
		/// type is the class whose handlers are used (the target's own class when null).
		/// </summary>
		public CommandDispatcher(object target, Type type)
		{
			_target = target;
			_table = GetTable(type ?? target.GetType());
		}

		readonly object _target;
		readonly Table _table;

		public bool ExecuteCommand(string command, object param)
		{
			Handler h;
			if (command == null || !_table.Execute.TryGetValue(command, out h) || !IsAuthorized(command, h))
				return false;

			Call(h, command, param);
			return true;
		}

		public CommandState GetCommandState(string command)
		{
			if (command == null)
				return 0;

			Handler h;
			CommandState state;
			if (_table.State.TryGetValue(command, out h))
				state = (CommandState)Call(h, command, null);
			else if (_table.Execute.TryGetValue(command, out h))
				state = CommandState.Enabled;
			else
				return 0;

			return IsAuthorized(command, h) ? state : CommandState.Hidden;
		}

		public string GetCommandText(string command)
		{
			Handler h;
			if (command == null || !_table.Text.TryGetValue(command, out h))
				return null;
			return (string)Call(h, command, null);
		}

		static bool IsAuthorized(string command, Handler h)
		{
			return CommandAuth.IsCommandAuthorized(command) && CommandAuth.IsCommandAuthorized(h.Id);
		}

		object Call(Handler h, string command, object param)
		{
			object[] args;
			switch (h.ArgCount)
			{
				case 0: args = null; break;
				case 1: args = new object[] { h.FirstIsId ? command : param }; break;
				default: args = new object[] { command, param }; break;
			}

			try
			{
				return h.Method.Invoke(_target, args);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		sealed class Handler
		{
			public string Id;
			public MethodInfo Method;
			public int ArgCount;
			public bool FirstIsId;
		}

		sealed class Table
		{
			public readonly Dictionary<string, Handler> Execute = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase);
			public readonly Dictionary<string, Handler> State = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase);
			public readonly Dictionary<string, Handler> Text = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase);
		}

		static readonly Dictionary<Type, Table> s_tables = new Dictionary<Type, Table>();

		static Table GetTable(Type type)
		{
			lock (s_tables)
			{
				Table table;
				if (!s_tables.TryGetValue(type, out table))
				{
					table = BuildTable(type);
					s_tables.Add(type, table);
				}
				return table;
			}
		}

		/// <summary>
		/// Walks from the class down to its bases, so a handler in a derived class wins over one in a
		/// base class for the same id.
		/// </summary>
		static Table BuildTable(Type type)
		{
			var table = new Table();
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (var t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (var m in t.GetMethods(flags))
				{
					foreach (var a in m.GetCustomAttributes<CommandAttribute>(false))
						Add(table.Execute, a.Name, m);
					foreach (var a in m.GetCustomAttributes<CommandStateAttribute>(false))
						Add(table.State, a.Name, m);
					foreach (var a in m.GetCustomAttributes<CommandTextAttribute>(false))
						Add(table.Text, a.Name, m);
				}
			}

			AddPlainNames(table.Execute);
			AddPlainNames(table.State);
			AddPlainNames(table.Text);
			return table;
		}

		static void Add(Dictionary<string, Handler> map, string id, MethodInfo m)
		{
			if (id == null || map.ContainsKey(id))
				return;

			var ps = m.GetParameters();
			map.Add(id, new Handler
			{
				Id = id,
				Method = m,
				ArgCount = ps.Length,
				FirstIsId = ps.Length > 0 && ps[0].ParameterType == typeof(string),
			});
		}

		static void AddPlainNames(Dictionary<string, Handler> map)
		{
			var extra = new List<KeyValuePair<string, Handler>>();
			foreach (var pair in map)
			{
				int bar = pair.Key.IndexOf('|');
				if (bar >= 0)
					extra.Add(new KeyValuePair<string, Handler>(pair.Key.Substring(bar + 1), pair.Value));
			}
			foreach (var pair in extra)
			{
				if (!map.ContainsKey(pair.Key))
					map.Add(pair.Key, pair.Value);
			}
		}
	}
}
