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
			// With no saved details the dialog keeps its default address.
			var first = new FeedbackDialog(report, true, "ctx", "plugin.dll");
			Assert.NotEqual("me@example.org", first.EmailAddress);
			File.WriteAllText(first.GetReportFilePath(), "{\"emailAddress\":\"me@example.org\"}");
			first.Dispose();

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
