using System;

namespace GuiKit
{
	/// <summary>
	/// Marks a method that runs a command. The method takes no argument or the command id.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class CommandAttribute : Attribute
	{
		public CommandAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
