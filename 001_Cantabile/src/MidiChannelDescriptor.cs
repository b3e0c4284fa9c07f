/// <summary>
/// Describes a binding source addressed by two index levels and resolves a chosen pair of indexes
/// into an ItemLocator tied to the host controller. The level names, value ranges and display texts
/// line up by group number. ResolveBindingPoints takes the first two path entries as those two
/// indexes.
/// </summary>
internal sealed class MidiChannelDescriptor : IBindingSource
    {
        private HostController _hostController;

        public MidiChannelDescriptor(HostController hostController)
        {
            _hostController = hostController;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetStoredName()
        {
            return StringTable2.Lookup(-1952162089);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetBindingDisplayName()
        {
            return Localizer.Localize(StringTable2.Lookup(-1952162057));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public System.Collections.Generic.IEnumerable<string> GetBindingAliases()
        {
            yield break;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool __n7b1c92a38126d36a3ff79155()
        {
            return AppInfo.HasEdition(FeatureFlag.Bindings);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool CanBindAsTarget()
        {
            return true;
        }

        public int GetIndexLevelCount()
        {
            return 2;
        }

        public string GetIndexLevelName(int group)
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

        /// <summary>
        /// Group 0 offers 32 values, 0 to 31; every other group, not just group 1, gets 33 values,
        /// 0 to 32.
        /// </summary>
        public System.Collections.Generic.IEnumerable<int> GetIndexLevelValues(int group)
        {
            if (group == 0)
            {
                return System.Linq.Enumerable.Range(0, 32);
            }
            return System.Linq.Enumerable.Range(0, 33);
        }

        /// <summary>
        /// Group 0 shows index 0 with its own text and other indexes as given. Group 1 shows the
        /// index plus one, so values 0 to 32 display as 1 to 33. Unknown groups return null.
        /// </summary>
        public string GetIndexValueText(int group, int index)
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
                    return string.Format(Localizer.Localize(StringTable2.Lookup(-1952162286)), (object)(index + 1));
            }
            return null;
        }

        /// <summary>
        /// Missing entries default to 0: a null or empty path gives (0, 0), and a one-element path
        /// {5} gives (5, 0). Entries past the second are ignored.
        /// </summary>
        public BindingSource ResolveBindingPoints(int[] path)
        {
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
