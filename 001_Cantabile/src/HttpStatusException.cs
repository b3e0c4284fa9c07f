/*
 * Exception that carries an HTTP status code as an int. Every constructor accepts either an int or
 * an HttpStatusCode cast to int, plus an optional message and inner exception.
 */
using System;
using System.Net;

internal sealed class HttpStatusException : Exception {
	private readonly int statusCode;

	public HttpStatusException(int code) {
		statusCode = code;
	}

	public HttpStatusException(HttpStatusCode code) {
		statusCode = (int)code;
	}

	public HttpStatusException(int code, string message) : base(message) {
		statusCode = code;
	}

	public HttpStatusException(HttpStatusCode code, string message) : base(message) {
		statusCode = (int)code;
	}

	public HttpStatusException(int code, string message, Exception innerException) : base(message, innerException) {
		statusCode = code;
	}

	public HttpStatusException(HttpStatusCode code, string message, Exception innerException) : base(message, innerException) {
		statusCode = (int)code;
	}

	public int GetStatusCode() {
		return statusCode;
	}

	/// <summary>
	/// Returns the same stored value as GetStatusCode.
	/// </summary>
	public int GetErrorCode() {
		return statusCode;
	}
}
