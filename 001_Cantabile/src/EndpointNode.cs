/// <summary>
/// Represents a native endpoint that can attach to a target, can itself be attached to an owner,
/// and forwards incoming MIDI events to a managed handler. SetHandler installs one native callback
/// on first use. That callback reads _handler each time it fires, so swapping handlers later needs
/// no new callback, and clearing the handler removes it. UseLogHandler routes messages to the
/// console together with the endpoint's name.
/// </summary>
public sealed class EndpointNode : AttachableObject, IAttachable
    {
        private string _name;

        private IAttachable _target;

        private MidiEventCallback _callback;

        private System.Action<MidiMessage> _handler;

        private object _owner;

        public EndpointNode() :
                base(CoreInterop.Interop_Construct(HandleKind.Endpoint, System.IntPtr.Zero))
        {
            SetName(StringTable2.Lookup(-1952102850));
        }

        public string GetName()
        {
            return _name;
        }

        public void SetName(string name)
        {
            _name = name;
        }

        public IAttachable GetTarget()
        {
            return _target;
        }

        /// <summary>
        /// Detaches the previous target first, then stores the handle from the new target's Attach
        /// in slot 1, or zero when target is null.
        /// </summary>
        public void SetTarget(IAttachable target)
        {
            if (_target != null)
            {
                _target.Detach();
            }
            _target = target;
            MakeArgument(1, (_target == null) ? System.IntPtr.Zero : _target.Attach(this));
        }

        private MidiEventCallback GetCallback()
        {
            return _callback;
        }

        private void SetCallback(MidiEventCallback callback)
        {
            _callback = callback;
            MakeArgument(0, callback);
        }

        public System.Action<MidiMessage> GetHandler()
        {
            return _handler;
        }

        /// <summary>
        /// A callback already in place is kept when a new non-null handler arrives, because the
        /// lambda looks up _handler at call time.
        /// </summary>
        public void SetHandler(System.Action<MidiMessage> handler)
        {
            _handler = handler;
            if (_handler != null)
            {
                if (_callback == null)
                {
                    SetCallback(new MidiEventCallback((MidiEvent midiEvent) =>
                    {
                        _handler.Invoke(new MidiMessage(midiEvent));
                    }));
                    return;
                }
            }
            else if (_callback != null)
            {
                SetCallback(null);
            }
        }

        public void UseLogHandler()
        {
            SetHandler(LogMessage);
        }

        public override string ToString()
        {
            return string.Format(StringTable2.Lookup(-1952102866), (object)GetName());
        }

        /// <summary>
        /// Records who holds this endpoint and returns the handle from slot 2; Detach only forgets
        /// the owner.
        /// </summary>
        nint IAttachable.Attach(object owner)
        {
            _owner = owner;
            return MakeArgument(2);
        }

        void IAttachable.Detach()
        {
            _owner = null;
        }

        private void LogMessage(MidiMessage message)
        {
            System.Console.WriteLine(StringTable2.Lookup(-1952078601), (object)GetName(), (object)message);
        }
    }
