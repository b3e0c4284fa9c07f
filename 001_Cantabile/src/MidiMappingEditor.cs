/// <summary>
/// Edits a CC latch filter item with a channel bar, source and target controller boxes, a
/// target-values text field and an edge-triggered checkbox. Every control's change or click event
/// calls CommitChange, and SaveToModel then writes all five values back at once. LoadFromModel
/// reads the same five properties, and because it uses the controls, BuildView must run before
/// PullFromModel. Incoming MIDI messages can fill every control except the target controller box.
/// </summary>
public sealed class MidiMappingEditor : MappingEditorBase
	{
		private CCLatchItem item;
		private GuiKit.Forms.MidiChannelBar channelBar;
		private ControllerNumberBox sourceController;
		private ControllerNumberBox targetController;
		private GuiKit.Forms.CheckBox edgeTriggered;
		private GuiKit.Forms.TextField targetValues;
		public MidiMappingEditor(MidiFilterItem item)
			: base(item)
		{
			// The cast throws InvalidCastException for any item that is not a CCLatchItem; the
			// base class keeps the same object as model.
			this.item = (CCLatchItem)item;
		}

		public override GuiKit.Forms.View BuildView()
		{
			GuiKit.Forms.LinearLayout layout = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical);
			layout.Spacing = 5.0;
			GuiKit.Forms.Label channelLabel = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952097088)));
			channelBar = new GuiKit.Forms.MidiChannelBar();
			// Each control's Changed handler is wired to CommitChange here, so edits save
			// immediately once loading has finished.
			channelBar.Changed = new System.Action(CommitChange);
			GuiKit.Forms.LinearLayout controllerRow = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal);
			controllerRow.Spacing = 10.0;
			controllerRow.Height = -2.0;
			GuiKit.Forms.Label sourceLabel = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952096977)));
			sourceController = new ControllerNumberBox();
			sourceController.Changed = new System.Action(CommitChange);
			GuiKit.Forms.Label targetLabel = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952097137)));
			targetController = new ControllerNumberBox();
			// Only the target may be set to none; the source always names a controller.
			targetController.SetAllowsNone(true);
			targetController.Changed = new System.Action(CommitChange);
			controllerRow.InitSubViews = new GuiKit.Forms.View[4]
			{
				sourceLabel,
				sourceController,
				targetLabel,
				targetController
			};
			GuiKit.Forms.Label valuesLabel = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952096815)));
			targetValues = new GuiKit.Forms.TextField();
			targetValues.Width = 400.0;
			targetValues.Changed = new System.Action(CommitChange);
			edgeTriggered = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952096896)));
			// The checkbox saves on Click rather than Changed.
			edgeTriggered.Click = new System.Action(CommitChange);
			layout.InitSubViews = new GuiKit.Forms.View[6]
			{
				channelLabel,
				channelBar,
				controllerRow,
				valuesLabel,
				targetValues,
				edgeTriggered
			};
			return layout;
		}

		protected override void LoadFromModel()
		{
			// This runs under PullFromModel's loading flag, so any Changed event raised by these
			// setters is ignored by CommitChange.
			channelBar.ChannelMask = item.ChannelMask;
			sourceController.SetController(item.SourceController);
			targetController.SetController(item.TargetController);
			edgeTriggered.Checked = item.EdgeTriggered;
			targetValues.Text = item.TargetValues;
		}

		protected override void SaveToModel()
		{
			// Every field is written back on each commit, not just the control that changed.
			item.ChannelMask = channelBar.ChannelMask;
			item.SourceController = sourceController.GetController();
			item.TargetController = targetController.GetController();
			item.EdgeTriggered = edgeTriggered.Checked;
			item.TargetValues = targetValues.Text;
		}

		public override void ApplyMidiMessage(GuiKit.Forms.View view, MidiMessage message)
		{
			// A learned message never overwrites the target controller; all other views use the
			// base handling.
			if (view != targetController)
			{
				base.ApplyMidiMessage(view, message);
			}
		}
	}
