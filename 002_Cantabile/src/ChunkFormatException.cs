/*
 * A sealed FlateException subtype whose constructors pass any message and inner exception straight
 * to the base.
 */
using System;

internal sealed class ChunkFormatException : FlateException {
	public ChunkFormatException() { }
	public ChunkFormatException(string message)
		: base(message) { }
	public ChunkFormatException(string message, Exception inner)
		: base(message, inner) { }
}
