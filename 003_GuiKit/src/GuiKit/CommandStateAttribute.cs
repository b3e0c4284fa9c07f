using System;

namespace GuiKit
{
	/// <summary>
	/// Marks a method returning the CommandState of a command (for enabling and checking menu items).
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class CommandStateAttribute : Attribute
	{
		public CommandStateAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
