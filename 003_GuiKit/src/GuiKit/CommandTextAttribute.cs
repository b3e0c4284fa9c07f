using System;

namespace GuiKit
{
	/// <summary>
	/// Marks a method returning the current text of a command (null keeps the default text).
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class CommandTextAttribute : Attribute
	{
		public CommandTextAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
