/// <summary>
/// Converts a zipped bundle into a rack or song document and saves it. The constructor reads the
/// archive completely: it parses the settings entry into a SettingsNode tree and buffers plugin and
/// bank blobs by entry name. Import then runs the loaders in a fixed order: channels and gains,
/// hosted racks with their serial plugin chains, rack connections, triggers, media tracks, merged
/// MIDI routes, metronome, global bindings and states. They share the channels list, which shapes
/// every port layout, and rackHosts, whose order links settings indices to hosts. They also share
/// stateTransports, passed from tracks to states, and the per-state data that each object's state
/// manager imports and that LoadStates and MergeMidiRoutes read back.
/// </summary>
internal sealed class RackBundleImporter
{
	/// <summary>
	/// Path of the bundle as given to the constructor. LoadAudioTracks resolves track file names
	/// against its directory, independent of the output path passed to Import.
	/// </summary>
	private string bundlePath;
	
	/// <summary>
	/// The object being built, either a Rack or a SongProject chosen by Import. Every Load step
	/// adds objects, routes, bindings or states to it, so Import must set it before any of them
	/// run.
	/// </summary>
	private RackDocument document;
	
	/// <summary>
	/// Set only when Import builds a SongProject, and then the same object as document. It stays
	/// null for rack output, which makes LoadMetronome, the master-transport step of
	/// LoadAudioTracks and the metronome part of LoadStates do nothing.
	/// </summary>
	private SongProject song;
	
	/// <summary>
	/// Root of the settings tree parsed from the bundle's settings entry in the constructor; every
	/// Load step reads its input from here.
	/// </summary>
	private SettingsNode settings;
	
	/// <summary>
	/// One host per rack node, appended by LoadRacks in enumeration order. ConnectRacks walks the
	/// same nodes and pairs them with this list by position, and stored targets and sends are
	/// indices into it, so the order must match the settings order.
	/// </summary>
	private System.Collections.Generic.List<RackHost2> rackHosts = new System.Collections.Generic.List<RackHost2>();
	
	/// <summary>
	/// Enabled channels in settings order, filled by LoadChannels before any other step. Each
	/// entry's displayIndex is its position here, and every audio port built later gets one channel
	/// per entry in this same order.
	/// </summary>
	private System.Collections.Generic.List<PanSettings> channels = new System.Collections.Generic.List<PanSettings>();
	
	/// <summary>
	/// Maps a state id to the media player marked as master transport in that state.
	/// LoadAudioTracks fills it and LoadStates reads it; when several players claim the same id,
	/// the last one wins because the indexer overwrites.
	/// </summary>
	private System.Collections.Generic.Dictionary<long, IViewModel> stateTransports = new System.Collections.Generic.Dictionary<long, IViewModel>();
	
	/// <summary>
	/// Raw plugin blobs from archive entries under the first prefix, keyed by full entry name.
	/// LoadPlugins indexes it with a name stored in each plugin node.
	/// </summary>
	private System.Collections.Generic.Dictionary<string, byte[]> pluginData = new System.Collections.Generic.Dictionary<string, byte[]>();
	
	/// <summary>
	/// Raw bank blobs from entries under the second prefix, keyed by the entry name with its first
	/// six characters removed. LoadPlugins looks them up by a per-state key plus a fixed suffix and
	/// skips states with no match.
	/// </summary>
	private System.Collections.Generic.Dictionary<string, byte[]> bankData = new System.Collections.Generic.Dictionary<string, byte[]>();
	
	/// <summary>
	/// Reads the whole archive up front and disposes it before returning, so Import needs no open
	/// file. The settings entry is parsed first, then every plugin and bank entry is copied into
	/// memory. A bundle without the settings entry throws InvalidDataException before anything else
	/// is read.
	/// </summary>
	public RackBundleImporter(string path)
	{
		this.bundlePath = path;
		System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(path);
		try
		{
			System.IO.Stream settingsStream;
			System.IO.Stream entryStream;
			System.IO.Compression.ZipArchiveEntry settingsEntry = archive.GetEntry(StringTable2.cca(-1951939339));
			if ((object)settingsEntry == null)
			{
				throw new System.IO.InvalidDataException(StringTable2.cca(-1951939432));
			}
			settingsStream = settingsEntry.Open();
			try
			{
				System.IO.StreamReader reader;
				reader = new System.IO.StreamReader(settingsStream);
				try
				{
					// The whole settings text is read into one string and handed to
					// SettingsParser; the tree from Root() is what all later steps read.
					SettingsParser parser = new SettingsParser(reader.ReadToEnd());
					this.settings = parser.Root();
				}
				finally
				{
					((System.IDisposable)reader).Dispose();
				}
			}
			finally
			{
				if ((object)settingsStream != null)
				{
					((System.IDisposable)settingsStream).Dispose();
				}
			}
			{
				System.Collections.Generic.IEnumerator<System.IO.Compression.ZipArchiveEntry> enumerator = default(System.Collections.Generic.IEnumerator<System.IO.Compression.ZipArchiveEntry>);
				try
				{
					enumerator = archive.Entries.GetEnumerator();
					while (enumerator.MoveNext())
					{
						System.IO.Compression.ZipArchiveEntry entry = enumerator.Current;
						// Only entries whose full name starts with one of the two prefixes are
						// buffered; every other entry is ignored here.
						if (entry.FullName.StartsWith(StringTable2.cca(-1951939419)) || entry.FullName.StartsWith(StringTable2.cca(-1951939240)))
						{
							entryStream = entry.Open();
							try
							{
								byte[] data;
								// The bytes are kept in the dictionaries and used after the
								// archive below has been closed.
								data = HttpHelper.ReadAllBytes(entryStream);
								// The first prefix is tested again, so an entry that matches both
								// prefixes goes to pluginData.
								if (entry.FullName.StartsWith(StringTable2.cca(-1951939419)))
								{
									this.pluginData[entry.FullName] = data;
								}
								else
								{
									// The key is the entry name minus its first six characters, so
									// an entry "abcdefXYZ" is stored under "XYZ". Assigning
									// through the indexer lets a later entry with the same key
									// replace an earlier one.
									this.bankData[entry.FullName.Substring(6)] = data;
								}
							}
							finally
							{
								if ((object)entryStream != null)
								{
									((System.IDisposable)entryStream).Dispose();
								}
							}
						}
					}
				}
				finally
				{
					((System.IDisposable)enumerator).Dispose();
				}
			}
		}
		finally
		{
			// The archive is disposed here even when parsing or reading throws.
			if ((object)archive != null)
			{
				((System.IDisposable)archive).Dispose();
			}
		}
	}
	
	/// <summary>
	/// Maps a composite key, built in LookupBindingPoint from a binding category and a source point
	/// name, to a target binding point name; several keys share a target. A target may contain a
	/// marker that LoadBindings strips and turns into switch mode. Keys must stay distinct, because
	/// the collection initializer calls Add and a repeated key makes the static initializer throw
	/// on first use of the class.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, string> bindingPointMap = new System.Collections.Generic.Dictionary<string, string>()
	{
		{
			StringTable2.cca(-1951939249), StringTable2.cca(-1952163311)
		},
		{
			StringTable2.cca(-1951939209), StringTable2.cca(-1952163639)
		},
		{
			StringTable2.cca(-1951939306), StringTable2.cca(-1952163789)
		},
		{
			StringTable2.cca(-1951939273), StringTable2.cca(-1952163806)
		},
		{
			StringTable2.cca(-1951939120), StringTable2.cca(-1952163729)
		},
		{
			StringTable2.cca(-1951939085), StringTable2.cca(-1952163311)
		},
		{
			StringTable2.cca(-1951939173), StringTable2.cca(-1952163824)
		},
		{
			StringTable2.cca(-1951939200), StringTable2.cca(-1952159856)
		},
		{
			StringTable2.cca(-1951939167), StringTable2.cca(-1952159827)
		},
		{
			StringTable2.cca(-1951937981), StringTable2.cca(-1952055506)
		},
		{
			StringTable2.cca(-1951937949), StringTable2.cca(-1952055340)
		},
		{
			StringTable2.cca(-1951938046), StringTable2.cca(-1952055300)
		},
		{
			StringTable2.cca(-1951938014), StringTable2.cca(-1952055318)
		},
		{
			StringTable2.cca(-1951937799), StringTable2.cca(-1952055419)
		},
		{
			StringTable2.cca(-1951937899), StringTable2.cca(-1952163311)
		},
		{
			StringTable2.cca(-1951937918), StringTable2.cca(-1952163777)
		},
		{
			StringTable2.cca(-1951937878), StringTable2.cca(-1952156497)
		},
		{
			StringTable2.cca(-1951937725), StringTable2.cca(-1951937776)
		},
		{
			StringTable2.cca(-1951937735), StringTable2.cca(-1952061817)
		},
		{
			StringTable2.cca(-1951937572), StringTable2.cca(-1952061715)
		},
		{
			StringTable2.cca(-1951937598), StringTable2.cca(-1952055506)
		},
		{
			StringTable2.cca(-1951937639), StringTable2.cca(-1952055340)
		},
		{
			StringTable2.cca(-1951937609), StringTable2.cca(-1952055300)
		},
		{
			StringTable2.cca(-1951938478), StringTable2.cca(-1952055318)
		},
		{
			StringTable2.cca(-1951938460), StringTable2.cca(-1952055419)
		},
		{
			StringTable2.cca(-1951938497), StringTable2.cca(-1952059604)
		},
		{
			StringTable2.cca(-1951938347), StringTable2.cca(-1952063355)
		},
		{
			StringTable2.cca(-1951938322), StringTable2.cca(-1952063140)
		},
		{
			StringTable2.cca(-1951938418), StringTable2.cca(-1952087404)
		},
		{
			StringTable2.cca(-1951938395), StringTable2.cca(-1952087203)
		},
		{
			StringTable2.cca(-1951938180), StringTable2.cca(-1952057189)
		},
		{
			StringTable2.cca(-1951938276), StringTable2.cca(-1952057962)
		},
		{
			StringTable2.cca(-1951938248), StringTable2.cca(-1952056678)
		},
		{
			StringTable2.cca(-1951938091), StringTable2.cca(-1952056466)
		},
		{
			StringTable2.cca(-1951938058), StringTable2.cca(-1952056324)
		},
		{
			StringTable2.cca(-1951938158), StringTable2.cca(-1952060447)
		},
		{
			StringTable2.cca(-1951938136), StringTable2.cca(-1952060824)
		},
		{
			StringTable2.cca(-1951936900), StringTable2.cca(-1952060887)
		},
		{
			StringTable2.cca(-1951937008), StringTable2.cca(-1952060698)
		},
		{
			StringTable2.cca(-1951936986), StringTable2.cca(-1952062208)
		},
		{
			StringTable2.cca(-1951936778), StringTable2.cca(-1952061994)
		},
		{
			StringTable2.cca(-1951936890), StringTable2.cca(-1952062397)
		},
		{
			StringTable2.cca(-1951936679), StringTable2.cca(-1952062438)
		},
		{
			StringTable2.cca(-1951936656), StringTable2.cca(-1952060482)
		},
		{
			StringTable2.cca(-1951936764), StringTable2.cca(-1952060482)
		},
		{
			StringTable2.cca(-1951936546), StringTable2.cca(-1952060494)
		},
		{
			StringTable2.cca(-1951936521), StringTable2.cca(-1952062107)
		}
	};
	
	/// <summary>
	/// Linear search of the enabled channels for the one whose sequenceNumber equals the given
	/// value. It returns null when none matches, and every caller then skips that mix entry, so a
	/// mix naming a disabled channel is dropped.
	/// </summary>
	private PanSettings FindChannel(int sequenceNumber)
	{
		return System.Linq.Enumerable.FirstOrDefault<PanSettings>(this.channels, delegate(PanSettings c)
		{
			return c.sequenceNumber == sequenceNumber;
		} );
	}
	
	/// <summary>
	/// Builds the channel list from the children of a nested settings node. Only children with the
	/// enabled flag become channels, each passed 1 &lt;&lt; its position among all children;
	/// displayIndex is then renumbered over the kept ones. Example: children 0 off, 1 on and 2 on
	/// give values 2 and 4 with displayIndex 0 and 1. C# masks an int shift count to five bits, so
	/// position 32 would again give 1.
	/// </summary>
	private void LoadChannels()
	{
		SettingsNode channelsNode = this.settings.GetOrAddChild(StringTable2.cca(-1952098179), true).GetOrAddChild(StringTable2.cca(-1951936636), true);
		for (int index = 0; index < channelsNode.children.Count; index++)
		{
			SettingsNode channelNode = channelsNode.children[index];
			if (channelNode.GetValue<bool>(StringTable2.cca(-1952088050), false))
			{
				this.channels.Add(new PanSettings(1 << index, channelNode));
			}
		}
		// A second pass, so displayIndex counts only enabled channels, while the shift above uses
		// the raw child position; mix data matched by one must not be read as the other.
		for (int i = 0; i < this.channels.Count; i++)
		{
			this.channels[i].displayIndex = i;
		}
	}
	
	/// <summary>
	/// Reads two values from the same settings child and divides each by 100 before applying them
	/// to the document's first entry point and first output. A stored 80 becomes 0.8, and a missing
	/// value gives 0.
	/// </summary>
	private void LoadGains()
	{
		this.document.GetFirstEntryPoint().SetInputGain(this.settings.GetOrAddChild(StringTable2.cca(-1952098179), true).GetValue<float>(StringTable2.cca(-1951936599), 0f) / 100f);
		this.document.GetFirstOutput().SetOutputGain(this.settings.GetOrAddChild(StringTable2.cca(-1952098179), true).GetValue<float>(StringTable2.cca(-1951937447), 0f) / 100f);
	}
	
	/// <summary>
	/// Yields a fresh stub per enabled channel, named after the channel, each time it is
	/// enumerated. LoadRacks materialises it twice, so the rack's input and output ports get
	/// separate lists.
	/// </summary>
	private System.Collections.Generic.IEnumerable<PortSourceStub> CreateChannelSources()
	{
		foreach (PanSettings channel in this.channels)
		{
			yield return new PortSourceStub()
			{
				Name = channel.panName
			};
		}
	}
	
	/// <summary>
	/// Adds the plugin's input port with one channel block per enabled channel, then attaches mix
	/// assignments from the plugin's numbered mix nodes. Each enabled mix supplies a channel value
	/// looked up with FindChannel, an index into the port's block list and a level. It then adds an
	/// unpanned, unfaded assignment named by formatting the channel's displayIndex.
	/// </summary>
	private void AddInputAudioPort(PluginHost plugin, SettingsNode pluginNode)
	{
		AudioPort port = new AudioPort(true);
		port.Name = StringTable2.cca(-1951937464);
		port.Enabled = true;
		plugin.GetAudioPorts().Add(port);
		System.Collections.Generic.IEnumerator<PanSettings> enumerator = default(System.Collections.Generic.IEnumerator<PanSettings>);
		try
		{
			enumerator = this.channels.GetEnumerator();
			while (enumerator.MoveNext())
			{
				PanSettings channel = enumerator.Current;
				// Blocks are created in channels order, so block i belongs to the channel whose
				// displayIndex is i.
				port.GetChannels().Add(new AssignmentBlock()
				{
					Name = channel.panName
				});
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator2 = pluginNode.GetOrAddChild(StringTable2.cca(-1951937415), true).EnumerateNumberedChildren(StringTable2.cca(-1951937435), 0).GetEnumerator();
			while (enumerator2.MoveNext())
			{
				SettingsNode mixNode = enumerator2.Current;
				if (mixNode.GetValue<bool>(StringTable2.cca(-1952088050), false))
				{
					int channelNumber;
					// These two keys are the same pair AddOutputAudioPort reads, with roles
					// swapped: here the first key selects the channel and the second indexes the
					// port's blocks, while there the second selects the channel.
					channelNumber = mixNode.GetValue<int>(StringTable2.cca(-1951937522), 0);
					int portIndex;
					portIndex = mixNode.GetValue<int>(StringTable2.cca(-1951937473), 0);
					float level;
					level = mixNode.GetValue<float>(StringTable2.cca(-1951937492), 0f);
					PanSettings channel;
					channel = this.FindChannel(channelNumber);
					if (channel != null)
					{
						ChannelMixSettings mix;
						mix = new ChannelMixSettings();
						mix.PanPlacement = Cantabile.PanPlacement.None;
						mix.FadePlacement = Cantabile.FadePlacement.None;
						mix.MixLevel = level;
						// The name comes from displayIndex, not from the stored channel value:
						// with enabled channels at values 2 and 4, a mix naming 4 formats index 1.
						mix.AssignedChannel = string.Format(StringTable2.cca(-1952057654), channel.displayIndex);
						port.GetChannels()[portIndex].GetAssignments().Add(mix);
					}
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator2).Dispose();
		}
	}
	
	/// <summary>
	/// Adds the plugin's output port with one block per enabled channel. Each enabled mix node puts
	/// two assignments on the block at the channel's displayIndex: first one with the channel's pan
	/// placement and FrontBalance fading, then a plain one. Both carry the same level and name the
	/// mix's port channel through different format strings.
	/// </summary>
	private void AddOutputAudioPort(PluginHost plugin, SettingsNode pluginNode)
	{
		AudioPort port = new AudioPort(false);
		port.Name = StringTable2.cca(-1951937498);
		port.Enabled = true;
		plugin.GetAudioPorts().Add(port);
		System.Collections.Generic.IEnumerator<PanSettings> enumerator = default(System.Collections.Generic.IEnumerator<PanSettings>);
		try
		{
			enumerator = this.channels.GetEnumerator();
			while (enumerator.MoveNext())
			{
				PanSettings channel = enumerator.Current;
				port.GetChannels().Add(new AssignmentBlock()
				{
					Name = channel.panName
				});
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator2 = pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).EnumerateNumberedChildren(StringTable2.cca(-1951937435), 0).GetEnumerator();
			while (enumerator2.MoveNext())
			{
				SettingsNode mixNode = enumerator2.Current;
				if (mixNode.GetValue<bool>(StringTable2.cca(-1952088050), false))
				{
					int portChannel;
					portChannel = mixNode.GetValue<int>(StringTable2.cca(-1951937522), 0);
					int channelNumber;
					channelNumber = mixNode.GetValue<int>(StringTable2.cca(-1951937473), 0);
					float level;
					level = mixNode.GetValue<float>(StringTable2.cca(-1951937492), 0f);
					PanSettings channel;
					channel = this.FindChannel(channelNumber);
					if (channel != null)
					{
						ChannelMixSettings plainMix;
						ChannelMixSettings balanceMix;
						plainMix = new ChannelMixSettings();
						plainMix.PanPlacement = Cantabile.PanPlacement.None;
						plainMix.FadePlacement = Cantabile.FadePlacement.None;
						plainMix.MixLevel = level;
						plainMix.AssignedChannel = string.Format(StringTable2.cca(-1952092591), portChannel);
						balanceMix = new ChannelMixSettings();
						balanceMix.PanPlacement = channel.panPlacement;
						balanceMix.FadePlacement = Cantabile.FadePlacement.FrontBalance;
						balanceMix.MixLevel = level;
						balanceMix.AssignedChannel = string.Format(StringTable2.cca(-1952093817), portChannel);
						// The balance assignment is added before the plain one, so it comes first
						// in the block's list.
						port.GetChannels()[channel.displayIndex].GetAssignments().Add(balanceMix);
						port.GetChannels()[channel.displayIndex].GetAssignments().Add(plainMix);
					}
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator2).Dispose();
		}
	}
	
	/// <summary>
	/// Always adds one MIDI input port. A MIDI output port is added only when the plugin was found
	/// among the visible plugins and that entry reports SendsMidi. The port names used here are the
	/// same names LoadPlugins and later steps use as route endpoints.
	/// </summary>
	private void AddMidiPorts(PluginHost plugin, AudioDeviceInfo info)
	{
		System.Collections.Generic.List<ProjectItem> ports = plugin.GetMidiPorts();
		MidiFilterPlugin inputPort = new MidiFilterPlugin();
		inputPort.SetName(StringTable2.cca(-1952139257));
		inputPort.PluginPortName = StringTable2.cca(-1952139257);
		ports.Add(inputPort);
		if (info != null && info.SendsMidi)
		{
			System.Collections.Generic.List<ProjectItem> outputPorts = plugin.GetMidiPorts();
			PluginController outputPort = new PluginController();
			outputPort.SetName(StringTable2.cca(-1952139211));
			outputPort.PluginPortName = StringTable2.cca(-1952139211);
			outputPorts.Add(outputPort);
		}
	}
	
	/// <summary>
	/// Builds a rack's plugins from numbered top-level settings nodes whose prefix is the rack
	/// node's name plus a suffix, and wires them in series: rack entry, first plugin, second plugin
	/// and so on, with the last one routed to the rack's output. previous, previousInfo and
	/// previousUsesMidi carry the preceding element through the loop, so each plugin's incoming
	/// routes are added to the previous object's route list.
	/// </summary>
	private void LoadPlugins(Rack rack, SettingsNode rackNode)
	{
		// Starts at the rack's entry point; with no plugin nodes it stays there, and the final
		// block routes the entry straight to the output.
		RoutableObject previous = rack.GetFirstEntryPoint();
		bool previousUsesMidi = false;
		AudioDeviceInfo previousInfo = null;
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.EnumerateNumberedChildren(rackNode.name + StringTable2.cca(-1951937283), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode pluginNode = enumerator.Current;
				PluginHost plugin = new PluginHost();
				string pluginName;
				byte[] data;
				// Indexing the dictionary throws KeyNotFoundException when the node names a blob
				// the archive did not contain, and ArgumentNullException when the name is missing.
				data = this.pluginData[pluginNode.GetValue<string>(StringTable2.cca(-1951937294), null)];
				plugin.PluginPath = pluginNode.GetValue<string>(StringTable2.cca(-1951937308), null);
				// The blob kept on the host is compressed, while the id on the next line is
				// derived from the uncompressed bytes.
				plugin.PluginData = DeflateHelper.Compress(data);
				plugin.PluginId = string.Format(StringTable2.cca(-1952165711), NativeSession.ReadHeaderVersion(data));
				// Finds descriptive info by matching the derived id against the visible plugins.
				// The result is null when nothing matches, and later steps treat null as unknown,
				// for example by still wiring MIDI into the plugin.
				AudioDeviceInfo info = System.Linq.Enumerable.FirstOrDefault<AudioDeviceInfo>(HostController.GetInstance().GetCommandRouter().GetVisiblePlugins(), delegate(AudioDeviceInfo c)
				{
					return c.Id == plugin.PluginId;
				}				);
				pluginName = pluginNode.GetValue<string>(StringTable2.cca(-1951937385), string.Empty);
				// Without a stored name, the part of the path before the first '>' gives the name:
				// "C:\fx\Echo.dll>Main" becomes "Echo".
				if (string.IsNullOrWhiteSpace(pluginName))
				{
					pluginName = System.IO.Path.GetFileNameWithoutExtension(plugin.PluginPath.Split(new char[]
					{
						'>'
					})[0]);
				}
				// The name goes through rack.MakeUniqueName. Routes and bindings below refer to
				// the result read back by ReadName, so they are built only after SetName.
				plugin.SetName(rack.MakeUniqueName(Cantabile.Racks.RoutableObjectKind.Plugin, pluginName, 1, true));
				// Ports are cleared before the imported layout is added, so the plugin ends with
				// the ports built here.
				plugin.GetAudioPorts().Clear();
				this.AddInputAudioPort(plugin, pluginNode);
				this.AddOutputAudioPort(plugin, pluginNode);
				plugin.GetMidiPorts().Clear();
				this.AddMidiPorts(plugin, info);
				SettingsNode filterNode;
				// Filter items go onto the first MIDI port accepted by
				// __ne097eceea17289181e32b985, cast to MidiFilterPlugin. The ports were just
				// rebuilt, so it is one of those AddMidiPorts added.
				filterNode = pluginNode.GetOrAddChild(StringTable2.cca(-1951937407), true);
				if (filterNode != null)
				{
					MidiFilterPlugin filterPort;
					filterPort = (MidiFilterPlugin)System.Linq.Enumerable.FirstOrDefault<ProjectItem>(plugin.GetMidiPorts(), delegate(ProjectItem c)
					{
						return c.__ne097eceea17289181e32b985();
					}					);
					this.LoadMidiFilterItems(filterPort.GetMidiFilter(), filterNode);
				}
				plugin.SetExpanded(false);
				plugin.SetGain(1f);
				// When the info is known and reports no input channels, the value under the first
				// key becomes the wet/dry balance and gain stays 1. Otherwise wet/dry comes from a
				// second key, and gain is the sum of the first key and a third. Example: 0.2 and
				// 0.5 under the first and third keys give gain 0.7 for a plugin with inputs.
				if (info != null && info.InputChannelCount == 0)
				{
					plugin.SetWetDryBalance(pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).GetValue<float>(StringTable2.cca(-1951937357), 0f));
				}
				else
				{
					plugin.SetWetDryBalance(pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).GetValue<float>(StringTable2.cca(-1951937370), 0f));
					plugin.SetGain(pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).GetValue<float>(StringTable2.cca(-1951937357), 0f) + pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).GetValue<float>(StringTable2.cca(-1951937198), 0f));
				}
				// Maps a stored 0..1 pan to -1..1: 0.5 gives 0, 0.75 gives 0.5, and a missing
				// value gives -1. Per-state pan below uses the same mapping.
				plugin.SetPanPosition(pluginNode.GetOrAddChild(StringTable2.cca(-1951937322), true).GetValue<float>(StringTable2.cca(-1952131549), 0f) * 2f - 1f);
				plugin.SetFadePosition(0f);
				plugin.SetAudioBypass(pluginNode.GetValue<bool>(StringTable2.cca(-1951937215), false));
				plugin.SelectedProgram = pluginNode.GetValue<int>(StringTable2.cca(-1951937167), 0);
				plugin.SetSwitchPresetOnProgramChange(pluginNode.GetValue<bool>(StringTable2.cca(-1951937249), false));
				// The first flag wins, so a plugin marked with both is unloaded, not suspended;
				// with neither flag, the run mode is left as it was.
				if (pluginNode.GetValue<bool>(StringTable2.cca(-1951937277), false))
				{
					plugin.SetRunModeInternal(Cantabile.RunMode.Unloaded);
				}
				else
				{
					if (pluginNode.GetValue<bool>(StringTable2.cca(-1952159023), false))
					{
						plugin.SetRunModeInternal(Cantabile.RunMode.Suspended);
					}
				}
				// Inserts a program-change suppress filter at index 0, ahead of any items loaded
				// from the filter node above, so it is first in the item list.
				if (pluginNode.GetValue<bool>(StringTable2.cca(-1951937232), false))
				{
					ProjectItem midiInput;
					midiInput = System.Linq.Enumerable.FirstOrDefault<ProjectItem>(plugin.GetMidiPorts(), delegate(ProjectItem c)
					{
						return c.__ne097eceea17289181e32b985();
					}					);
					if (midiInput == null)
					{
						continue;
					}
					ChannelGroup filter;
					filter = ((FilterDocument)midiInput).GetMidiFilter();
					ObservableList2<MidiFilterItem> items;
					items = filter.GetItems();
					int insertIndex;
					insertIndex = 0;
					MidiSuppressFilter suppress;
					suppress = new MidiSuppressFilter();
					suppress.EventMask = MidiSuppressFilter.EventKinds.ProgramChange;
					items.Insert(insertIndex, suppress);
				}
				// Plugin bindings go into the rack's own assignments, with a target name formatted
				// from the plugin's final name.
				this.LoadBindings(rack, pluginNode.GetOrAddChild(StringTable2.cca(-1951937065), true), StringTable2.cca(-1951937027), string.Format(StringTable2.cca(-1952159933), plugin.ReadName()));
				rack.GetObjects().AddItem(plugin);
				{
					AudioRouteObject audioRoute;
					audioRoute = new AudioRouteObject();
					audioRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.Plugin);
					audioRoute.SetTargetPort(StringTable2.cca(-1951937464));
					audioRoute.SetTargetName(plugin.ReadName());
					// The source port name depends on whether previous is an InputPorts object or
					// a plugin, since the two expose differently named outputs.
					if (previous is InputPorts)
					{
						audioRoute.SetSourcePort(StringTable2.cca(-1951937040));
					}
					else
					{
						audioRoute.SetSourcePort(StringTable2.cca(-1951937498));
					}
					previous.GetRoutes().AddItem(audioRoute);
				}
				bool usesMidi;
				usesMidi = pluginNode.GetValue<bool>(StringTable2.cca(-1951937121), false);
				// A MIDI link is made when the plugin wants MIDI or the node's flag asks for it;
				// an unknown plugin counts as wanting it. The non-short-circuit | on two plain
				// bools gives the same result as ||.
				if ((info == null || info.WantsMidi) | usesMidi)
				{
					// The main MIDI link needs the previous element to send MIDI or to be unknown.
					// For the first plugin previousInfo is null, so the entry is always linked
					// when the condition above holds.
					if (previousInfo == null || previousInfo.SendsMidi)
					{
						MidiRoute midiRoute;
						midiRoute = new MidiRoute();
						midiRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.Plugin);
						midiRoute.SetTargetPort(StringTable2.cca(-1952139257));
						midiRoute.SetTargetName(plugin.ReadName());
						if (previous is InputPorts)
						{
							midiRoute.SetSourcePort(StringTable2.cca(-1951937147));
						}
						else
						{
							midiRoute.SetSourcePort(StringTable2.cca(-1952139211));
						}
						previous.GetRoutes().AddItem(midiRoute);
					}
					// When the previous plugin had the flag set, a second link from another of its
					// ports is added as well.
					if (previousUsesMidi)
					{
						MidiRoute extraRoute;
						extraRoute = new MidiRoute();
						extraRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.Plugin);
						extraRoute.SetTargetPort(StringTable2.cca(-1952139257));
						extraRoute.SetTargetName(plugin.ReadName());
						extraRoute.SetSourcePort(StringTable2.cca(-1952159905));
						previous.GetRoutes().AddItem(extraRoute);
					}
				}
				// Shifts the tracking variables so that the next plugin, or the final output
				// block, links from this one.
				previous = plugin;
				previousUsesMidi = usesMidi;
				previousInfo = info;
				IStateManager stateManager;
				stateManager = ((IStatefulObject)plugin).GetStateManager();
				int flags;
				flags = pluginNode.GetValue<int>(StringTable2.cca(-1951937103), 0);
				// Maps stored flag bits to state-manager behaviour flags: bit 4 sets both 16 and
				// 64, bit 8 sets 1, and bit 16 sets 4. Example: flags 12 enables 16, 64 and 1, and
				// clears 4.
				stateManager.SetBehaviourFlag(16, (flags & 4) != 0);
				stateManager.SetBehaviourFlag(64, (flags & 4) != 0);
				stateManager.SetBehaviourFlag(1, (flags & 8) != 0);
				stateManager.SetBehaviourFlag(4, (flags & 16) != 0);
				System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
				try
				{
					enumerator2 = pluginNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						SettingsNode stateNode = enumerator2.Current;
						PluginHost.PluginState state;
						state = new PluginHost.PluginState();
						// A state without the first flag is unloaded; with it, a second flag
						// chooses suspended over running.
						if (!stateNode.GetValue<bool>(StringTable2.cca(-1951935931), false))
						{
							state.RunMode = Cantabile.RunMode.Unloaded;
						}
						else
						{
							if (stateNode.GetValue<bool>(StringTable2.cca(-1952159023), false))
							{
								state.RunMode = Cantabile.RunMode.Suspended;
							}
							else
							{
								state.RunMode = Cantabile.RunMode.Running;
							}
						}
						state.AudioBypass = stateNode.GetValue<bool>(StringTable2.cca(-1952159840), false);
						state.WetDryBalance = stateNode.GetValue<float>(StringTable2.cca(-1951937370), 0f);
						state.PanPosition = stateNode.GetValue<float>(StringTable2.cca(-1952131549), 0f) * 2f - 1f;
						state.SelectedProgram2 = stateNode.GetValue<int>(StringTable2.cca(-1951937167), 0);
						string bankKey;
						bankKey = stateNode.GetValue<string>(StringTable2.cca(-1951935880), null);
						byte[] bank;
						// Bank blobs are found by the state's key plus a fixed suffix, matching
						// bankData keys that had six characters removed. A missing key or no match
						// leaves BankData2 unset.
						if (bankKey != null && this.bankData.TryGetValue(bankKey + StringTable2.cca(-1952163910), out bank))
						{
							state.BankData2 = DeflateHelper.Compress(bank);
						}
						// The state id is read as int here, whereas racks, triggers and tracks
						// read it as long.
						stateManager.ImportState(stateNode.GetValue<int>(StringTable2.cca(-1951935895), 0), state);
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		{
			// After the loop previous is the last plugin, or still the entry point, so audio
			// always leaves the chain to the rack's output. The two MIDI links follow the same
			// rules as between plugins.
			AudioRouteObject outputRoute;
			outputRoute = new AudioRouteObject();
			outputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
			outputRoute.SetTargetPort(StringTable2.cca(-1951935974));
			outputRoute.SetTargetName(StringTable2.cca(-1952162868));
			if (previous is InputPorts)
			{
				outputRoute.SetSourcePort(StringTable2.cca(-1951937040));
			}
			else
			{
				outputRoute.SetSourcePort(StringTable2.cca(-1951937498));
			}
			previous.GetRoutes().AddItem(outputRoute);
			if (previousInfo == null || previousInfo.SendsMidi)
			{
				MidiRoute midiOutputRoute;
				midiOutputRoute = new MidiRoute();
				midiOutputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
				midiOutputRoute.SetTargetPort(StringTable2.cca(-1951936000));
				midiOutputRoute.SetTargetName(StringTable2.cca(-1952162868));
				if (previous is InputPorts)
				{
					midiOutputRoute.SetSourcePort(StringTable2.cca(-1951937147));
				}
				else
				{
					midiOutputRoute.SetSourcePort(StringTable2.cca(-1952139211));
				}
				previous.GetRoutes().AddItem(midiOutputRoute);
			}
			if (previousUsesMidi)
			{
				MidiRoute extraOutputRoute;
				extraOutputRoute = new MidiRoute();
				extraOutputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
				extraOutputRoute.SetTargetPort(StringTable2.cca(-1951936000));
				extraOutputRoute.SetTargetName(StringTable2.cca(-1952162868));
				extraOutputRoute.SetSourcePort(StringTable2.cca(-1952159905));
				previous.GetRoutes().AddItem(extraOutputRoute);
			}
		}
	}
	
	/// <summary>
	/// Creates one hosted rack per numbered rack node. It sets up the rack's ports from the channel
	/// list, fills the rack with LoadPlugins, adds its filter items, and wraps it in a RackHost2
	/// added to the document and to rackHosts. Routes from the document's entry point into the host
	/// are created only when the node asks for them. Per-state host and route settings are imported
	/// into their state managers for LoadStates.
	/// </summary>
	private void LoadRacks()
	{
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.EnumerateNumberedChildren(StringTable2.cca(-1951935953), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode rackNode = enumerator.Current;
				Rack rack;
				rack = new Rack();
				rack.SetRestoring(true);
				rack.GetAudioPorts().Clear();
				// Ports are cleared and rebuilt as one input and one output, each holding its own
				// stub list, so the rack matches the channel layout of its plugins' ports.
				rack.GetAudioPorts().Add(new AudioPort2()
				{
					Name = StringTable2.cca(-1951937464),
					IsInput = true,
					Channels = System.Linq.Enumerable.ToList<PortSourceStub>(this.CreateChannelSources())
				});
				rack.GetAudioPorts().Add(new AudioPort2()
				{
					Name = StringTable2.cca(-1951937498),
					IsInput = false,
					Channels = System.Linq.Enumerable.ToList<PortSourceStub>(this.CreateChannelSources())
				});
				this.LoadPlugins(rack, rackNode);
				SettingsNode filterNode;
				filterNode = rackNode.GetOrAddChild(StringTable2.cca(-1951937407), true);
				if (filterNode != null)
				{
					ChannelBase inputPort;
					// Rack-level filter items go onto the first of the rack's MIDI ports whose
					// IsInput is true.
					inputPort = System.Linq.Enumerable.FirstOrDefault<MidiBindingSource>(rack.GetMidiPorts(), delegate(MidiBindingSource c)
					{
						return c.IsInput;
					}					);
					this.LoadMidiFilterItems(inputPort.GetMidiFilter(), filterNode);
				}
				RackHost2 host;
				host = new RackHost2();
				host.EmbeddedRack = rack;
				host.SetName(rackNode.GetValue<string>(StringTable2.cca(-1952057801), null));
				// Gain is stored as an integer percentage: 75 gives 0.75.
				host.Gain = rackNode.GetValue<int>(StringTable2.cca(-1952132733), 0) / 100f;
				// Either of two flags suspends the host; with neither, it runs.
				host.SetRunMode((rackNode.GetValue<bool>(StringTable2.cca(-1952159840), false) || rackNode.GetValue<bool>(StringTable2.cca(-1952100820), false)) ? Cantabile.RunMode.Suspended : Cantabile.RunMode.Running);
				this.document.GetObjects().AddItem(host);
				// Appended in the order the nodes are enumerated, which ConnectRacks relies on
				// when it pairs nodes with hosts by position.
				this.rackHosts.Add(host);
				MidiRoute midiRoute;
				midiRoute = null;
				string sourcePort;
				// A null from ResolvePortName, given for one fixed name, means no MIDI input route
				// is created for this rack.
				sourcePort = this.ResolvePortName(rackNode.GetValue<string>(StringTable2.cca(-1951935779), null));
				if (sourcePort != null)
				{
					midiRoute = new MidiRoute();
					// The stored int is cast to uint, so in the default unchecked context -1
					// becomes 4294967295. A missing mask gives 0 here, while the per-state masks
					// below default to 65535.
					midiRoute.SourceChannelMask = (uint) rackNode.GetValue<int>(StringTable2.cca(-1951935796), 0);
					midiRoute.TargetChannel = -1;
					midiRoute.SetSourcePort(sourcePort);
					midiRoute.Enabled = true;
					midiRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
					midiRoute.SetTargetName(host.ReadName());
					midiRoute.SetTargetPort(StringTable2.cca(-1952139257));
					// Key range defaults to -1 on the route itself, but to 0..127 in the per-state
					// copies below.
					midiRoute.KeyRangeMin = rackNode.GetValue<int>(StringTable2.cca(-1951935746), -1);
					midiRoute.KeyRangeMax = rackNode.GetValue<int>(StringTable2.cca(-1951935768), -1);
					midiRoute.Transpose = rackNode.GetValue<int>(StringTable2.cca(-1952065429), 0);
					this.document.GetFirstEntryPoint().GetRoutes().AddItem(midiRoute);
				}
				AudioRouteObject audioRoute;
				audioRoute = null;
				// An audio route from the document's entry point is made only when this flag is
				// set; otherwise audioRoute stays null and its flags and states are skipped below.
				if (rackNode.GetValue<bool>(StringTable2.cca(-1951935846), false))
				{
					audioRoute = new AudioRouteObject();
					audioRoute.SetSourcePort(StringTable2.cca(-1951935865));
					audioRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
					audioRoute.SetTargetName(host.ReadName());
					audioRoute.SetTargetPort(StringTable2.cca(-1951937464));
					this.document.GetFirstEntryPoint().GetRoutes().AddItem(audioRoute);
				}
				// Rack bindings go into the document, not the embedded rack, with a target name
				// formatted from the host's name.
				this.LoadBindings(this.document, rackNode.GetOrAddChild(StringTable2.cca(-1951935817), true), StringTable2.cca(-1951935651), string.Format(StringTable2.cca(-1952156753), host.ReadName()));
				IStateManager stateManager;
				{
					int flags;
					// Flag bits map to behaviour flags on three objects. Bits 1 and 8 go to the
					// host's flags 1 and 4, bit 2 to the audio route's flag 1, and bits 4, 16 and
					// 32 to the MIDI route's flags 2, 128 and 256. ConnectRacks reads bits 64 and
					// 128 of the same value for sends. Example: flags 9 sets host flags 1 and 4
					// and nothing else.
					flags = rackNode.GetValue<int>(StringTable2.cca(-1951937103), 0);
					stateManager = ((IStatefulObject)host).GetStateManager();
					stateManager.SetBehaviourFlag(1, (flags & 1) != 0);
					stateManager.SetBehaviourFlag(4, (flags & 8) != 0);
					if (audioRoute != null)
					{
						((IStatefulObject)audioRoute).GetStateManager().SetBehaviourFlag(1, (flags & 2) != 0);
					}
					if (midiRoute != null)
					{
						((IStatefulObject)midiRoute).GetStateManager().SetBehaviourFlag(2, (flags & 4) != 0);
						((IStatefulObject)midiRoute).GetStateManager().SetBehaviourFlag(128, (flags & 16) != 0);
						((IStatefulObject)midiRoute).GetStateManager().SetBehaviourFlag(256, (flags & 32) != 0);
					}
				}
				System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
				try
				{
					enumerator2 = rackNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						SettingsNode stateNode = enumerator2.Current;
						RackHost2.RackHostState hostState;
						hostState = new RackHost2.RackHostState();
						long stateId;
						// Each state child feeds the host and, when they exist, both routes, under
						// the same state id.
						stateId = stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L);
						if (stateNode.GetValue<bool>(StringTable2.cca(-1952159840), false) || stateNode.GetValue<bool>(StringTable2.cca(-1952100820), false))
						{
							hostState.RunMode = Cantabile.RunMode.Suspended;
						}
						else
						{
							hostState.RunMode = Cantabile.RunMode.Running;
						}
						// Per-state OutputGain is stored as read, without the division by 100
						// applied to host.Gain above.
						hostState.OutputGain = stateNode.GetValue<float>(StringTable2.cca(-1952132733), 0f);
						stateManager.ImportState(stateId, hostState);
						if (audioRoute != null)
						{
							IStateManager audioStates;
							audioStates = ((IStatefulObject)audioRoute).GetStateManager();
							AudioRouteObject.RouteState audioState;
							audioState = new AudioRouteObject.RouteState();
							audioState.enabled = stateNode.GetValue<bool>(StringTable2.cca(-1951935662), false);
							audioStates.ImportState(stateId, audioState);
						}
						if (midiRoute != null)
						{
							IStateManager midiStates;
							midiStates = ((IStatefulObject)midiRoute).GetStateManager();
							MidiRoute.RouteState midiState;
							midiState = new MidiRoute.RouteState();
							// Per-state values have their own defaults, unlike the route itself:
							// mask 65535, key range 0 to 127, and a port resolved separately for
							// each state.
							midiState.sourceChannelMask = (uint) stateNode.GetValue<int>(StringTable2.cca(-1951935796), 65535);
							midiState.targetChannel = -1;
							midiState.sourcePort = this.ResolvePortName(stateNode.GetValue<string>(StringTable2.cca(-1951935779), null));
							midiState.keyRangeMin = stateNode.GetValue<int>(StringTable2.cca(-1951935746), 0);
							midiState.keyRangeMax = stateNode.GetValue<int>(StringTable2.cca(-1951935768), 127);
							midiState.transpose = stateNode.GetValue<int>(StringTable2.cca(-1952065429), 0);
							// A state whose port name resolves to null has the route disabled in
							// that state.
							midiState.enabled = midiState.sourcePort != null;
							midiStates.ImportState(stateId, midiState);
						}
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Walks the rack nodes again in LoadRacks order, pairing each with rackHosts by position, and
	/// adds its outgoing routes. A stored target index in range sends both audio and MIDI to that
	/// host; otherwise they go to a named MIDI output and the audio outputs. Each numbered send
	/// node then adds an audio route with its own gain and per-state gains. It must run after
	/// LoadRacks, since targets and sends may point at later racks.
	/// </summary>
	private void ConnectRacks()
	{
		int index;
		index = 0;
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.EnumerateNumberedChildren(StringTable2.cca(-1951935953), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode rackNode = enumerator.Current;
				RackHost2 host;
				// Valid only because LoadRacks added exactly one host per node in this same
				// enumeration order.
				host = this.rackHosts[index++];
				int targetIndex;
				targetIndex = rackNode.GetValue<int>(StringTable2.cca(-1951935617), -1);
				// Example: with three racks, a target of 2 links to the third host's inputs, while
				// the default -1, or 3, falls through to the output branch.
				if (targetIndex >= 0 && targetIndex < this.rackHosts.Count)
				{
					RackHost2 target;
					target = this.rackHosts[targetIndex];
					AudioRouteObject audioRoute;
					audioRoute = new AudioRouteObject();
					audioRoute.SetSourcePort(StringTable2.cca(-1951937498));
					audioRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
					audioRoute.SetTargetName(target.ReadName());
					audioRoute.SetTargetPort(StringTable2.cca(-1951937464));
					host.GetRoutes().AddItem(audioRoute);
					{
						MidiRoute midiRoute;
						midiRoute = new MidiRoute();
						midiRoute.SetSourcePort(StringTable2.cca(-1952139211));
						midiRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
						midiRoute.SetTargetName(target.ReadName());
						midiRoute.SetTargetPort(StringTable2.cca(-1952139257));
						host.GetRoutes().AddItem(midiRoute);
					}
				}
				else
				{
					string outputName;
					outputName = rackNode.GetValue<string>(StringTable2.cca(-1951935635), null);
					if (!string.IsNullOrEmpty(outputName))
					{
						string portName;
						portName = null;
						MidiDeviceBase device;
						// Looks for a non-input MIDI device accepted by IsSingleDevice for the
						// stored name and uses its Name; if none matches, the stored name is used
						// unchanged as the port.
						device = System.Linq.Enumerable.FirstOrDefault<MidiDeviceBase>(HostController.GetInstance().GetAudioEngine().EnumerateMidiPorts(), delegate(MidiDeviceBase c)
						{
							return !c.IsInput() && c.IsSingleDevice(outputName);
						}						);
						if (device != null)
						{
							portName = device.Name;
						}
						else
						{
							portName = outputName;
						}
						MidiRoute outputRoute;
						outputRoute = new MidiRoute();
						outputRoute.SetSourcePort(StringTable2.cca(-1952139211));
						outputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
						outputRoute.SetTargetName(StringTable2.cca(-1952162868));
						outputRoute.SetTargetPort(portName);
						host.GetRoutes().AddItem(outputRoute);
					}
					// In this branch audio always goes to the output-port provider, even when no
					// MIDI output was named.
					AudioRouteObject audioOutputRoute;
					audioOutputRoute = new AudioRouteObject();
					audioOutputRoute.SetSourcePort(StringTable2.cca(-1951937498));
					audioOutputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
					audioOutputRoute.SetTargetName(StringTable2.cca(-1952162868));
					audioOutputRoute.SetTargetPort(StringTable2.cca(-1951935716));
					host.GetRoutes().AddItem(audioOutputRoute);
				}
				System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
				try
				{
					enumerator2 = rackNode.EnumerateNumberedChildren(StringTable2.cca(-1951935729), 0).GetEnumerator();
					while (enumerator2.MoveNext())
					{
						SettingsNode sendNode = enumerator2.Current;
						int sendIndex;
						sendIndex = sendNode.GetValue<int>(StringTable2.cca(-1952063050), 0);
						// Sends whose index lies outside rackHosts are skipped; a valid one adds a
						// further audio route, with a gain level, to that host's input.
						if (sendIndex >= 0 && sendIndex < this.rackHosts.Count)
						{
							int flags;
							AudioRouteObject.RouteState sendState;
							RackHost2 sendTarget;
							sendTarget = this.rackHosts[sendIndex];
							AudioRouteObject sendRoute;
							sendRoute = new AudioRouteObject();
							sendRoute.SetSourcePort(StringTable2.cca(-1951937498));
							sendRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
							sendRoute.SetTargetName(sendTarget.ReadName());
							sendRoute.SetTargetPort(StringTable2.cca(-1951937464));
							sendRoute.SetGainLevel(sendNode.GetValue<float>(StringTable2.cca(-1951935686), 0f));
							host.GetRoutes().AddItem(sendRoute);
							IStateManager stateManager;
							stateManager = ((IStatefulObject)sendRoute).GetStateManager();
							flags = rackNode.GetValue<int>(StringTable2.cca(-1951937103), 0);
							// The send node's name picks which bit applies: bit 64 for one fixed
							// name, bit 128 for any other; either sets behaviour flag 8. Example:
							// flags 64 enables it for the named send only.
							if (sendNode.name == StringTable2.cca(-1951935703))
							{
								stateManager.SetBehaviourFlag(8, (flags & 64) != 0);
							}
							else
							{
								stateManager.SetBehaviourFlag(8, (flags & 128) != 0);
							}
							System.Collections.Generic.IEnumerator<SettingsNode> enumerator3 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
							try
							{
								// Per-state gain is read from the rack node's own state children,
								// with the key chosen by the same name test; every send walks all
								// of them.
								enumerator3 = rackNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
								while (enumerator3.MoveNext())
								{
									SettingsNode stateNode = enumerator3.Current;
									sendState = new AudioRouteObject.RouteState();
									sendState.gainLevel = stateNode.GetValue<float>(sendNode.name == StringTable2.cca(-1951935703) ? StringTable2.cca(-1951935545) : StringTable2.cca(-1951935526), 0f);
									stateManager.ImportState(stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L), sendState);
								}
							}
							finally
							{
								((System.IDisposable)enumerator3).Dispose();
							}
						}
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Creates one TriggerSlot per numbered trigger node, counting from 1 here. It translates the
	/// stored event and action codes, script command, target, channel and delays, imports each
	/// state's enabled flag and appends the trigger to the document. Targets are matched by name
	/// against rack hosts already in the document, so it must run after LoadRacks.
	/// </summary>
	public void LoadTriggers()
	{
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.GetOrAddChild(StringTable2.cca(-1952087123), true).EnumerateNumberedChildren(StringTable2.cca(-1951935504), 1).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode triggerNode = enumerator.Current;
				TriggerSlot trigger;
				trigger = new TriggerSlot();
				trigger.SetUserNotes(triggerNode.GetValue<string>(StringTable2.cca(-1952057801), null));
				trigger.SetEnabled(!triggerNode.GetValue<bool>(StringTable2.cca(-1952159840), false));
				int eventKind;
				eventKind = triggerNode.GetValue<int>(StringTable2.cca(-1952059845), 0);
				// Codes of 100 and above are custom events numbered from 0, so 103 becomes custom
				// event 3. Codes 1 to 8 map to song and transport events; any other code,
				// including 0, gives None.
				if (eventKind >= 100)
				{
					trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.CustomEvent);
					trigger.SetCustomTriggerNumber(eventKind - 100);
				}
				else
				{
					switch (eventKind)
					{
						case 1:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.SongStart);
							break;
						}
						case 2:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.SongStop);
							break;
						}
						case 3:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.SongStateLoad);
							break;
						}
						case 4:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.SongStateUnload);
							break;
						}
						case 5:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.TransportPlay);
							break;
						}
						case 6:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.TransportStop);
							break;
						}
						case 7:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.TransportPause);
							break;
						}
						case 8:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.TransportResume);
							break;
						}
						default:
						{
							trigger.SetEventKind(Cantabile.Triggers.TriggerEventKind.None);
							break;
						}
					}
				}
				int actionKind;
				actionKind = triggerNode.GetValue<int>(StringTable2.cca(-1952057523), 0);
				uint actionData;
				// The action data is read from one key, falling back to a second key and then to
				// 0.
				actionData = triggerNode.GetValue<uint>(StringTable2.cca(-1951935517), triggerNode.GetValue<uint>(StringTable2.cca(-1951935603), 0u));
				switch (actionKind)
				{
					case 1:
					{
						trigger.SetAction(Cantabile.Core.MidiControllerEventKind.Controller);
						// Controller and note actions take bits 8 to 14 as the number and bits 16
						// to 22 as the value, ignoring the low byte. Example: 0x400700 gives
						// number 7 and value 64.
						trigger.SetController(((int)actionData >> 8) & 127);
						trigger.SetControllerValue(((int)actionData >> 16) & 127);
						break;
					}
					case 2:
					{
						// Data from 0 to 127 is a plain program change. Larger data is a banked
						// change masked with 0x7F7F7F, which keeps the low seven bits of each of
						// the three low bytes, so 0x81FF05 becomes 0x017F05.
						if (actionData >= 0u && actionData <= 127u)
						{
							trigger.SetAction(Cantabile.Core.MidiControllerEventKind.ProgramChange);
							trigger.SetController((int)actionData);
						}
						else
						{
							trigger.SetAction(Cantabile.Core.MidiControllerEventKind.BankedProgramChange);
							trigger.SetController((int)actionData & 8355711);
						}
						break;
					}
					case 3:
					{
						trigger.SetAction(Cantabile.Core.MidiControllerEventKind.Note);
						trigger.SetController(((int)actionData >> 8) & 127);
						trigger.SetControllerValue(((int)actionData >> 16) & 127);
						break;
					}
					case 4:
					{
						trigger.SetAction(Cantabile.Core.MidiControllerEventKind.SysEx);
						break;
					}
					case 5:
					{
						trigger.SetAction(Cantabile.Core.MidiControllerEventKind.ExecuteExternal);
						break;
					}
					default:
					{
						trigger.SetAction(Cantabile.Core.MidiControllerEventKind.None);
						break;
					}
				}
				string command;
				command = triggerNode.GetValue<string>(StringTable2.cca(-1951935555), null);
				// For external commands the text is split at the first ';' into command and
				// working directory, so "run;dir;x" gives "run" and "dir;x"; without a ';' neither
				// is set. For any other action, or a null command, the raw value is stored as the
				// command.
				if (command != null && trigger.GetAction() == Cantabile.Core.MidiControllerEventKind.ExecuteExternal)
				{
					string[] commandParts;
					commandParts = command.Split(new char[]
					{
						';'
					}, 2);
					if (commandParts.Length == 2)
					{
						trigger.SetScriptCommand(commandParts[0]);
						trigger.SetScriptWorkingDirectory(commandParts[1]);
					}
				}
				else
				{
					trigger.SetScriptCommand(command);
				}
				string targetName;
				targetName = triggerNode.GetValue<string>(StringTable2.cca(-1951935635), null);
				RackHost2 targetHost;
				// A name matching a rack host targets that host's MIDI input; otherwise the name
				// is used as a port of the output-port provider, even when null.
				targetHost = System.Linq.Enumerable.FirstOrDefault<RackHost2>(this.document.NestedObjects, delegate(RackHost2 c)
				{
					return c.ReadName() == targetName;
				}				);
				if (targetHost != null)
				{
					trigger.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
					trigger.SetTargetName(targetName);
					trigger.SetTargetPort(StringTable2.cca(-1952139257));
				}
				else
				{
					trigger.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
					trigger.SetTargetName(StringTable2.cca(-1952162868));
					trigger.SetTargetPort(targetName);
				}
				trigger.SetTargetChannel(triggerNode.GetValue<int>(StringTable2.cca(-1951935572), 0));
				trigger.SetPreDelay(triggerNode.GetValue<int>(StringTable2.cca(-1951936418), 0));
				trigger.SetPostDelay(triggerNode.GetValue<int>(StringTable2.cca(-1951936433), 0));
				IStateManager stateManager;
				stateManager = ((IStatefulObject)trigger).GetStateManager();
				// Behaviour flag 4 is cleared for every imported trigger.
				stateManager.SetBehaviourFlag(4, false);
				System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
				try
				{
					enumerator2 = triggerNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						SettingsNode stateNode = enumerator2.Current;
						TriggerSlot.SavedState triggerState;
						triggerState = new TriggerSlot.SavedState();
						// The stored flag marks the disabled case, so it is inverted here, as it
						// is for the trigger itself.
						triggerState.Enabled = !stateNode.GetValue<bool>(StringTable2.cca(-1952159840), false);
						stateManager.ImportState(stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L), triggerState);
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
				this.document.GetTriggers().Add(trigger);
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Creates a media player per numbered track node, named with a running number from 1, with an
	/// output audio port holding one channel per enabled channel and one MIDI port. It loads the
	/// track file and its loop, gain, time signature, tempo and positions. Audio files then get a
	/// route and per-channel mixes; other media get a MIDI route, speed and track assignments.
	/// Finally it sets bindings, master transport and per-state file selection, and records master
	/// players per state in stateTransports for LoadStates.
	/// </summary>
	public void LoadAudioTracks()
	{
		int trackNumber;
		trackNumber = 1;
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.EnumerateNumberedChildren(StringTable2.cca(-1951936385), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode trackNode = enumerator.Current;
				MediaPlayerRack player;
				player = new MediaPlayerRack();
				// The counter starts at 1 and rises for every track node, so names follow node
				// order.
				player.SetName(string.Format(StringTable2.cca(-1951936404), trackNumber++));
				ChannelGroup2 channelGroup;
				channelGroup = new ChannelGroup2();
				channelGroup.Name = Localizer.Localize(StringTable2.cca(-1951937498));
				System.Collections.Generic.IEnumerator<PanSettings> enumerator2 = default(System.Collections.Generic.IEnumerator<PanSettings>);
				try
				{
					enumerator2 = this.channels.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						PanSettings channel = enumerator2.Current;
						channelGroup.GetChannels().Add(new PortAssignmentSet()
						{
							Name = channel.panName
						});
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
				player.GetAudioPorts().Add(channelGroup);
				MidiEndpoint endpoint;
				endpoint = new MidiEndpoint();
				endpoint.Name = Localizer.Localize(StringTable2.cca(-1952139211));
				player.GetMidiPorts().Add(endpoint);
				SongSettings trackSettings;
				trackSettings = new SongSettings();
				{
					string fileName;
					fileName = trackNode.GetValue<string>(StringTable2.cca(-1951936491), null);
					string filePath;
					// The file is first looked for next to the bundle; if it is not there, a
					// second stored path is used as is, without checking that it exists.
					filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this.bundlePath), fileName);
					if (!System.IO.File.Exists(filePath))
					{
						filePath = trackNode.GetValue<string>(StringTable2.cca(-1951936510), null);
					}
					trackSettings.SetFilePath(filePath);
					trackSettings.SetTrackName(System.IO.Path.GetFileNameWithoutExtension(filePath));
					// A set loop flag gives a count of 0, otherwise 1.
					trackSettings.SetLoopCount(trackNode.GetValue<bool>(StringTable2.cca(-1951936461), false) ? 0 : 1);
					// Gain is an integer percentage, as for racks.
					trackSettings.SetGain(trackNode.GetValue<int>(StringTable2.cca(-1952132733), 0) / 100f);
					trackSettings.SetTimeSignature(new TimeSignature2(trackNode.GetValue<int>(StringTable2.cca(-1951936480), 0), trackNode.GetValue<int>(StringTable2.cca(-1951936301), 0)));
					// Tempo is stored as a float and truncated, so 120.7 becomes 120.
					trackSettings.SetTempo((int) trackNode.GetValue<float>(StringTable2.cca(-1952064580), 0f));
					trackSettings.SetPositions(trackNode.GetValue<long>(StringTable2.cca(-1951936318), 0L), trackNode.GetValue<long>(StringTable2.cca(-1951936279), 0L));
					// The branch follows the media kind the settings object reports after
					// SetFilePath.
					if (trackSettings.GetMediaKind() == SourceKind.Audio)
					{
						string rackName;
						rackName = trackNode.GetValue<string>(StringTable2.cca(-1951936358), null);
						RackHost2 targetHost;
						// Audio goes to the named rack host's input when one exists, otherwise to
						// the output-port provider.
						targetHost = rackName == null ? null : System.Linq.Enumerable.FirstOrDefault<RackHost2>(this.document.NestedObjects, delegate(RackHost2 c)
						{
							return c.ReadName() == rackName;
						}						);
						if (targetHost != null)
						{
							AudioRouteObject rackRoute;
							rackRoute = new AudioRouteObject();
							rackRoute.SetSourcePort(StringTable2.cca(-1951937498));
							rackRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
							rackRoute.SetTargetName(targetHost.ReadName());
							rackRoute.SetTargetPort(StringTable2.cca(-1951937464));
							player.GetRoutes().AddItem(rackRoute);
						}
						else
						{
							AudioRouteObject outputRoute;
							outputRoute = new AudioRouteObject();
							outputRoute.SetSourcePort(StringTable2.cca(-1951937498));
							outputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
							outputRoute.SetTargetName(StringTable2.cca(-1952162868));
							outputRoute.SetTargetPort(StringTable2.cca(-1951935716));
							player.GetRoutes().AddItem(outputRoute);
						}
						System.Collections.Generic.IEnumerator<SettingsNode> enumerator3 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
						try
						{
							enumerator3 = trackNode.GetOrAddChild(StringTable2.cca(-1951936379), true).EnumerateNumberedChildren(StringTable2.cca(-1951937435), 0).GetEnumerator();
							while (enumerator3.MoveNext())
							{
								SettingsNode mixNode = enumerator3.Current;
								// Enabled mix nodes become channel routes on the player's output
								// port. Here the first key gives the source channel and the second
								// is matched with FindChannel, whose panName names the port
								// channel; mixes naming a disabled channel are dropped.
								if (mixNode.GetValue<bool>(StringTable2.cca(-1952088050), false))
								{
									int sourceChannel;
									sourceChannel = mixNode.GetValue<int>(StringTable2.cca(-1951937522), 0);
									int channelNumber;
									channelNumber = mixNode.GetValue<int>(StringTable2.cca(-1951937473), 0);
									float level;
									level = mixNode.GetValue<float>(StringTable2.cca(-1951937492), 0f);
									PanSettings channel;
									channel = this.FindChannel(channelNumber);
									if (channel != null)
									{
										ChannelRoute channelRoute;
										channelRoute = new ChannelRoute();
										channelRoute.PortName = StringTable2.cca(-1951937498);
										channelRoute.PortChannel = channel.panName;
										channelRoute.SourceChannel = sourceChannel;
										channelRoute.MixLevel = level;
										trackSettings.audioPortAssignments.Add(channelRoute);
									}
								}
							}
						}
						finally
						{
							((System.IDisposable)enumerator3).Dispose();
						}
					}
					else
					{
						string targetName;
						// MIDI media goes to a named rack host's input when one exists, otherwise
						// to the output-port provider with the name as port, even when it is null.
						targetName = trackNode.GetValue<string>(StringTable2.cca(-1952063050), null);
						RackHost2 targetHost;
						targetHost = targetName == null ? null : System.Linq.Enumerable.FirstOrDefault<RackHost2>(this.document.NestedObjects, delegate(RackHost2 c)
						{
							return c.ReadName() == targetName;
						}						);
						if (targetHost != null)
						{
							MidiRoute rackRoute;
							rackRoute = new MidiRoute();
							rackRoute.SetSourcePort(StringTable2.cca(-1952139211));
							rackRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
							rackRoute.SetTargetName(targetHost.ReadName());
							rackRoute.SetTargetPort(StringTable2.cca(-1952139257));
							player.GetRoutes().AddItem(rackRoute);
						}
						else
						{
							MidiRoute outputRoute;
							outputRoute = new MidiRoute();
							outputRoute.SetSourcePort(StringTable2.cca(-1952139211));
							outputRoute.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
							outputRoute.SetTargetName(StringTable2.cca(-1952162868));
							outputRoute.SetTargetPort(targetName);
							player.GetRoutes().AddItem(outputRoute);
						}
						// Speed is a percentage defaulting to 100, which gives 1.0.
						trackSettings.SetSpeed(trackNode.GetValue<int>(StringTable2.cca(-1951936330), 100) / 100f);
						int portCount;
						int port;
						// One assignment per track index whose flag is not set. With a count of 3
						// and the flag set for index 1, tracks 0 and 2 are assigned; a count of 0
						// or less adds none.
						for (portCount = trackNode.GetValue<int>(StringTable2.cca(-1951936346), 0), port = 0; port < portCount; port++)
						{
							if (!trackNode.GetValue<bool>(string.Format(StringTable2.cca(-1951936175), port), false))
							{
								trackSettings.midiPortAssignments.Add(new MidiRouteSettings()
								{
									PortName = StringTable2.cca(-1952139211),
									SourceTrack = port
								});
							}
						}
					}
				}
				player.GetFiles().Add(trackSettings);
				// The single file is selected before the player is added to the document.
				player.SelectFile(0);
				this.document.GetObjects().AddItem(player);
				// Player bindings go into the document with a target name formatted from the
				// player's name.
				this.LoadBindings(this.document, trackNode.GetOrAddChild(StringTable2.cca(-1951937065), true), StringTable2.cca(-1951936190), string.Format(StringTable2.cca(-1952162679), player.ReadName()));
				bool isMasterTransport;
				isMasterTransport = trackNode.GetValue<bool>(StringTable2.cca(-1951936148), false);
				// Only songs get a current transport; for rack output this flag is ignored.
				if (this.song != null && isMasterTransport)
				{
					this.song.GetSessionController().SetCurrent(player);
				}
				{
					IStateManager stateManager;
					stateManager = ((IStatefulObject)player).GetStateManager();
					// These three behaviour flags are cleared for every imported player.
					stateManager.SetBehaviourFlag(64, false);
					stateManager.SetBehaviourFlag(2, false);
					stateManager.SetBehaviourFlag(8, false);
					System.Collections.Generic.IEnumerator<SettingsNode> enumerator4 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
					try
					{
						enumerator4 = trackNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
						while (enumerator4.MoveNext())
						{
							SettingsNode stateNode = enumerator4.Current;
							// Records this player as the master for the state id; LoadStates uses
							// it unless that state's metronome node has its own flag set.
							if (stateNode.GetValue<bool>(StringTable2.cca(-1951936148), false))
							{
								this.stateTransports[stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L)] = (IViewModel)player;
							}
							MediaPlayerRack.PlayerState playerState;
							playerState = new MediaPlayerRack.PlayerState();
							// A state with this flag selects the player's only file by its track
							// name; without it, the state selects no file.
							if (stateNode.GetValue<bool>(StringTable2.cca(-1951935931), false))
							{
								playerState.SelectedFileName2 = player.GetFiles()[0].GetTrackName();
							}
							else
							{
								playerState.SelectedFileName2 = null;
							}
							stateManager.ImportState(stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L), playerState);
						}
					}
					finally
					{
						((System.IDisposable)enumerator4).Dispose();
					}
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Maps a stored MIDI port name to the name used in routes. One fixed name returns null, which
	/// callers treat as no route or a disabled state. Null, empty or the localized default name
	/// give the localized default. Otherwise an input port found by exact name, then one accepted
	/// by IsSingleDevice, supplies its Name, and an unknown name comes back unchanged.
	/// </summary>
	private string ResolvePortName(string name)
	{
		if (name == StringTable2.cca(-1952064328))
		{
			return null;
		}
		if (name == Localizer.Localize(StringTable2.cca(-1952083527)) || string.IsNullOrEmpty(name))
		{
			return Localizer.Localize(StringTable2.cca(-1952083527));
		}
		MonitorItemBase port;
		port = RackObjectBase.FindByName(HostController.GetInstance().GetAudioEngine().MidiInputPorts, name);
		if (port != null)
		{
			return port.Name;
		}
		port = System.Linq.Enumerable.FirstOrDefault<MidiInputTrack>(HostController.GetInstance().GetAudioEngine().MidiInputPorts, delegate(MidiInputTrack c)
		{
			return c.IsSingleDevice(name);
		}		);
		if (port != null)
		{
			return port.Name;
		}
		return name;
	}
	
	/// <summary>
	/// A route may take part in merging only when its filter has no items and behaviour flag 1 is
	/// set.
	/// </summary>
	private bool IsMergeable(MidiRoute route)
	{
		if (route.GetMidiFilter().GetItems().Count > 0)
		{
			return false;
		}
		if (!((IStatefulObject)route).GetStateManager().GetBehaviourFlag(1))
		{
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// True only when the state manager exports a MidiRoute.RouteState for the id and it is
	/// enabled; any other result counts as disabled.
	/// </summary>
	private bool IsEnabledInState(MidiRoute route, long stateId)
	{
		MidiRoute.RouteState state;
		state = ((IStatefulObject)route).GetStateManager().ExportState(stateId) as MidiRoute.RouteState;
		return state != null && state.enabled;
	}
	
	/// <summary>
	/// Two routes can merge when they share source port and channel mask and no state id has both
	/// enabled, so each state still has at most one active route after merging. Targets are not
	/// compared, because the states copied over carry their own target fields.
	/// </summary>
	private bool CanMerge(MidiRoute first, MidiRoute second, System.Collections.Generic.List<long> stateIds)
	{
		if (first.GetSourcePort() != second.GetSourcePort())
		{
			return false;
		}
		if (first.SourceChannelMask != second.SourceChannelMask)
		{
			return false;
		}
		System.Collections.Generic.IEnumerator<long> enumerator = default(System.Collections.Generic.IEnumerator<long>);
		try
		{
			enumerator = stateIds.GetEnumerator();
			while (enumerator.MoveNext())
			{
				long stateId = enumerator.Current;
				if (this.IsEnabledInState(first, stateId) && this.IsEnabledInState(second, stateId))
				{
					return false;
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		return true;
	}
	
	/// <summary>
	/// Builds a MidiRoute per numbered route node, counting from 1, with per-state copies that hold
	/// each route's target and settings. It then merges routes that never overlap in any state into
	/// one route whose states switch between targets. The surviving routes are added to the
	/// document's entry point. It looks up rack host names, so it runs after LoadRacks.
	/// </summary>
	public void MergeMidiRoutes()
	{
		// State ids come from the top-level state children, using the same key that LoadStates
		// uses for its scene ids.
		System.Collections.Generic.List<long> stateIds = System.Linq.Enumerable.ToList<long>(System.Linq.Enumerable.Select<SettingsNode, long>(this.settings.GetOrAddChild(StringTable2.cca(-1951935909), true).children, delegate(SettingsNode c)
		{
			return c.GetValue<long>(StringTable2.cca(-1951939377), 0L);
		} ));
		System.Collections.Generic.List<MidiRoute> routes;
		routes = new System.Collections.Generic.List<MidiRoute>();
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = this.settings.GetOrAddChild(StringTable2.cca(-1951936236), true).EnumerateNumberedChildren(StringTable2.cca(-1951936255), 1).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode routeNode = enumerator.Current;
				MidiRoute route;
				route = new MidiRoute();
				route.UserNotes = routeNode.GetValue<string>(StringTable2.cca(-1952057801), null);
				route.Enabled = !routeNode.GetValue<bool>(StringTable2.cca(-1952159840), false);
				route.SourceChannelMask = routeNode.GetValue<uint>(StringTable2.cca(-1951936212), 65535u);
				// The program number is masked with 0x7F7F7F, as banked trigger program changes
				// are.
				route.SetSourceProgramNumber(routeNode.GetValue<int>(StringTable2.cca(-1951936044), 0) & 8355711);
				route.KeyRangeMin = routeNode.GetValue<int>(StringTable2.cca(-1951935746), -1);
				route.KeyRangeMax = routeNode.GetValue<int>(StringTable2.cca(-1951935768), -1);
				route.Transpose = routeNode.GetValue<int>(StringTable2.cca(-1952065429), 0);
				route.TargetChannel = routeNode.GetValue<int>(StringTable2.cca(-1951936064), -1);
				route.SetSourcePort(this.ResolvePortName(routeNode.GetValue<string>(StringTable2.cca(-1951935779), null)));
				string targetName;
				targetName = routeNode.GetValue<string>(StringTable2.cca(-1951935635), null);
				RackHost2 targetHost;
				targetHost = System.Linq.Enumerable.FirstOrDefault<RackHost2>(this.document.NestedObjects, delegate(RackHost2 c)
				{
					return c.ReadName() == targetName;
				}				);
				if (targetHost != null)
				{
					route.SetTargetKind(Cantabile.Racks.RoutableObjectKind.RackHost);
					route.SetTargetName(targetName);
					route.SetTargetPort(StringTable2.cca(-1952139257));
				}
				else
				{
					route.SetTargetKind(Cantabile.Racks.RoutableObjectKind.OutputPortProvider);
					route.SetTargetName(StringTable2.cca(-1952162868));
					route.SetTargetPort(targetName);
				}
				SettingsNode filterNode;
				filterNode = routeNode.GetOrAddChild(StringTable2.cca(-1951936020), true);
				if (filterNode != null)
				{
					this.LoadMidiFilterItems(route.GetMidiFilter(), filterNode);
				}
				SettingsNode bindingsNode;
				bindingsNode = routeNode.GetOrAddChild(StringTable2.cca(-1951935817), true);
				// Bindings are loaded only when present, and only then does the route get the
				// node's name, which the bindings' target name is formatted from.
				if (bindingsNode.children.Count > 0)
				{
					route.SetName(routeNode.name);
					this.LoadBindings(this.document, bindingsNode, StringTable2.cca(-1951936029), string.Format(StringTable2.cca(-1951936105), routeNode.name));
				}
				IStateManager stateManager;
				stateManager = ((IStatefulObject)route).GetStateManager();
				// Flag 512 is cleared and flag 1024 set for every route read here.
				stateManager.SetBehaviourFlag(512, false);
				stateManager.SetBehaviourFlag(1024, true);
				System.Collections.Generic.IEnumerator<SettingsNode> enumerator2 = default(System.Collections.Generic.IEnumerator<SettingsNode>);
				try
				{
					enumerator2 = routeNode.GetOrAddChild(StringTable2.cca(-1951935909), true).children.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						SettingsNode stateNode = enumerator2.Current;
						MidiRoute.RouteState routeState;
						routeState = new MidiRoute.RouteState();
						routeState.enabled = !stateNode.GetValue<bool>(StringTable2.cca(-1952159840), false);
						// Each state copies the route's target and settings, so a merge can carry
						// a route's target into another route for the states where it was enabled.
						routeState.targetChannel = route.TargetChannel;
						routeState.targetPort = route.GetTargetPort();
						routeState.targetName = route.GetTargetName();
						routeState.targetKind = route.GetTargetKind();
						routeState.keyRangeMin = route.KeyRangeMin;
						routeState.keyRangeMax = route.KeyRangeMax;
						routeState.transpose = route.Transpose;
						routeState.userNotes = route.UserNotes;
						stateManager.ImportState(stateNode.GetValue<long>(StringTable2.cca(-1951935895), 0L), routeState);
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
				routes.Add(route);
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		{
			int index;
			index = 0;
			// Greedy pairwise merge: for each mergeable route, later routes that pass CanMerge
			// hand their enabled states to it and are removed. The kept route gains those states,
			// so later candidates are checked against the combined set. Example: with A on in
			// state 1, B on in 2 and C on in 2, B merges into A, then C overlaps A in state 2 and
			// stays separate.
			while (index < routes.Count)
			{
				MidiRoute keptRoute = routes[index];
				if (this.IsMergeable(keptRoute))
				{
					int otherIndex;
					otherIndex = index + 1;
					while (otherIndex < routes.Count)
					{
						MidiRoute otherRoute = routes[otherIndex];
						if (this.IsMergeable(otherRoute))
						{
							if (this.CanMerge(keptRoute, otherRoute, stateIds))
							{
								using (System.Collections.Generic.IEnumerator<long> enumerator3 = stateIds.GetEnumerator())
								{
									while (enumerator3.MoveNext())
									{
										long stateId = enumerator3.Current;
										if (this.IsEnabledInState(otherRoute, stateId))
										{
											MidiRoute.RouteState routeState;
											routeState = (MidiRoute.RouteState) ((IStatefulObject)otherRoute).GetStateManager().ExportState(stateId);
											// The copied state keeps the notes of the route it
											// came from.
											routeState.userNotes = otherRoute.UserNotes;
											((IStatefulObject)keptRoute).GetStateManager().ImportState(stateId, routeState);
										}
									}
								}
								// After RemoveAt the next route shifts into otherIndex; this
								// decrement and the increment below cancel, so that route is
								// checked next.
								routes.RemoveAt(otherIndex);
								otherIndex--;
							}
							otherIndex++;
							continue;
						}
						otherIndex++;
					}
				}
				index++;
			}
			// Every route left after merging, whether it absorbed others or not, goes to the
			// document's first entry point.
			this.document.GetFirstEntryPoint().GetRoutes().AddRange(routes);
		}
	}
	
	/// <summary>
	/// Translates stored filter item codes to item types. Code 6 and unknown codes give null, which
	/// LoadMidiFilterItems skips; codes 4 and 16 both give CCToProgramMap.
	/// </summary>
	private System.Nullable<Cantabile.Core.MidiFilterItemType> MapFilterItemType(int type)
	{
		switch (type)
		{
			case 0:
			{
				return Cantabile.Core.MidiFilterItemType.CCMap;
			}
			case 1:
			{
				return Cantabile.Core.MidiFilterItemType.VelocityCurve;
			}
			case 2:
			{
				return Cantabile.Core.MidiFilterItemType.ChannelMap;
			}
			case 3:
			{
				return Cantabile.Core.MidiFilterItemType.Transpose;
			}
			case 4:
			{
				return Cantabile.Core.MidiFilterItemType.CCToProgramMap;
			}
			case 5:
			{
				return Cantabile.Core.MidiFilterItemType.ParameterAutomation;
			}
			case 7:
			{
				return Cantabile.Core.MidiFilterItemType.NoteAsController;
			}
			case 8:
			{
				return Cantabile.Core.MidiFilterItemType.Split;
			}
			case 9:
			{
				return Cantabile.Core.MidiFilterItemType.ChannelSelect;
			}
			case 10:
			{
				return Cantabile.Core.MidiFilterItemType.SuppressEvents;
			}
			case 11:
			{
				return Cantabile.Core.MidiFilterItemType.ButtonBank;
			}
			case 12:
			{
				return Cantabile.Core.MidiFilterItemType.KeyRange;
			}
			case 13:
			{
				return Cantabile.Core.MidiFilterItemType.VelocityGate;
			}
			case 14:
			{
				return Cantabile.Core.MidiFilterItemType.PitchedVelocityRamp;
			}
			case 15:
			{
				return Cantabile.Core.MidiFilterItemType.CCLatch;
			}
			case 16:
			{
				return Cantabile.Core.MidiFilterItemType.CCToProgramMap;
			}
			case 17:
			{
				return Cantabile.Core.MidiFilterItemType.AfterTouchToController;
			}
			default:
			{
				return default(System.Nullable<Cantabile.Core.MidiFilterItemType>);
			}
		}
	}
	
	/// <summary>
	/// Translates stored controller kind codes; -1, the default callers pass, and any other
	/// unlisted code give None.
	/// </summary>
	private Cantabile.ControllerKind MapControllerKind(int kind)
	{
		switch (kind)
		{
			case 0:
			{
				return Cantabile.ControllerKind.CCCoarse;
			}
			case 1:
			{
				return Cantabile.ControllerKind.CCFine;
			}
			case 2:
			{
				return Cantabile.ControllerKind.NRPNCoarse;
			}
			case 3:
			{
				return Cantabile.ControllerKind.NRPNFine;
			}
			case 4:
			{
				return Cantabile.ControllerKind.RPNCoarse;
			}
			case 5:
			{
				return Cantabile.ControllerKind.RPNFine;
			}
			case -4:
			{
				return Cantabile.ControllerKind.ChannelPressure;
			}
			case -3:
			{
				return Cantabile.ControllerKind.PitchBend;
			}
			case -2:
			{
				return Cantabile.ControllerKind.ProgramNumber;
			}
			default:
			{
				return Cantabile.ControllerKind.None;
			}
		}
	}
	
	/// <summary>
	/// Builds a flag set from stored bits 2, 4, 8, 16 and 32; bit 1 and higher bits are ignored.
	/// Example: mask 10, that is 2 and 8, gives _NotesObsolete and ProgramChange.
	/// </summary>
	private MidiSuppressFilter.EventKinds MapEventKinds(int mask)
	{
		MidiSuppressFilter.EventKinds kinds;
		kinds = MidiSuppressFilter.EventKinds.None;
		if ((mask & 2) != 0)
		{
			kinds |= MidiSuppressFilter.EventKinds._NotesObsolete;
		}
		if ((mask & 4) != 0)
		{
			kinds |= MidiSuppressFilter.EventKinds.AfterTouch;
		}
		if ((mask & 8) != 0)
		{
			kinds |= MidiSuppressFilter.EventKinds.ProgramChange;
		}
		if ((mask & 16) != 0)
		{
			kinds |= MidiSuppressFilter.EventKinds.ChannelPressure;
		}
		if ((mask & 32) != 0)
		{
			kinds |= MidiSuppressFilter.EventKinds.PitchBend;
		}
		return kinds;
	}
	
	/// <summary>
	/// Maps codes 0 to 7; any other code falls back to Controller, the same result as 3.
	/// </summary>
	private ButtonBankFilterItem.MidiEventType MapButtonEventType(int type)
	{
		switch (type)
		{
			case 0:
			{
				return ButtonBankFilterItem.MidiEventType.BankSelectProgramChange;
			}
			case 1:
			{
				return ButtonBankFilterItem.MidiEventType.ProgramChange;
			}
			case 2:
			{
				return ButtonBankFilterItem.MidiEventType.BankSelect;
			}
			case 3:
			{
				return ButtonBankFilterItem.MidiEventType.Controller;
			}
			case 4:
			{
				return ButtonBankFilterItem.MidiEventType.RPNCoarse;
			}
			case 5:
			{
				return ButtonBankFilterItem.MidiEventType.RPNFine;
			}
			case 6:
			{
				return ButtonBankFilterItem.MidiEventType.NRPNCoarse;
			}
			case 7:
			{
				return ButtonBankFilterItem.MidiEventType.NRPNFine;
			}
			default:
			{
				return ButtonBankFilterItem.MidiEventType.Controller;
			}
		}
	}
	
	/// <summary>
	/// Maps codes 0 to 2; any other code falls back to AnyNoteMaximum, the same result as 0.
	/// </summary>
	private AfterTouchToControllerFilter.SourceKindType MapSourceKind(int kind)
	{
		switch (kind)
		{
			case 0:
			{
				return AfterTouchToControllerFilter.SourceKindType.AnyNoteMaximum;
			}
			case 1:
			{
				return AfterTouchToControllerFilter.SourceKindType.AnyNoteAverage;
			}
			case 2:
			{
				return AfterTouchToControllerFilter.SourceKindType.SpecificNote;
			}
			default:
			{
				return AfterTouchToControllerFilter.SourceKindType.AnyNoteMaximum;
			}
		}
	}
	
	/// <summary>
	/// Appends one filter item per numbered item node, counting from 0, whose type code maps to a
	/// type. Each item is created from MidiFilterItem.ResolveImplementationType, enabled from the
	/// node, filled with its type-specific fields and added. Plugin, rack and route filters all
	/// load through here. Each cast below assumes the resolved implementation is that class.
	/// </summary>
	public void LoadMidiFilterItems(ChannelGroup filter, SettingsNode filterNode)
	{
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = filterNode.EnumerateNumberedChildren(StringTable2.cca(-1951936121), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode itemNode = enumerator.Current;
				System.Nullable<Cantabile.Core.MidiFilterItemType> itemType;
				// The type code defaults to 6, which maps to null, so a node without a type adds
				// nothing.
				itemType = this.MapFilterItemType(itemNode.GetValue<int>(StringTable2.cca(-1952140642), 6));
				if (itemType.HasValue)
				{
					MidiFilterItem item;
					// Activator.CreateInstance builds the resolved class with its parameterless
					// constructor.
					item = (MidiFilterItem) System.Activator.CreateInstance(MidiFilterItem.ResolveImplementationType(itemType.Value));
					item.Enabled = itemNode.GetValue<bool>(StringTable2.cca(-1952088050), false);
					if (itemType.HasValue)
					{
						switch (itemType.Value)
						{
							case Cantabile.Core.MidiFilterItemType.CCMap:
							{
								ControllerMapFilter controllerMap;
								controllerMap = (ControllerMapFilter) item;
								// Channel masks default to 65535 when missing, here and in the
								// items below; controller kinds default to -1, which
								// MapControllerKind turns into None.
								controllerMap.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								controllerMap.SourceControllerKind = this.MapControllerKind(itemNode.GetValue<int>(StringTable2.cca(-1951936077), -1));
								controllerMap.SourceController = itemNode.GetValue<int>(StringTable2.cca(-1951934892), 0);
								controllerMap.TargetControllerKind = this.MapControllerKind(itemNode.GetValue<int>(StringTable2.cca(-1951934851), -1));
								controllerMap.TargetController = itemNode.GetValue<int>(StringTable2.cca(-1951934874), 0);
								controllerMap.NewChannel = itemNode.GetValue<int>(StringTable2.cca(-1951934961), 0);
								controllerMap.Duplicate = itemNode.GetValue<bool>(StringTable2.cca(-1952129815), false);
								controllerMap.Clamp = itemNode.GetValue<bool>(StringTable2.cca(-1952145435), false);
								controllerMap.SourceValueMin = itemNode.GetValue<int>(StringTable2.cca(-1951934914), 0);
								controllerMap.SourceValueMax = itemNode.GetValue<int>(StringTable2.cca(-1951934939), 0);
								controllerMap.TargetValueMin = itemNode.GetValue<int>(StringTable2.cca(-1951934768), 0);
								controllerMap.TargetValueMax = itemNode.GetValue<int>(StringTable2.cca(-1951934721), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.VelocityCurve:
							{
								VelocityCurveFilter velocityCurve;
								velocityCurve = (VelocityCurveFilter) item;
								velocityCurve.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								velocityCurve.InputMin = itemNode.GetValue<int>(StringTable2.cca(-1951934742), 0);
								velocityCurve.InputMax = itemNode.GetValue<int>(StringTable2.cca(-1951934821), 0);
								velocityCurve.OutputMin = itemNode.GetValue<int>(StringTable2.cca(-1951934840), 0);
								velocityCurve.OutputMax = itemNode.GetValue<int>(StringTable2.cca(-1951934792), 0);
								velocityCurve.Curve = itemNode.GetValue<float>(StringTable2.cca(-1952087850), 0f);
								velocityCurve.Mode = itemNode.GetValue<int>(StringTable2.cca(-1951934808), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.ChannelMap:
							{
								ChannelMapFilterItem channelMap;
								channelMap = (ChannelMapFilterItem) item;
								// Channel map and channel select items default their channel sets
								// to 0, not 65535.
								channelMap.SourceChannels = itemNode.GetValue<uint>(StringTable2.cca(-1951934627), 0u);
								channelMap.TargetChannels = itemNode.GetValue<uint>(StringTable2.cca(-1951934648), 0u);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.Transpose:
							{
								TransposeFilterItem transpose;
								transpose = (TransposeFilterItem) item;
								transpose.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								transpose.KeyRangeMin = itemNode.GetValue<int>(StringTable2.cca(-1951934601), 0);
								transpose.KeyRangeMax = itemNode.GetValue<int>(StringTable2.cca(-1951934614), 0);
								transpose.Transpose = itemNode.GetValue<int>(StringTable2.cca(-1952065429), 0);
								transpose.NewChannel = itemNode.GetValue<int>(StringTable2.cca(-1951934961), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.ParameterAutomation:
							{
								ParameterAutomationFilter automation;
								automation = (ParameterAutomationFilter) item;
								automation.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								automation.SourceController = itemNode.GetValue<int>(StringTable2.cca(-1951934892), 0);
								automation.SourceMin = itemNode.GetValue<int>(StringTable2.cca(-1951934695), 0);
								automation.SourceMax = itemNode.GetValue<int>(StringTable2.cca(-1951934711), 0);
								automation.Param = itemNode.GetValue<int>(StringTable2.cca(-1951934663), 0);
								automation.ParamMin = itemNode.GetValue<float>(StringTable2.cca(-1951934678), 0f);
								automation.ParamMax = itemNode.GetValue<float>(StringTable2.cca(-1951934512), 0f);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.NoteAsController:
							{
								NoteToControllerItem noteToController;
								noteToController = (NoteToControllerItem) item;
								noteToController.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								// Any non-zero stored mode becomes mode 1; only 0 keeps mode 0.
								noteToController.Mode = (NoteToControllerItem.NoteMode) (itemNode.GetValue<int>(StringTable2.cca(-1951934808), 0) == 0 ? 0 : 1);
								noteToController.NoteMin = itemNode.GetValue<int>(StringTable2.cca(-1951934466), 0);
								noteToController.NoteMax = itemNode.GetValue<int>(StringTable2.cca(-1951934484), 0);
								noteToController.TargetController = itemNode.GetValue<int>(StringTable2.cca(-1951934874), 0);
								noteToController.TargetChannel = itemNode.GetValue<int>(StringTable2.cca(-1951936064), 0);
								noteToController.MinValue = itemNode.GetValue<int>(StringTable2.cca(-1951934494), 0);
								noteToController.MaxValue = itemNode.GetValue<int>(StringTable2.cca(-1951934573), 0);
								noteToController.ModifierController = itemNode.GetValue<int>(StringTable2.cca(-1951934592), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.Split:
							{
								MidiSplitFilterItem split;
								split = (MidiSplitFilterItem) item;
								split.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								split.SplitPoint = itemNode.GetValue<int>(StringTable2.cca(-1951934549), 0);
								split.NotesOnly = itemNode.GetValue<bool>(StringTable2.cca(-1951935398), false);
								split.UpperChannel = itemNode.GetValue<int>(StringTable2.cca(-1951935414), 0);
								split.LowerChannel = itemNode.GetValue<int>(StringTable2.cca(-1951935369), 0);
								split.UpperTranspose = itemNode.GetValue<int>(StringTable2.cca(-1951935392), 0);
								split.LowerTranspose = itemNode.GetValue<int>(StringTable2.cca(-1951935473), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.ChannelSelect:
							{
								ChannelSelectFilter channelSelect;
								channelSelect = (ChannelSelectFilter) item;
								channelSelect.SourceChannels = itemNode.GetValue<uint>(StringTable2.cca(-1951934627), 0u);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.SuppressEvents:
							{
								MidiSuppressFilter suppress;
								suppress = (MidiSuppressFilter) item;
								suppress.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								suppress.EventMask = this.MapEventKinds(itemNode.GetValue<int>(StringTable2.cca(-1951935430), 0));
								suppress.Controllers = itemNode.GetValue<string>(StringTable2.cca(-1951935446), null);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.ButtonBank:
							{
								ButtonBankFilterItem buttonBank;
								buttonBank = (ButtonBankFilterItem) item;
								buttonBank.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								buttonBank.BankAControllers = itemNode.GetValue<string>(StringTable2.cca(-1951935276), null);
								buttonBank.BankABase = itemNode.GetValue<int>(StringTable2.cca(-1951935235), 0);
								buttonBank.BankAMultiplier = itemNode.GetValue<int>(StringTable2.cca(-1951935251), 0);
								buttonBank.BankBControllers = itemNode.GetValue<string>(StringTable2.cca(-1951935333), null);
								buttonBank.BankBBase = itemNode.GetValue<int>(StringTable2.cca(-1951935360), 0);
								buttonBank.BankBMultiplier = itemNode.GetValue<int>(StringTable2.cca(-1951935312), 0);
								buttonBank.EventType = this.MapButtonEventType(itemNode.GetValue<int>(StringTable2.cca(-1951935138), 0));
								buttonBank.EventController = itemNode.GetValue<int>(StringTable2.cca(-1951935154), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.KeyRange:
							{
								KeyRangeFilterItem keyRange;
								keyRange = (KeyRangeFilterItem) item;
								keyRange.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								keyRange.KeyRangeLow = itemNode.GetValue<int>(StringTable2.cca(-1951935116), 0);
								keyRange.KeyRangeHigh = itemNode.GetValue<int>(StringTable2.cca(-1951935130), 0);
								keyRange.NotesOnly = itemNode.GetValue<bool>(StringTable2.cca(-1951935398), false);
								keyRange.SuppressOutOfRangeNotes = itemNode.GetValue<bool>(StringTable2.cca(-1951935213), false);
								keyRange.PassthroughOriginalEvent = itemNode.GetValue<bool>(StringTable2.cca(-1951935183), false);
								keyRange.NewChannel = itemNode.GetValue<int>(StringTable2.cca(-1951934961), 0);
								keyRange.Transpose = itemNode.GetValue<int>(StringTable2.cca(-1952065429), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.VelocityGate:
							{
								VelocityGateFilter velocityGate;
								velocityGate = (VelocityGateFilter) item;
								velocityGate.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								velocityGate.VelocityMin = itemNode.GetValue<int>(StringTable2.cca(-1951935018), 0);
								velocityGate.VelocityMax = itemNode.GetValue<int>(StringTable2.cca(-1951935040), 0);
								velocityGate.NotesOnly = itemNode.GetValue<bool>(StringTable2.cca(-1951935398), false);
								velocityGate.SuppressOutOfRangeNotes = itemNode.GetValue<bool>(StringTable2.cca(-1951935213), false);
								velocityGate.PassthroughOriginalEvent = itemNode.GetValue<bool>(StringTable2.cca(-1951935183), false);
								velocityGate.NewChannel = itemNode.GetValue<int>(StringTable2.cca(-1951934961), 0);
								velocityGate.VelocityDelta = itemNode.GetValue<int>(StringTable2.cca(-1951934990), 0);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.PitchedVelocityRamp:
							{
								PitchedVelocityRampItem velocityRamp;
								velocityRamp = (PitchedVelocityRampItem) item;
								velocityRamp.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								velocityRamp.KeyRangeMin = itemNode.GetValue<int>(StringTable2.cca(-1951935746), 0);
								velocityRamp.KeyRangeMax = itemNode.GetValue<int>(StringTable2.cca(-1951935768), 0);
								velocityRamp.VelocityScaleMin = itemNode.GetValue<double>(StringTable2.cca(-1951935074), 0d);
								velocityRamp.VelocityScaleMax = itemNode.GetValue<double>(StringTable2.cca(-1951935097), 0d);
								velocityRamp.AdjustNotesAbove = itemNode.GetValue<bool>(StringTable2.cca(-1951935060), false);
								velocityRamp.AdjustNotesBelow = itemNode.GetValue<bool>(StringTable2.cca(-1951933867), false);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.CCLatch:
							{
								CCLatchItem latch;
								latch = (CCLatchItem) item;
								latch.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								latch.SourceController = itemNode.GetValue<int>(StringTable2.cca(-1951934892), 0);
								latch.TargetController = itemNode.GetValue<int>(StringTable2.cca(-1951934874), 0);
								latch.TargetValues = itemNode.GetValue<string>(StringTable2.cca(-1951933886), null);
								latch.EdgeTriggered = itemNode.GetValue<bool>(StringTable2.cca(-1951933841), false);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.CCToProgramMap:
							{
								ProgramCcFilterItem programMap;
								programMap = (ProgramCcFilterItem) item;
								programMap.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								programMap.SelectProgramCC = itemNode.GetValue<int>(StringTable2.cca(-1951933925), 0);
								programMap.NextProgramCC = itemNode.GetValue<int>(StringTable2.cca(-1951933951), 0);
								programMap.PreviousProgramCC = itemNode.GetValue<int>(StringTable2.cca(-1951933907), 0);
								programMap.NewChannel = itemNode.GetValue<int>(StringTable2.cca(-1951934961), 0);
								programMap.Duplicate = itemNode.GetValue<bool>(StringTable2.cca(-1952129815), false);
								break;
							}
							case Cantabile.Core.MidiFilterItemType.AfterTouchToController:
							{
								AfterTouchToControllerFilter afterTouch;
								afterTouch = (AfterTouchToControllerFilter) item;
								afterTouch.ChannelMask = itemNode.GetValue<uint>(StringTable2.cca(-1951935796), 65535u);
								afterTouch.SourceKind = this.MapSourceKind(itemNode.GetValue<int>(StringTable2.cca(-1951933739), 0));
								afterTouch.SourceNote = itemNode.GetValue<int>(StringTable2.cca(-1951933756), 0);
								afterTouch.TargetController = itemNode.GetValue<int>(StringTable2.cca(-1951934874), 0);
								afterTouch.TargetChannel = itemNode.GetValue<int>(StringTable2.cca(-1951936064), 0);
								break;
							}
						}
					}
					// Items are appended in node order, after any items already in the filter.
					filter.GetItems().AddItem(item);
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Formats the composite key from category and point name and returns the mapped target point,
	/// or null when the pair is unknown; string.Format renders a null point name as empty.
	/// </summary>
	private string LookupBindingPoint(string category, string pointName)
	{
		string mapped = null;
		if (RackBundleImporter.bindingPointMap.TryGetValue(string.Format(StringTable2.cca(-1952092575), category, pointName), out mapped))
		{
			return mapped;
		}
		return null;
	}
	
	/// <summary>
	/// Converts numbered binding nodes into ParameterBinding objects in the target's default group.
	/// A node is skipped when its category and point have no mapping, when its source port resolves
	/// to null, or when a program target carries an out-of-range number. Otherwise source, target,
	/// switch and latch modes, event kind, controller, target range and per-state enabled flags are
	/// filled in. Callers pass the same node with different categories, so one stored binding can
	/// yield several objects.
	/// </summary>
	private void LoadBindings(RackDocument target, SettingsNode bindingsNode, string category, string targetObject)
	{
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = bindingsNode.EnumerateNumberedChildren(StringTable2.cca(-1951933705), 0).GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode bindingNode = enumerator.Current;
				string pointName;
				pointName = bindingNode.GetValue<string>(StringTable2.cca(-1952079013), null);
				string targetPoint;
				targetPoint = this.LookupBindingPoint(category, pointName);
				if (targetPoint != null)
				{
					bool isSwitch;
					// A marker inside the mapped name selects switch mode and is removed, so the
					// stored target is the plain point name.
					isSwitch = targetPoint.Contains(StringTable2.cca(-1951933725));
					if (isSwitch)
					{
						targetPoint = targetPoint.Replace(StringTable2.cca(-1951933725), string.Empty);
					}
					string source;
					// The source port goes through ResolvePortName; the fixed name that resolves
					// to null skips the binding.
					source = this.ResolvePortName(bindingNode.GetValue<string>(StringTable2.cca(-1951933805), null));
					if (source != null)
					{
						int[] indices;
						indices = null;
						// For the program target, stored numbers are 1-based: 5 gives index 4, and
						// 0 or less skips the binding.
						if (targetObject == StringTable2.cca(-1952162033))
						{
							int program;
							program = bindingNode.GetValue<int>(StringTable2.cca(-1951933818), 0);
							if (program < 1)
							{
								continue;
							}
							indices = new int[]
							{
								program - 1
							};
						}
						// For the banked program target, the bits above the low byte give the bank
						// and the low byte the program: 773 (0x305) gives bank 3 and program 5,
						// stored as indices 4 and 5. Negative values skip the binding.
						if (targetObject == StringTable2.cca(-1952161965))
						{
							int bankedProgram;
							bankedProgram = bindingNode.GetValue<int>(StringTable2.cca(-1951933818), 0);
							if (bankedProgram < 0)
							{
								continue;
							}
							int bank;
							int program;
							bank = bankedProgram >> 8;
							program = (bankedProgram & 255);
							indices = new int[]
							{
								bank + 1, program
							};
						}
						ParameterBinding binding;
						binding = new ParameterBinding();
						binding.SetEnabled(bindingNode.GetValue<bool>(StringTable2.cca(-1952088050), false));
						// The source object is a fixed prefix followed by the resolved port name.
						binding.SetSourceObject(StringTable2.cca(-1952127271) + source);
						// Source points are numbered from 1, so a stored 0 is formatted as 1.
						binding.SetSourceBindingPointName(string.Format(StringTable2.cca(-1952061237), bindingNode.GetValue<int>(StringTable2.cca(-1952093527), 0) + 1));
						binding.SetTargetObject(targetObject);
						binding.SetTargetBindingPointName(targetPoint);
						// uniqueId is one more than the number of bindings GetBindings reports at
						// this moment, so ids depend on how many bindings the target already
						// holds.
						binding.uniqueId = System.Linq.Enumerable.Count<ParameterBinding>(target.GetMidiAssignments().GetBindings()) + 1;
						binding.SetSwitchMode((Cantabile.Core.SwitchMode) (isSwitch ? 1 : 0));
						binding.SetTargetIndices(indices);
						int eventType;
						eventType = bindingNode.GetValue<int>(StringTable2.cca(-1951933766), 0);
						// Codes 176, 192 and 144 match the MIDI status bytes 0xB0, 0xC0 and 0x90
						// for controller, program change and note-on; codes from 32768 up select
						// the other kinds. Unlisted codes leave the event kind as the new binding
						// had it.
						switch (eventType)
						{
							case 176:
							{
								// For controllers, the flag gives plain Controller; otherwise a
								// stored latch code of 3 gives ControllerSwitch and anything else
								// ControllerNonEdgeButton. The latch switch below has no case for
								// 3, so such bindings keep their default latch mode.
								if (bindingNode.GetValue<bool>(StringTable2.cca(-1951933841), false))
								{
									binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.Controller);
								}
								else
								{
									if (bindingNode.GetValue<int>(StringTable2.cca(-1952057523), 0) == 3)
									{
										binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.ControllerSwitch);
									}
									else
									{
										binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.ControllerNonEdgeButton);
									}
								}
								break;
							}
							case 192:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.ProgramChange);
								break;
							}
							case 144:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.Note);
								break;
							}
							case 32768:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.RpnCoarse);
								break;
							}
							case 32769:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.RpnFine);
								break;
							}
							case 32770:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.NRpnCoarse);
								break;
							}
							case 32771:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.NRpnFine);
								break;
							}
							case 32772:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MasterVolume);
								break;
							}
							case 32773:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MasterBalance);
								break;
							}
							case 32774:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.BankedProgramChange);
								break;
							}
							case 32785:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcStop);
								break;
							}
							case 32786:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcPlay);
								break;
							}
							case 32787:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcDeferredPlay);
								break;
							}
							case 32788:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcFastForward);
								break;
							}
							case 32789:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcRewind);
								break;
							}
							case 32790:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcRecordPunchIn);
								break;
							}
							case 32791:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcRecordPunchOut);
								break;
							}
							case 32792:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcRecordReady);
								break;
							}
							case 32793:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcPause);
								break;
							}
							case 32794:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcEject);
								break;
							}
							case 32795:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcChase);
								break;
							}
							case 32799:
							{
								binding.SetSourceMidiEventKind(Cantabile.Core.MidiControllerEventKind.MmcReset);
								break;
							}
						}
						binding.SetSourceController(bindingNode.GetValue<int>(StringTable2.cca(-1952076380), 0));
						if (binding.GetSourceMidiEventKind() == Cantabile.Core.MidiControllerEventKind.BankedProgramChange)
						{
							// Banked program controllers are normalised byte by byte. 0x808080
							// becomes -1; otherwise each of the three low bytes equal to 0x80 is
							// cleared, high byte first. Example: 0x808005 becomes 0x8005 and then
							// 0x05, and 0x058005 becomes 0x050005.
							if (binding.GetSourceController() == 8421504)
							{
								binding.SetSourceController(-1);
							}
							else
							{
								if ((binding.GetSourceController() & 16711680) == 8388608)
								{
									binding.SetSourceController(binding.GetSourceController() & 65535);
								}
								if ((binding.GetSourceController() & 65280) == 32768)
								{
									binding.SetSourceController(binding.GetSourceController() & 16711935);
								}
								if ((binding.GetSourceController() & 255) == 128)
								{
									binding.SetSourceController(binding.GetSourceController() & 16776960);
								}
							}
						}
						int latchMode;
						latchMode = bindingNode.GetValue<int>(StringTable2.cca(-1952057523), 0);
						// Codes 0, 1 and 2 map to On, Off and Toggle; other codes leave the latch
						// mode unchanged.
						switch (latchMode)
						{
							case 0:
							{
								binding.SetLatchMode(Cantabile.Core.LatchMode.On);
								break;
							}
							case 1:
							{
								binding.SetLatchMode(Cantabile.Core.LatchMode.Off);
								break;
							}
							case 2:
							{
								binding.SetLatchMode(Cantabile.Core.LatchMode.Toggle);
								break;
							}
						}
						// Two specific source points get fixed target ranges, 60 to 187 and 30 to
						// 284; all others keep the binding's defaults.
						if (pointName == StringTable2.cca(-1951933788))
						{
							binding.TargetRangeMin = 60f;
							binding.TargetRangeMax = 187f;
						}
						if (pointName == StringTable2.cca(-1951933623))
						{
							binding.TargetRangeMin = 30f;
							binding.TargetRangeMax = 284f;
						}
						IStateManager stateManager;
						stateManager = ((IStatefulObject)binding).GetStateManager();
						// Per-state flags are imported only when this node flag is set; then
						// behaviour flag 1 is set and each value under the states child becomes
						// one state.
						if (bindingNode.GetValue<bool>(StringTable2.cca(-1951933584), false))
						{
							stateManager.SetBehaviourFlag(1, true);
							System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> enumerator2 = default(System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>>);
							try
							{
								enumerator2 = bindingNode.GetOrAddChild(StringTable2.cca(-1951935909), true).values.GetEnumerator();
								while (enumerator2.MoveNext())
								{
									System.Collections.Generic.KeyValuePair<string, string> stateValue = enumerator2.Current;
									ParameterBinding.SavedState bindingState;
									bindingState = new ParameterBinding.SavedState();
									// A state is enabled when its value equals a fixed string. The
									// id is parsed with the invariant culture from the key after
									// its first ten characters, so "abcdefghij12" gives 12;
									// shorter keys or non-numeric remainders throw.
									bindingState.enabled = stateValue.Value == StringTable2.cca(-1952124302);
									stateManager.ImportState(int.Parse(stateValue.Key.Substring(10), System.Globalization.CultureInfo.InvariantCulture), bindingState);
								}
							}
							finally
							{
								((System.IDisposable)enumerator2).Dispose();
							}
						}
						// Added to the default group of the target passed in, which is the rack
						// for plugin bindings and the document otherwise.
						target.GetMidiAssignments().GetDefaultGroup().AddItem(binding);
					}
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
	}
	
	/// <summary>
	/// Song output only: sets the metronome's time signature, tempo, optional current transport and
	/// bindings, then maps two stored flag bits to behaviour flags.
	/// </summary>
	private void LoadMetronome()
	{
		if (this.song == null)
		{
			return;
		}
		SettingsNode metronomeNode = this.settings.GetOrAddChild(StringTable2.cca(-1952061379), true);
		int beatsPerBar;
		// Either part being zero, including a missing one, leaves the time signature as it was.
		beatsPerBar = metronomeNode.GetValue<int>(StringTable2.cca(-1951933675), 0);
		int beatUnit;
		beatUnit = metronomeNode.GetValue<int>(StringTable2.cca(-1951933694), 0);
		if (beatsPerBar != 0 && beatUnit != 0)
		{
			this.song.Metronome.TimeSignature = new TimeSignature2(beatsPerBar, beatUnit);
		}
		// Tempo is set unconditionally, so a missing value gives 0.
		this.song.Metronome.Tempo = metronomeNode.GetValue<int>(StringTable2.cca(-1952064580), 0);
		// When the flag is set, the current transport becomes the first track whose qualified name
		// equals a fixed name, or null if none does.
		if (metronomeNode.GetValue<bool>(StringTable2.cca(-1951933653), false))
		{
			this.song.GetSessionController().SetCurrent(System.Linq.Enumerable.FirstOrDefault<IViewModel>(this.song.EnumerateTracks(), delegate(IViewModel c)
			{
				return c.GetQualifiedName() == StringTable2.cca(-1952161671);
			} ));
		}
		this.LoadBindings(this.document, metronomeNode.GetOrAddChild(StringTable2.cca(-1951933487), true), StringTable2.cca(-1952061420), StringTable2.cca(-1952061420));
		IStateManager stateManager;
		stateManager = ((IStatefulObject)this.song.Metronome).GetStateManager();
		int flags;
		// The default of 3 sets both: bit 1 controls behaviour flag 2 and bit 2 controls behaviour
		// flag 1.
		flags = metronomeNode.GetValue<int>(StringTable2.cca(-1951937103), 3);
		stateManager.SetBehaviourFlag(2, (flags & 1) != 0);
		stateManager.SetBehaviourFlag(1, (flags & 2) != 0);
	}
	
	/// <summary>
	/// Loads document-wide bindings from child nodes of one settings node. Some children are read
	/// several times with different categories and target objects, and each pass keeps only the
	/// bindings its category maps. Two passes use the program and banked-program target objects
	/// that LoadBindings turns into indices.
	/// </summary>
	private void LoadGlobalBindings()
	{
		SettingsNode bindingsNode = this.settings.GetOrAddChild(StringTable2.cca(-1951933487), true);
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1951935865), true), StringTable2.cca(-1951933455), StringTable2.cca(-1952058198));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1952087304), true), StringTable2.cca(-1952087503), StringTable2.cca(-1952087503));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1952087304), true), StringTable2.cca(-1952063081), StringTable2.cca(-1952063081));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1952087304), true), StringTable2.cca(-1952059485), StringTable2.cca(-1952059485));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1952085465), true), StringTable2.cca(-1952063081), StringTable2.cca(-1952063081));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1952087123), true), StringTable2.cca(-1952087161), StringTable2.cca(-1952087161));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1951935909), true), StringTable2.cca(-1952058110), StringTable2.cca(-1952058110));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1951933468), true), StringTable2.cca(-1951935651), StringTable2.cca(-1952162033));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1951933551), true), StringTable2.cca(-1951937027), StringTable2.cca(-1952161965));
		this.LoadBindings(this.document, bindingsNode.GetOrAddChild(StringTable2.cca(-1951933508), true), StringTable2.cca(-1951933455), StringTable2.cca(-1952061641));
	}
	
	/// <summary>
	/// Creates a Scene per top-level state child and adds it to the document. Every rack host then
	/// gets a state for that scene with SelectedState set to the scene name: the host state
	/// LoadRacks imported, or a new suspended one. The embedded rack also gets a deep copy of the
	/// scene. For songs a metronome state is imported as well. Finally the scene matching the
	/// stored current id is passed to SetCurrentStateSilently.
	/// </summary>
	private void LoadStates()
	{
		SettingsNode statesNode = this.settings.GetOrAddChild(StringTable2.cca(-1951935909), true);
		System.Collections.Generic.IEnumerator<SettingsNode> enumerator = default(System.Collections.Generic.IEnumerator<SettingsNode>);
		try
		{
			enumerator = statesNode.children.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SettingsNode stateNode = enumerator.Current;
				Scene scene;
				scene = new Scene();
				// The scene id is read with the same key MergeMidiRoutes uses to collect state
				// ids.
				scene.SetId(stateNode.GetValue<long>(StringTable2.cca(-1951939377), 0L));
				scene.SetName(stateNode.GetValue<string>(StringTable2.cca(-1952057801), null));
				scene.SetBankedProgramNumber(stateNode.GetValue<int>(StringTable2.cca(-1951936044), 0));
				this.document.GetStates().AddItem(scene);
				System.Collections.Generic.IEnumerator<RackHost2> enumerator2 = default(System.Collections.Generic.IEnumerator<RackHost2>);
				try
				{
					enumerator2 = this.rackHosts.GetEnumerator();
					while (enumerator2.MoveNext())
					{
						RackHost2 host = enumerator2.Current;
						IStateManager stateManager;
						stateManager = ((IStatefulObject)host).GetStateManager();
						RackHost2.RackHostState hostState;
						// The cast lets null through, and a null export gets a new suspended
						// state, so a rack with no entry for this scene is suspended in it.
						hostState = (RackHost2.RackHostState) stateManager.ExportState(scene.GetId());
						if (hostState == null)
						{
							hostState = new RackHost2.RackHostState();
							hostState.RunMode = Cantabile.RunMode.Suspended;
						}
						hostState.SelectedState = scene.GetName();
						stateManager.ImportState(scene.GetId(), hostState);
						// Each embedded rack gets its own copy of the scene, so the rack has a
						// state under the name just written to SelectedState.
						host.EmbeddedRack.GetStates().AddItem(Serializer.DeepCopy(scene));
					}
				}
				finally
				{
					((System.IDisposable)enumerator2).Dispose();
				}
				SettingsNode metronomeNode;
				// Called with false, and a null result skips the metronome state for this scene.
				metronomeNode = stateNode.GetOrAddChild(StringTable2.cca(-1952061379), false);
				if (metronomeNode != null && this.song != null)
				{
					string transportId;
					transportId = this.song.Metronome.MasterTransportId;
					IViewModel transport;
					// The song's master transport is kept unless the state's metronome node lacks
					// its flag and LoadAudioTracks recorded a master player for this id; in that
					// case the player's qualified name is used.
					if (!metronomeNode.GetValue<bool>(StringTable2.cca(-1951936148), false) && this.stateTransports.TryGetValue(scene.GetId(), out transport))
					{
						transportId = transport.GetQualifiedName();
					}
					MetronomeModule.SavedState metronomeState;
					metronomeState = new MetronomeModule.SavedState();
					metronomeState.Tempo2 = metronomeNode.GetValue<int>(StringTable2.cca(-1952064580), 0);
					metronomeState.TimeSignature2 = new TimeSignature2(metronomeNode.GetValue<int>(StringTable2.cca(-1951933675), 0), metronomeNode.GetValue<int>(StringTable2.cca(-1951933694), 0));
					metronomeState.MasterTransportId2 = transportId;
					((IStatefulObject)this.song.Metronome).GetStateManager().ImportState(scene.GetId(), metronomeState);
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		{
			Scene currentScene;
			// The current id is read from the states node; if no scene has it, no scene is made
			// current.
			currentScene = System.Linq.Enumerable.FirstOrDefault<Scene>(this.document.GetStates(), delegate(Scene c)
			{
				return c.GetId() == statesNode.GetValue<long>(StringTable2.cca(-1951939386), 0L);
			} );
			if (currentScene != null)
			{
				this.document.SetCurrentStateSilently(currentScene);
			}
		}
	}
	
	/// <summary>
	/// Builds the document and saves it to path, with the extension choosing between a bare Rack
	/// and a SongProject. Channels load first because every port layout uses them. Racks load
	/// before ConnectRacks and before every step that looks hosts up by name. Audio tracks load
	/// before LoadStates because they fill stateTransports, and LoadStates comes last because it
	/// reads the per-state data the other steps imported.
	/// </summary>
	public void Import(string path)
	{
		// The extension is lower-cased before the comparison, so its case does not matter.
		if (System.IO.Path.GetExtension(path).ToLowerInvariant() == StringTable2.cca(-1952089630))
		{
			this.document = new Rack();
		}
		else
		{
			this.song = new SongProject();
			this.document = this.song;
		}
		// Restoring mode is switched on before any object is added.
		this.document.SetRestoring(true);
		this.LoadChannels();
		this.LoadGains();
		this.LoadRacks();
		this.ConnectRacks();
		this.LoadTriggers();
		this.LoadAudioTracks();
		this.MergeMidiRoutes();
		this.LoadMetronome();
		this.LoadGlobalBindings();
		this.LoadStates();
		// Writes the finished document to path, which need not be the bundle read in the
		// constructor.
		this.document.SaveAs(path, true);
	}
}
