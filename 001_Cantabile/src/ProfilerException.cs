/*
 * Exception type that carries only a message.
 */
using System;

internal sealed class ProfilerException : Exception
{
    public ProfilerException(string message) : base(message)
    {
    }
}
