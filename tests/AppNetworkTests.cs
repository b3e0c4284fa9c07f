using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GuiKit;
using Xunit;

namespace Tests;

// The licence stand-in, the update check with its dialog and promo banner, the notices,
// and the parts of the network server that run here. Every request goes to 127.0.0.1 on a free
// port, a few at a time, each bounded in time. The server itself is not started: WebHostServer.Start
// throws in Router.Map, whose separator is a hidden string that the hidden mount paths neither start
// nor end with. Nor can HttpListener run in this Wine prefix (Wine 8.0 reporting Windows 7): a
// second completion of its I/O crashes the process; httpapi's HttpSendResponseEntityBody and
// websocket.dll's functions are unimplemented stubs.
public class AppNetworkTests
{
	static WorkspaceLayout Workspace() => (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);

	// Runs `act` on the modal T once it is the active window; gives up by closing the active dialog.
	static void OnModal<T>(Action<T> act, int tries = 100) where T : Dialog => PostedCallback.Invoke(() =>
	{
		if (Window.Active is T dlg && dlg.IsModal)
			act(dlg);
		else if (tries > 0)
			OnModal(act, tries - 1);
		else
			(Window.Active as Dialog)?.Close();
	});

	// The stand-in update server (plain HTTP/1.1 over a socket) on a free loopback port, set as the
	// UpdateUrl setting while `body` runs on the UI thread: answer(method, path) gives the status and
	// JSON of each reply; at most 8 connections. The update state is put back afterwards.
	static void WithUpdateServer(Func<string, string, (string Status, string Json)> answer, Action body)
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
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
					var request = new StringBuilder();
					var buf = new byte[4096];
					int end;
					while ((end = request.ToString().IndexOf("\r\n\r\n")) < 0)
					{
						int n = stream.Read(buf, 0, buf.Length);
						if (n <= 0) return;
						request.Append(Encoding.ASCII.GetString(buf, 0, n));
					}
					// Read the form body too, so that closing does not reset the connection.
					var length = System.Text.RegularExpressions.Regex.Match(request.ToString(), "Content-Length: *([0-9]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					while (length.Success && request.Length < end + 4 + int.Parse(length.Groups[1].Value))
						request.Append(Encoding.ASCII.GetString(buf, 0, stream.Read(buf, 0, buf.Length)));
					var words = request.ToString().Split(' ');
					var (status, json) = answer(words[0], words[1]);
					var reply = Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\nConnection: close\r\n\r\n{json}");
					stream.Write(reply, 0, reply.Length);
				}
			}
		});
		try
		{
			Ui.Run(() =>
			{
				var shell = AppStart.Shell();
				var updates = UpdateService.Instance;
				var (url, info, checkedAt, promo, acknowledged) = (shell.UpdateUrl, updates.UpdateInfo, updates.LastUpdateCheck, updates.PromoInfo, updates.IsPromoAcknowledged());
				try
				{
					shell.UpdateUrl = $"http://127.0.0.1:{port}/";
					body();
				}
				finally
				{
					shell.UpdateUrl = url;
					updates.UpdateInfo = info;
					updates.LastUpdateCheck = checkedAt;
					updates.PromoInfo = promo;
					updates.SetPromoAcknowledged(acknowledged);
				}
			});
		}
		finally
		{
			listener.Stop();
			serve.Wait(TimeSpan.FromSeconds(5));
		}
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
	public void UpdateCheckAsksTheServerAtTheUpdateUrlSettingAndShowsItsAnswer()
	{
		string updatePath = null, updateStatus = "200 OK";
		WithUpdateServer((method, path) =>
		{
			if (!path.EndsWith("/update"))
				return ("404 Not Found", "");
			updatePath = path;
			return (updateStatus, "{\"message\":\"m1\",\"downloadUrl\":\"http://127.0.0.1/d\",\"releases\":[{\"build\":\"99999\",\"experimental\":false},{\"build\":\"0\"}]}");
		}, () =>
		{
			var updates = UpdateService.Instance;
			string error = "none";
			updates.CheckForUpdates(false, e => error = e);
			Assert.True(Ui.Pump(() => error != "none", 10), "no answer from the update check");
			Assert.Null(error);
			Assert.Equal("/cantabile3/update", updatePath);
			Assert.Equal("m1", updates.UpdateInfo.Message);
			Assert.True(updates.IsUpdateAvailable());
			Assert.Equal(99999, updates.GetPreferredBuildVersion());

			// The shell's update status offers the update in its dialog, with the server's message.
			string[] shown = null;
			OnModal<UpdateDialog>(dlg =>
			{
				shown = ((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<GuiKit.Forms.Label>().Where(l => !l.Gone).Select(l => l.Text).ToArray();
				dlg.Close();
			});
			AppStart.Shell().ShowUpdateStatus();
			Assert.Contains("m1", shown);

			// Another status is reported to the caller; the last answer and check time stay.
			var checkedAt = updates.LastUpdateCheck;
			updateStatus = "503 Service Unavailable";
			error = "none";
			updates.CheckForUpdates(false, e => error = e);
			Assert.True(Ui.Pump(() => error != "none", 10), "no answer from the update check");
			Assert.NotNull(error);
			Assert.Equal("m1", updates.UpdateInfo.Message);
			Assert.Equal(checkedAt, updates.LastUpdateCheck);
		});
	}

	// The promo form is posted to the server's root: its hidden path starts with "#", a URL fragment.
	[Fact]
	public void PromoFromTheUpdateServerShowsInTheWorkspaceUntilItsCloseButton()
	{
		WithUpdateServer((method, path) => method == "POST"
			? ("200 OK", "{\"icon\":\"i\",\"iconColor\":\"#FF8800\",\"title\":\"Sale\",\"subTitle\":\"Today\",\"ctaText\":\"Buy\",\"ctaLink\":\"http://127.0.0.1/buy\"}")
			: ("404 Not Found", ""), () =>
		{
			var updates = UpdateService.Instance;
			updates.CheckForUpdates(false, null);
			Assert.True(Ui.Pump(() => updates.PromoInfo?.Title == "Sale", 10), "no promo from the update check");
			var banner = Workspace().AllSubViews(false).OfType<PromoBanner>().Single();
			Assert.False(banner.Gone);
			Assert.Contains(banner.AllSubViews(false).OfType<GuiKit.Composited.Label>(), l => l.Text == "Sale" && !l.Gone);
			banner.AllSubViews(false).OfType<GuiKit.Composited.Button>().Last().Click();
			Assert.True(updates.IsPromoAcknowledged());
			Assert.True(banner.Gone);
		});
	}

	// The blog feed is fetched from the server's root too: its hidden path is a URL fragment.
	[Fact]
	public void BlogFeedFromTheUpdateServerGivesTheNewestPostsLink()
	{
		WithUpdateServer((method, path) => method == "GET" && path == "/"
			? ("200 OK", "<rss><channel><item><title>Post</title><link>http://127.0.0.1/post</link><description>Text</description></item></channel></rss>")
			: ("404 Not Found", ""), () =>
		{
			var updates = UpdateService.Instance;
			updates.CheckForUpdates(false, null);
			Assert.True(Ui.Pump(() => updates.HasUnacknowledgedBlog(), 10), "no blog post from the update check");
			// The blog button opens this URL and acknowledges the post.
			string url = updates.GetMostRecentBlogUrl();
			updates.AcknowledgeBlogUrl();
			Assert.Equal("http://127.0.0.1/post", url);
		});
	}

	[Fact]
	public void NoticeHiddenByItsButtonCountsInTheHiddenMaskAndComesBackWithoutIt() => Ui.Run(() =>
	{
		AppStart.Shell();
		var notices = Workspace().AllSubViews(false).OfType<DismissibleNoticeView>().ToList();
		var notice = notices.First(n => n.GetVisibilityFlags() != 0);
		uint flag = notice.GetVisibilityFlags();
		DismissibleNoticeView.ApplyHiddenMask(0);
		try
		{
			notice.AllSubViews(false).OfType<GuiKit.Composited.Button>().First().Click();
			Assert.True(notice.Gone);
			Assert.Equal(flag, DismissibleNoticeView.GetHiddenMask());
			DismissibleNoticeView.ApplyHiddenMask(flag);
			Assert.All(notices, n => Assert.Equal((n.GetVisibilityFlags() & flag) != 0, n.Gone));
		}
		finally
		{
			DismissibleNoticeView.ApplyHiddenMask(0);
		}
	});

	// The remote API's routes (RequestRouter looks its endpoints up here): matched with their paths
	// as the program holds them, the rest of the path going to the handler.
	[Fact]
	public void RemoteEndpointsResolveToTheirHandlers() => Ui.Run(() =>
	{
		var server = AppStart.Host.GetNetworkServer();
		var match = server.FindRoute(StringTable2.Get(-1952126502) + "/query", out var type);
		Assert.Equal(typeof(BindingService), type);
		Assert.Equal("/query", match.Tag);
		server.FindRoute(StringTable2.Get(-1952126719), out type);
		Assert.True(type.IsSubclassOf(typeof(StateSetRemoteService)));
		Assert.Null(server.FindRoute(StringTable2.Get(-1952126502) + "0", out type));
	});

	// A zip archive as a served folder: names match whatever their case, folders come from the
	// entries' paths, a missing file opens as null.
	[Fact]
	public void ZipArchiveSourceFindsAndOpensItsEntries()
	{
		string zip = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N") + ".zip");
		using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
		using (var w = new StreamWriter(archive.CreateEntry("css/Site.css").Open()))
			w.Write("body{}");
		var source = new ZipArchiveFileSource(zip);
		Assert.True(source.FileExists(@"CSS\site.CSS"));
		Assert.True(source.DirectoryExists("css"));
		Assert.False(source.DirectoryExists("js"));
		Assert.Equal("body{}", new StreamReader(source.OpenFileStream(@"css\Site.css")).ReadToEnd());
		Assert.Null(source.OpenFileStream("index.html"));
	}
}
