internal sealed partial class BindingPointProvider : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider
    {
        /// <summary>
        /// The rack's first entry point and first output supply the two gain values; the change
        /// handlers still fall back to a gain of 1 when the rack is null.
        /// </summary>
        private Rack _rack;

        /// <summary>
        /// Last input gain seen. Because it starts at 1, the constructor's first check only
        /// notifies when the rack's gain differs from 1.
        /// </summary>
        private float _inputGain = 1f;

        private float _outputGain = 1f;

        /// <summary>
        /// This shared table is handed out by Notifier. Notify(1) reports an input-gain change and
        /// Notify(0) an output-gain change, the same ids as the two gain points in
        /// ListBindingPoints.
        /// </summary>
        private SubscriptionTable _changeTracker = new SubscriptionTable();

        /// <summary>
        /// Registers for gain changes, then runs both handlers once so the cached gains match the
        /// rack. Example: if the input gain is already 0.5, the first call sees 0.5 != 1, notifies
        /// id 1 and stores 0.5.
        /// </summary>
        public BindingPointProvider(Rack rack)
        {
            _rack = rack;
            _rack.GetFirstEntryPoint().AddGainChangedHandler(new System.Action(OnInputGainChanged));
            _rack.GetFirstOutput().AddChangedHandler(new System.Action(OnOutputGainChanged));
            OnInputGainChanged();
            OnOutputGainChanged();
        }

        /// <summary>
        /// Reads the current input gain and notifies only when it differs from the cached value by
        /// exact float comparison, so any change, however small, counts.
        /// </summary>
        private void OnInputGainChanged()
        {
            float gain = 1f;
            if (_rack != null)
            {
                gain = _rack.GetFirstEntryPoint().GetInputGain();
            }
            if (gain != _inputGain)
            {
                _changeTracker.Notify(1);
                _inputGain = gain;
            }
        }

        /// <summary>
        /// Same pattern as OnInputGainChanged, applied to the first output and reported under id 0.
        /// </summary>
        private void OnOutputGainChanged()
        {
            float gain = 1f;
            if (_rack != null)
            {
                gain = _rack.GetFirstOutput().GetOutputGain();
            }
            if (gain != _outputGain)
            {
                _changeTracker.Notify(0);
                _outputGain = gain;
            }
        }

        string IBindingSource.GetStoredName()
        {
            return StringTable2.Lookup(-1952059732);
        }

        string IBindingSource.GetBindingDisplayName()
        {
            return GetBindingDisplayName();
        }

        System.Collections.Generic.IEnumerable<string> IBindingSource.GetBindingAliases()
        {
            yield break;
        }

        bool IBindingSource.__n7b1c92a38126d36a3ff79155()
        {
            return AppInfo.HasEdition(FeatureFlag.Bindings);
        }

        bool IBindingSource.CanBindAsTarget()
        {
            return true;
        }

        int IBindingSource.GetIndexLevelCount()
        {
            return 0;
        }

        string IBindingSource.GetIndexLevelName(int group)
        {
            throw new System.NotImplementedException();
        }

        System.Collections.Generic.IEnumerable<int> IBindingSource.GetIndexLevelValues(int group)
        {
            throw new System.NotImplementedException();
        }

        string IBindingSource.GetIndexValueText(int group, int index)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// There are no index levels, so the path is ignored and this object is its own resolved
        /// binding source; GetResolvedFrom likewise points back to itself.
        /// </summary>
        BindingSource IBindingSource.ResolveBindingPoints(int[] path)
        {
            return this;
        }
        IBindingSource BindingSource.GetResolvedFrom()
        {
            return this;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetBindingDisplayName()
        {
            return Localizer.Localize(StringTable2.Lookup(-1952059743));
        }

        public string GetPickerDescription(bool state)
        {
            if (state)
            {
                return Localizer.Localize(StringTable2.Lookup(-1952061499));
            }
            return Localizer.Localize(StringTable2.Lookup(-1952059558));
        }

        /// <summary>
        /// This is a lazy iterator. Ids 0 and 1 are the gain levels and always appear. Ids 2 and 3
        /// are commands added when includeCommands is set. Id 4 needs includeExtended plus the
        /// RackStates edition, checked only when enumeration reaches it. Example: (true, false)
        /// yields four points, ids 0 to 3.
        /// </summary>
        public System.Collections.Generic.IEnumerable<BindingPoint> ListBindingPoints(bool includeCommands, bool includeExtended)
        {
            yield return new BindingPoint(0, StringTable2.Lookup(-1952061715), Localizer.Localize(StringTable2.Lookup(-1952059857)), Cantabile.BindingPointKind.GainLevel, Cantabile.BindingPointParameterKind.None);
            yield return new BindingPoint(1, StringTable2.Lookup(-1952061817), Localizer.Localize(StringTable2.Lookup(-1952059687)), Cantabile.BindingPointKind.GainLevel, Cantabile.BindingPointParameterKind.None);
            if (includeCommands)
            {
                yield return new BindingPoint(2, StringTable2.Lookup(-1952059704), Localizer.Localize(StringTable2.Lookup(-1952059654)), Cantabile.BindingPointKind.Command, Cantabile.BindingPointParameterKind.None);
                yield return new BindingPoint(3, StringTable2.Lookup(-1952059672), Localizer.Localize(StringTable2.Lookup(-1952059756)), Cantabile.BindingPointKind.Command, Cantabile.BindingPointParameterKind.None);
            }
            if (includeExtended && AppInfo.HasEdition(FeatureFlag.RackStates))
            {
                yield return new BindingPoint(4, StringTable2.Lookup(-1952059772), Localizer.Localize(StringTable2.Lookup(-1952059720)), Cantabile.BindingPointKind.Command, Cantabile.BindingPointParameterKind.None);
            }
        }

        public System.Collections.Generic.IEnumerable<string> EnumerateNames()
        {
            yield break;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public SubscriptionTable Notifier()
        {
            return _changeTracker;
        }

        /// <summary>
        /// Gain writes go to the first OutputPortsBlock or InputPorts object among the rack's
        /// objects; First throws InvalidOperationException when none exists. The stop command
        /// refreshes the rack's current state, and any other id falls through and does nothing.
        /// </summary>
        public void SetBindingValue(int bindingPoint, float value, uint timestamp, int source)
        {
            switch ((BindingPointId)bindingPoint)
            {
                case BindingPointId.OutputGain:
                    System.Linq.Enumerable.First<OutputPortsBlock>(System.Linq.Enumerable.OfType<OutputPortsBlock>(_rack.GetObjects())).SetOutputGain(value);
                    return;
                case BindingPointId.InputGain:
                    System.Linq.Enumerable.First<InputPorts>(System.Linq.Enumerable.OfType<InputPorts>(_rack.GetObjects())).SetInputGain(value);
                    return;
                case BindingPointId.StopCommand:
                    _rack.RefreshCurrentState();
                    return;
            }
        }

        /// <summary>
        /// Reads from the same first OutputPortsBlock or InputPorts object as SetBindingValue; only
        /// the two gain ids return a value, and every other id throws.
        /// </summary>
        public float GetBindingValue(int bindingPoint)
        {
            switch ((BindingPointId)bindingPoint)
            {
                case BindingPointId.OutputGain:
                    return System.Linq.Enumerable.First<OutputPortsBlock>(System.Linq.Enumerable.OfType<OutputPortsBlock>(_rack.GetObjects())).GetOutputGain();
                case BindingPointId.InputGain:
                    return System.Linq.Enumerable.First<InputPorts>(System.Linq.Enumerable.OfType<InputPorts>(_rack.GetObjects())).GetInputGain();
            }
            throw new System.NotImplementedException(StringTable2.Lookup(-1952059576));
        }

        public FloatRange GetBindingRange(int bindingPoint)
        {
            throw new System.NotImplementedException(StringTable2.Lookup(-1952059539));
        }
    }
