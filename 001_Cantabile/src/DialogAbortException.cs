/*
 * Declares an exception type that carries no message or data.
 */
using System;

internal sealed class DialogAbortException : Exception
{
	public DialogAbortException()
	{
	}
}
