/*
 * Tests the crash feedback dialog in two ways. The first test saves an email address into the
 * dialog's details file, then checks that a second dialog loads it and that a posted Close ends
 * its modal loop. The second test zips a dump and points the static UploadUrl at a loopback TCP
 * server, which records each HTTP request in a list it shares with the test under a lock. A UI
 * timer then confirms message boxes and presses Send at most twice. Afterwards the test checks the
 * recorded box texts, the requests and the JSON the upload added to the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GuiKit;
using GuiKit.WinInterop;
using Xunit;

namespace Tests;

// A10: the crash feedback dialog, shown and cancelled without a person, and its send path.
public class SupportDialogTests
{
	const uint WM_COMMAND = 0x0111;

	[Fact]
	public void FeedbackDialogLoadsTheSavedEmailAndRunsModally() => Ui.Run(() =>
	{
		// Each run gets its own temp folder, which the finally block deletes with everything in
		// it.
		string dir = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		try
		{
			string report = Path.Combine(dir, "report.zip");
			// With no saved details the dialog keeps its default address.
			var first = new FeedbackDialog(report, true, "ctx", "plugin.dll");
			Assert.NotEqual("me@example.org", first.EmailAddress);
			// The path comes from the dialog itself, and the first dialog is disposed before the
			// second is built, so the second constructor reads this JSON.
			File.WriteAllText(first.GetReportFilePath(), "{\"emailAddress\":\"me@example.org\"}");
			first.Dispose();

			var dialog = new FeedbackDialog(report, true, "ctx", "plugin.dll");
			Assert.Equal("me@example.org", dialog.EmailAddress);
			// Posting delays Close until the modal loop below is running; a dialog closed this way
			// makes DoModal return false.
			PostedCallback.Invoke(() => dialog.Close());
			Assert.False(dialog.DoModal());
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	});

	[Fact]
	public void SendUploadsTheZippedReportToTheUploadUrlAndStaysOpenAfterARefusal()
	{
		string dir = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		string report = Path.Combine(dir, "report.zip");
		using (var zip = ZipFile.Open(report, ZipArchiveMode.Create))
			using (var w = new StreamWriter(zip.CreateEntry("crash.dmp").Open()))
				w.Write("dump");

		// A stand-in upload server on a loopback socket: refuses the first report, accepts the next.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		// Port 0 lets the system pick a free port, read back from LocalEndpoint when UploadUrl is
		// set.
		listener.Start();
		var requests = new List<(string Head, byte[] Body)>();
		var serve = Task.Run(() =>
		{
			// Accepts at most four connections; once the finally block calls listener.Stop, a
			// pending accept throws SocketException and the task returns.
			for (int i = 0; i < 4; i++)
			{
				TcpClient c;
				try { c = listener.AcceptTcpClient(); } catch (SocketException) { return; }
				using (c)
				{
					var stream = c.GetStream();
					stream.ReadTimeout = 5000;
					var data = new MemoryStream();
					var buf = new byte[65536];
					int headEnd = -1, length = 0;
					// Reads until the headers end and the body is complete: with headers ending at
					// byte 150 and Content-Length 2000, it stops after 2150 bytes. A closed
					// connection ends the loop early.
					while (headEnd < 0 || data.Length < headEnd + length)
					{
						int n = stream.Read(buf, 0, buf.Length);
						if (n <= 0) break;
						data.Write(buf, 0, n);
						// Latin1 maps every byte to one char, so the index found is also the byte
						// offset.
						int k = Encoding.Latin1.GetString(data.ToArray()).IndexOf("\r\n\r\n");
						if (headEnd < 0 && k >= 0)
						{
							headEnd = k + 4;
							string h = Encoding.Latin1.GetString(data.ToArray(), 0, k);
							var m = Regex.Match(h, @"Content-Length: *(\d+)", RegexOptions.IgnoreCase);
							length = m.Success ? int.Parse(m.Groups[1].Value) : 0;
							// A client that sends Expect: 100-continue waits for this interim
							// reply before it sends the body.
							if (h.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
								stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
						}
					}
					var all = data.ToArray();
					string answer;
					lock (requests)
					{
						// Math.Max(headEnd, 0) covers a connection that closed before the headers
						// ended: the head is then empty and the body holds all the data.
						requests.Add((Encoding.Latin1.GetString(all, 0, Math.Max(headEnd, 0)), all.Skip(Math.Max(headEnd, 0)).ToArray()));
						answer = requests.Count == 1 ? "busy" : "#-1339223661";
					}
					stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n{answer}"));
				}
			}
		});

		// UploadUrl is static, so it is restored in finally to leave other tests unaffected.
		string oldUrl = FeedbackDialog.UploadUrl;
		var shown = new List<string>();
		bool forced = false;
		try
		{
			FeedbackDialog.UploadUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/report";
			Ui.Run(() =>
			{
				var dialog = new FeedbackDialog(report, false, "ctx", null) { EmailAddress = "me@example.org" };
				int sends = 0, ticks = 0;
				// Presses Enter (the Send button) whenever the dialog is back after a message box,
				// and confirms each message box, keeping its text; gives up after 10 s.
				var timer = new GuiKit.Timer(0.2, t =>
				{
					var active = Win32.GetActiveWindow();
					if (active != IntPtr.Zero && Win32.GetClassName(active) == "#32770")
					{
						var text = new StringBuilder(256);
						Win32.GetWindowText(Win32.GetDlgItem(active, 0xFFFF), text, text.Capacity);
						// A box's text is stored only while fewer texts than sends are recorded,
						// so each send keeps one text even if its box is seen on several ticks.
						if (shown.Count < sends)
							shown.Add(text.ToString());
						Win32.PostMessage(active, WM_COMMAND, (IntPtr)1, IntPtr.Zero);
					}
					else if (++ticks > 50)
					{
						forced = true;
						dialog.Close();
					}
					else if (shown.Count == sends && sends < 2 && dialog.IsModal)
					{
						// A new send waits until the previous send's box is recorded, and only
						// happens while the dialog is still modal.
						sends++;
						Win32.PostMessage(dialog.Handle, WM_COMMAND, (IntPtr)1, IntPtr.Zero);
					}
				});
				timer.Start();
				dialog.DoModal();
				timer.Dispose();
			});
		}
		finally
		{
			FeedbackDialog.UploadUrl = oldUrl;
			listener.Stop();
			// Stopping the listener unblocks the accept loop; the wait is capped at five seconds
			// so a stuck server cannot hang the test.
			serve.Wait(TimeSpan.FromSeconds(5));
		}

		try
		{
			// The refusal is shown as an error and the dialog stays open; the retry succeeds and closes it.
			Assert.Equal(new[] { "#-1339223648", "#-1339223587" }, shown);
			Assert.False(forced);
			Assert.Equal(2, requests.Count);
			// Only the second request is checked, since it is the one the server answered with
			// acceptance.
			Assert.StartsWith("#-1339224202 /report HTTP/1.1", requests[1].Head);
			// The upload carries the crash archive, which now holds the report JSON beside the dump.
			Assert.True(requests[1].Body.AsSpan().IndexOf(File.ReadAllBytes(report)) >= 0);
			using var zip = ZipFile.OpenRead(report);
			Assert.NotNull(zip.GetEntry("crash.dmp"));
			using var json = new StreamReader(zip.GetEntry("#-1339224022").Open());
			string text = json.ReadToEnd();
			Assert.Contains("\"email\":", text);
			Assert.Contains("me@example.org", text);
			Assert.Contains("\"context\":", text);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
