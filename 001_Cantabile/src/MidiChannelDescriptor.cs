/// <summary>
/// Presents MIDI channel choices as two groups: group 0 with 32 items, any other group with 33.
/// </summary>
internal sealed class MidiChannelDescriptor : IBindingSource
    {
        private HostController _hostController;

        public MidiChannelDescriptor(HostController hostController)
        {
            _hostController = hostController;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string Identifier()
        {
            return StringTable2.Lookup(-1952162089);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string DisplayName()
        {
            return Localizer.Localize(StringTable2.Lookup(-1952162057));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public System.Collections.Generic.IEnumerable<string> EntryNames()
        {
            yield break;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsAvailable()
        {
            return AppInfo.HasEdition(FeatureFlag.Bindings);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsVisible()
        {
            return true;
        }

        public int GroupCount()
        {
            return 2;
        }

        /// <summary>
        /// Groups other than 0 and 1 have no name and yield null.
        /// </summary>
        public string GetGroupName(int group)
        {
            switch (group)
            {
                case 0:
                    return StringTable2.Lookup(-1952162234);
                case 1:
                    return StringTable2.Lookup(-1952162149);
            }
            return null;
        }

        public System.Collections.Generic.IEnumerable<int> GetGroupItems(int group)
        {
            if (group == 0)
            {
                // Index 0 in group 0 gets its own label; indices 1 to 31 are formatted with the
                // index itself.
                return System.Linq.Enumerable.Range(0, 32);
            }
            // Every group other than 0 gets 33 items, though only group 1 has labels.
            return System.Linq.Enumerable.Range(0, 33);
        }

        public string GetItemLabel(int group, int index)
        {
            switch (group)
            {
                case 0:
                    if (index == 0)
                    {
                        return Localizer.Localize(StringTable2.Lookup(-1952064818));
                    }
                    return string.Format(Localizer.Localize(StringTable2.Lookup(-1952162206)), (object)index);
                case 1:
                    // Group 1 labels are one-based: index 0 shows 1, index 32 shows 33.
                    return string.Format(Localizer.Localize(StringTable2.Lookup(-1952162286)), (object)(index + 1));
            }
            return null;
        }

        public BindingSource CreateView(int[] path)
        {
            // A null or short path defaults the missing coordinates to 0, so an empty path selects
            // the first item of group 0.
            int second = 0;
            int first = 0;
            if (path != null)
            {
                if (path.Length != 0)
                {
                    first = path[0];
                }
                if (path.Length > 1)
                {
                    second = path[1];
                }
            }
            return new ItemLocator(this, _hostController, first, second);
        }
    }
