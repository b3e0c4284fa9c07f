/// <summary>
/// Wraps a native connection handle and keeps it in step with a managed list of ChannelLink items
/// and an optional attached target. Insert and remove callbacks on the list give each link an owner
/// and then register or clear its handle at the same index on the native side. The list must
/// therefore be changed through its own methods for the two sides to match. The active state is
/// read from native code at most once per audio clock epoch and cached between epochs.
/// </summary>
public sealed class ConnectionNode : AttachableObject
    {
        private IAttachable _target;

        private BindableHandle _view;

        /// <summary>
        /// Epoch at which _isActive was last read; IsActive compares it with AudioEngine.ClockEpoch
        /// to decide whether to query again.
        /// </summary>
        private uint _stateEpoch;

        private bool _isActive;

        private ObservableList2<ChannelLink> _items = new ObservableList2<ChannelLink>();

        public ConnectionNode() :
                base(CoreInterop.Interop_Construct(HandleKind.Connection, System.IntPtr.Zero))
        {
            _items.AfterInsert = new System.Action<int, ChannelLink>(OnItemInserted);
            _items.AfterRemove = new System.Action<int, ChannelLink>(OnItemRemoved);
        }

        public ObservableList2<ChannelLink> GetItems()
        {
            return _items;
        }

        public IAttachable GetTarget()
        {
            return _target;
        }

        /// <summary>
        /// Detaches the old target before attaching the new one, then passes the handle returned by
        /// Attach, or zero when clearing, into argument slot 0.
        /// </summary>
        public void SetTarget(IAttachable target)
        {
            if (_target != null)
            {
                _target.Detach();
            }
            _target = target;
            MakeArgument(0, (_target == null) ? System.IntPtr.Zero : _target.Attach(this));
        }

        /// <summary>
        /// The view is created on first use from slot 2 and reused afterwards.
        /// </summary>
        public BindableHandle GetView()
        {
            if (_view == null)
            {
                _view = new BindableHandle(this, MakeArgument(2));
            }
            return _view;
        }

        public bool IsActive()
        {
            if (_stateEpoch != AudioEngine.ClockEpoch)
            {
                _isActive = MakeArgument(1) != System.IntPtr.Zero;
                _stateEpoch = AudioEngine.ClockEpoch;
            }
            return _isActive;
        }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendFormat(StringTable2.Lookup(-1952102698), (object)GetItems().Count);
            foreach (ChannelLink link in GetItems())
            {
                builder.AppendLine(link.ToString());
            }
            builder.AppendLine(StringTable2.Lookup(-1952102666));
            return builder.ToString();
        }

        private void OnItemInserted(int index, ChannelLink link)
        {
            link.SetOwner(this);
            SetPointer(index, link.GetHandle());
        }

        private void OnItemRemoved(int index, ChannelLink link)
        {
            link.SetOwner(null);
            ResetOption(index);
        }
    }
