using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests;

// Issue 11: the licence stand-in and the update check. Every request goes to 127.0.0.1 on a free
// port, a few at a time, each bounded in time. The server (HttpServer on HttpListener) is not tested
// here: this Wine's httpapi.dll lacks HttpSendResponseEntityBody and completes its I/O twice, which
// crashes the test process.
public class AppNetworkTests
{
	static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	[Fact]
	public void SignInIsRefusedAndTheProgramStaysUnlicensed()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			string error = null;
			bool answered = false;
			AboutInfoFormatter.Instance.ValidateSerial("user@127.0.0.1", "SERIAL", e => { error = e; answered = true; });
			Assert.True(Ui.Pump(() => answered));
			Assert.NotNull(error);
			Assert.Equal(FeatureFlag.NilHost, AppInfo.GetEdition());
			Assert.False(AppInfo.HasEdition(FeatureFlag.WebServer));
		});
	}

	[Fact]
	public void UpdateCheckAsksTheServerAtTheUpdateUrlSettingAndKeepsItsAnswer()
	{
		int port = FreePort();
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		string updatePath = null, updateStatus = "200 OK";
		// The stand-in update server (plain HTTP/1.1 over a socket): answers the update query with
		// a newer build (or updateStatus) and 404 to the rest; at most 8 connections.
		var serve = Task.Run(() =>
		{
			for (int i = 0; i < 8; i++)
			{
				TcpClient c;
				try { c = listener.AcceptTcpClient(); } catch (SocketException) { return; }
				using (c)
				{
					var stream = c.GetStream();
					stream.ReadTimeout = 5000;
					var head = new StringBuilder();
					var buf = new byte[4096];
					while (!head.ToString().Contains("\r\n\r\n"))
					{
						int n = stream.Read(buf, 0, buf.Length);
						if (n <= 0) break;
						head.Append(Encoding.ASCII.GetString(buf, 0, n));
					}
					string path = head.ToString().Split(' ')[1];
					string body = "", status = "404 Not Found";
					if (path.EndsWith("/update"))
					{
						updatePath = path;
						status = updateStatus;
						body = "{\"message\":\"m1\",\"releases\":[{\"build\":\"99999\",\"experimental\":false},{\"build\":\"0\"}]}";
					}
					var reply = Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
					stream.Write(reply, 0, reply.Length);
				}
			}
		});

		try
		{
			Ui.Run(() =>
			{
				var shell = AppStart.Shell();
				string oldUrl = shell.UpdateUrl;
				var updates = UpdateService.Instance;
				var oldInfo = updates.UpdateInfo;
				var oldCheck = updates.LastUpdateCheck;
				try
				{
					shell.UpdateUrl = $"http://127.0.0.1:{port}/";
					string error = "none";
					updates.CheckForUpdates(false, e => error = e);
					Assert.True(Ui.Pump(() => error != "none", 10), "no answer from the update check");
					Assert.Null(error);
					Assert.Equal("/cantabile3/update", updatePath);
					Assert.Equal("m1", updates.UpdateInfo.Message);
					Assert.True(updates.IsUpdateAvailable());
					Assert.Equal(99999, updates.GetPreferredBuildVersion());

					// Another status is reported to the caller; the last answer and check time stay.
					var checkedAt = updates.LastUpdateCheck;
					updateStatus = "503 Service Unavailable";
					error = "none";
					updates.CheckForUpdates(false, e => error = e);
					Assert.True(Ui.Pump(() => error != "none", 10), "no answer from the update check");
					Assert.NotNull(error);
					Assert.Equal("m1", updates.UpdateInfo.Message);
					Assert.Equal(checkedAt, updates.LastUpdateCheck);
				}
				finally
				{
					shell.UpdateUrl = oldUrl;
					updates.UpdateInfo = oldInfo;
					updates.LastUpdateCheck = oldCheck;
				}
			});
		}
		finally
		{
			listener.Stop();
			serve.Wait(TimeSpan.FromSeconds(5));
		}
	}
}
