using System;
using System.IO;
using System.Linq;
using GuiKit;
using Xunit;

namespace Tests;

// A10: the crash feedback dialog, shown and cancelled without a person.
public class SupportDialogTests
{
	[Fact]
	public void FeedbackDialogLoadsTheSavedEmailAndRunsModally() => Ui.Run(() =>
	{
		string dir = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		try
		{
			string report = Path.Combine(dir, "report.zip");
			var probe = new FeedbackDialog(report, true, "ctx", "plugin.dll");
			File.WriteAllText(probe.GetReportFilePath(), "{\"emailAddress\":\"me@example.org\"}");
			probe.Dispose();

			var dialog = new FeedbackDialog(report, true, "ctx", "plugin.dll");
			Assert.Equal("me@example.org", dialog.EmailAddress);
			PostedCallback.Invoke(() => dialog.Close());
			Assert.False(dialog.DoModal());
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	});
}
