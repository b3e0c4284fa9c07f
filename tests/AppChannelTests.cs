using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GuiKit;
using Xunit;
using static Tests.AppRoutingTests;

namespace Tests;

// Assigning the environment's audio port channels to the driver's channels (auto-assign,
// the channel menu, the channel route dialog) and the groups of the audio ports options page, on
// the stand-in's driver (inputs "In 1", "In 2"; outputs "Out 1", "Out 2").
public class AppChannelTests
{
	// Selects the row of a port's channel in the page's list.
	static object SelectChannel(object list, string port, string channel)
	{
		var row = Rows(list).Single(x => x.GetType().Name == "ChannelRow" && ((ConfigurationBase)Field(x, "<Channel>k__BackingField")).Name == channel && ((IChannelCollection)Field(Field(x, "<Group>k__BackingField"), "<Data>k__BackingField")).Name == port);
		Select(list, Rows(list).IndexOf(row));
		return row;
	}

	// Runs act on the audio ports page with the stand-in's driver chosen, the engine's ports holding
	// a two-channel input port "Mics" and output port "Monitors" and no assignment for that driver;
	// the page is applied, the engine restored afterwards. act gets the page's routing panel.
	static void OnPortsPage(Action<object> act, Action<MetronomeSettings, string> check) => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		var spec = engine.AudioDriverSpec;
		try
		{
			engine.AudioDriverSpec = engine.ListDriverSpecs().First(x => x.GetId() == "standin");
			string key = engine.GetAudioDriverName();
			var mics = new MidiRouterNode { Name = "Mics", Enabled = true };
			var monitors = new MidiRoutingPlugin { Name = "Monitors", Enabled = true };
			foreach (MixerChannelBase port in new MixerChannelBase[] { mics, monitors })
				port.GetChannels().AddRange(new[] { new AssignmentMap { Name = "L" }, new AssignmentMap { Name = "R" } });
			engine.AudioInputPorts.Add(mics);
			engine.AudioOutputPorts.Add(monitors);
			foreach (var c in engine.AudioInputPorts.Concat<MixerChannelBase>(engine.AudioOutputPorts).SelectMany(p => p.GetChannels()))
				c.GetAssignments(key).Clear();
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiOptionsPage>().Single();
				act(Field(page, "_presetHost"));
				page.ApplyChanges();
			}
			check(engine, key);
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
			engine.AudioDriverSpec = spec;
		}
	});

	static string[] Assigned(IEnumerable<MixerChannelBase> ports, string port, string key) =>
		ports.Single(p => p.Name == port).GetChannels().Select(c => string.Join(",", c.GetAssignments(key).Select(a => a.AssignedChannel + "@" + a.MixLevel))).ToArray();

	[Fact]
	public void PortsPageAssignsTheDriversChannelsToUnassignedPortsInOrder()
	{
		string shown = null;
		OnPortsPage(panel => shown = (string)Call(panel, "FormatAction", SelectChannel(Field(panel, "_list"), "Monitors", "R")), (engine, key) =>
		{
			// The driver's channels are keyed by position; the list shows their names.
			Assert.Equal("Out 2", shown);
			Assert.Equal(new[] { "URL0@1", "URL1@1" }, Assigned(engine.AudioInputPorts, "Mics", key));
			Assert.Equal(new[] { "URL0@1", "URL1@1" }, Assigned(engine.AudioOutputPorts, "Monitors", key));
		});
	}

	[Fact]
	public void ChannelMenuOfAnInputChannelChoosesOrClearsItsDriverChannel()
	{
		OnPortsPage(panel =>
		{
			var list = Field(panel, "_list");
			SelectChannel(list, "Mics", "R");
			var menu = (Menu)Call(panel, "ProvideContextMenu");
			menu.OnMenuOpening();
			Assert.Equal("In 2", menu.Items.OfType<MenuItem>().Single(m => m.Checked).Title);
			menu.Items.OfType<MenuItem>().First(m => m.Title == "In 1").PerformClick();
			// The last entry clears the channel's assignment.
			SelectChannel(list, "Mics", "L");
			menu.Items.OfType<MenuItem>().Last().PerformClick();
		}, (engine, key) => Assert.Equal(new[] { "", "URL0@1" }, Assigned(engine.AudioInputPorts, "Mics", key)));
	}

	[Fact]
	public void ChannelRouteDialogRenamesAChannelAndAddsARouteAtAMixLevel()
	{
		Exception error = null;
		OnPortsPage(panel =>
		{
			SelectChannel(Field(panel, "_list"), "Monitors", "L");
			var shown = WhenModal<ChannelRouteDialog>(dlg =>
			{
				((GuiKit.Forms.TextField)Field(dlg, "_nameField")).Text = " Left ";
				// Add takes the driver's first channel; the level field is in percent.
				Call(dlg, "AddRoute");
				var level = (GuiKit.Forms.TextField)Field(dlg, "_levelField");
				level.Text = "50";
				level.OnChanged();
			});
			// The page's Edit button.
			((GuiKit.Forms.Button)Field(panel, "_buttonAdd")).Click();
			error = shown.Value;
		}, (engine, key) =>
		{
			Assert.Null(error);
			Assert.Equal(new[] { "Left", "R" }, engine.AudioOutputPorts.Single(p => p.Name == "Monitors").GetChannels().Select(c => c.Name));
			Assert.Equal(new[] { "URL0@1,URL0@0.5", "URL1@1" }, Assigned(engine.AudioOutputPorts, "Monitors", key));
		});
	}

	[Fact]
	public void PortsPageAddsAnInputPortWithTwoChannelsAmongTheInputs()
	{
		Exception error = null;
		OnPortsPage(panel =>
		{
			var add = ((GuiKit.Forms.View)Field(panel, "_list")).Parent.AllSubViews().OfType<GuiKit.Forms.Button>().First(b => b.PopupMenu != null);
			var shown = WhenModal<ItemPropertiesDialog>(d => ((GuiKit.Forms.TextField)Field(d, "_name")).Text = "Aux");
			// The Add menu's first port entry: an input port with two channels.
			add.PopupMenu.Items.OfType<MenuItem>().ElementAt(1).PerformClick();
			error = shown.Value;
		}, (engine, key) =>
		{
			Assert.Null(error);
			Assert.Equal(2, engine.AudioInputPorts.Single(p => p.Name == "Aux").GetChannels().Count);
			Assert.DoesNotContain(engine.AudioOutputPorts, p => p.Name == "Aux");
		});
	}
}
