/*
 * Base for console writers whose WriteIndented prefixes four spaces per indent level before the
 * formatted line.
 */
using System;

internal abstract class IndentedWriter2
{
	public StateLocator Target;

	internal abstract void WriteBody(int indent);

	internal IndentedWriter2(StateLocator target)
	{
		Target = target;
	}

	public static void WriteIndented(int indent, string format, params object[] args)
	{
		Console.Write(new string(' ', 4 * indent));
		Console.WriteLine(format, args);
	}
}
