/*
 * A WebSocket session that turns each incoming text message into an RpcRequest and runs it on a
 * RouteHandler. A request with no endpoint id builds a fresh handler from the named route. When
 * the method is CREATE, that handler is kept in _instances under its id, so later requests can
 * address it, and DESTROY removes it. Replies carry the request id. Errors are mapped to status
 * codes and also sent back, and any handlers still registered are released on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

sealed class RequestRouter : WebSocketSession
{
	public RequestRouter()
	{
	}

	/// <summary>
	/// Counter behind NextId. It starts at 1, so an id of 0 is never handed out, and CallCommand
	/// uses 0 to mean "no instance".
	/// </summary>
	int _nextId = 1;
	Dictionary<int, RouteHandler> _instances = new Dictionary<int, RouteHandler>();

	/// <summary>
	/// Each surviving handler gets StartInBackground before the map is cleared, so none stays
	/// reachable from this session.
	/// </summary>
	protected override void OnDisconnected()
	{
		// Release instances
		foreach (var i in _instances.Values)
			i.StartInBackground();

		// Forget instances
		_instances.Clear();
	}

	// Handle a request
	async Task<object> CallCommand(RpcRequest req)
	{
		if (string.IsNullOrEmpty(req.Method))
			throw new HttpStatusException(400, "missing 'command' property");

		// Upper-casing lets "create" or "Destroy" match the CREATE and DESTROY checks below.
		req.Method = req.Method.ToUpperInvariant();

		RouteHandler cmd;
		// A nonzero id targets a previously created handler. An unknown id is rejected with 400.
		if (req.EndpointId != 0)
		{
			if (!_instances.TryGetValue(req.EndpointId, out cmd))
				throw new HttpStatusException(400, $"invalid instance id: {req.EndpointId}");

			// Can't explicitly issue a create command on an existing instance
			if (req.Method == "CREATE")
				throw new HttpStatusException(400, "can't issue a 'create' command explicitly");
		}
		else
		{
			// Validate
			if (string.IsNullOrEmpty(req.Endpoint))
				throw new HttpStatusException(400, "missing 'name' property");

			if (req.Method == "DESTROY")
				throw new HttpStatusException(400, "can't perform 'destroy' command without an instance id");

			// Find the route
			var descriptor = HostController.GetInstance().GetNetworkServer().FindRoute(req.Endpoint, out var type);
			if (descriptor == null)
				throw new HttpStatusException(404, $"No command found with name '{req.Endpoint}'");

			// Create command instance
			cmd = (RouteHandler)Activator.CreateInstance(type);
			cmd.Initialize(this, descriptor);
			req.Endpoint = descriptor.Tag;
		}

		// Execute the command
		var result = await cmd.InvokeAsync(req);

		// Add return instance id and request id to response
		switch (req.Method)
		{
			case "CREATE":
				var typedResponse = new StatusResult<int, string, int, int, object>(200, "success", req.RequestId, cmd.SessionId, result);
				// Dictionary.Add throws on a duplicate id, which OnMessageReceived reports as a
				// 500 error.
				_instances.Add(typedResponse.EndpointId, cmd);
				return typedResponse;

			case "DESTROY":
				{
					// Remove on an id that is not present does nothing, and the reply still says
					// success.
					_instances.Remove(req.EndpointId);
					return new StatusResult3<int, string, int, object>(200, "success", req.RequestId, result);
				}

			default:
				return new StatusResult3<int, string, int, object>(200, "success", req.RequestId, result);
		}
	}

	internal int NextId()
	{
		return _nextId++;
	}

	void SendError(int requestId, int code, string message)
	{
		// With request id 0, the error is sent without an id field.
		if (requestId != 0)
		{
			WriterExtensions.WriteLine(this, new ErrorResult<int, int, string>(requestId, code, HttpServer.Sanitize(message)));
			return;
		}

		WriterExtensions.WriteLine(this, new StatusResult2<int, string>(code, HttpServer.Sanitize(message)));
	}

	protected override async void OnMessageReceived(string message)
	{
		RpcRequest req = null;
		try
		{
			req = Serializer.Deserialize<RpcRequest>(message, SerializeOptions.None);
			var result = await CallCommand(req);
			// A request id of 0 marks the call as fire-and-forget, so a successful result is not
			// sent back.
			if (req.RequestId != 0)
				WriterExtensions.WriteLine(this, result);
		}
		catch (HttpStatusException x)
		{
			// req is still null when deserialization fails, so the error goes out with id 0.
			SendError(req == null ? 0 : req.RequestId, x.GetErrorCode(), x.Message);
		}
		catch (TargetInvocationException x)
		{
			// Unwraps errors thrown inside a reflected call, so a status exception raised by the
			// handler keeps its own code instead of becoming 500.
			var inner = x.InnerException;
			var statusException = x.InnerException as HttpStatusException;
			if (statusException != null)
				SendError(req == null ? 0 : req.RequestId, statusException.GetErrorCode(), statusException.Message);
			else
				SendError(req == null ? 0 : req.RequestId, 500, StringTable2.Get(-1952124996) + inner.Message);
		}
		catch (Exception x)
		{
			SendError(req == null ? 0 : req.RequestId, 500, StringTable2.Get(-1952124996) + x.Message);
		}
	}
}
