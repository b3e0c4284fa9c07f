/*
 * Exception type derived from FlateException, with constructors that pass a message and an
 * optional inner exception to the base.
 */
using System;

internal sealed class ProcessingException2 : FlateException {
  /// <summary>
  /// The default message is looked up through ResourceStrings by numeric key.
  /// </summary>
  public ProcessingException2() : base(ResourceStrings.GetString(-1339216141)) { }

  public ProcessingException2(string message) : base(message) { }

  public ProcessingException2(string message, Exception innerException) : base(message, innerException) { }
}
