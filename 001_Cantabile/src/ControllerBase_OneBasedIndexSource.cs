/*
 * Supplies the pickable indices for the select-by-index points: always the zero-based positions 0
 * to 254, whatever the scene count. Each is shown to the user with
 * ProgramNumberConverter.ProgramNumberOffset added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

partial class ControllerBase
{
    private sealed class OneBasedIndexSource : IndexProviderBase, IIndexProvider
    {
        private ControllerBase owner;

        public OneBasedIndexSource(ControllerBase owner)
        {
            this.owner = owner;
        }

        public IEnumerable<int> GetIndices()
        {
            // Range(0, 255) yields 255 values, 0 through 254, which are the same bounds ParseIndex
            // accepts.
            return Enumerable.Range(0, 255);
        }

        public string GetItemLabel(int index)
        {
            var source = this.owner.CurrentSource();
            // A scene name is added only when the position exists in the current list. Other
            // positions, or a missing document, get the number alone.
            if (source != null && index >= 0 && index < source.GetStates().Count)
            {
                return string.Format(StringTable2.Get(-1952057816), index + ProgramNumberConverter.ProgramNumberOffset, source.GetStates()[index].GetName());
            }

            return string.Format(Localizer.Localize(StringTable2.Get(-1952057637)), index + ProgramNumberConverter.ProgramNumberOffset);
        }

        public string FormatIndexLabel(int index)
        {
            return string.Format(Localizer.Localize(StringTable2.Get(-1952057654)), index + ProgramNumberConverter.ProgramNumberOffset);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GroupTitle()
        {
            return StringTable2.Get(-1952055648);
        }

        /// <summary>
        /// Accepts a displayed number for positions 0 to 254 and returns the zero-based position,
        /// e.g. with an offset of 1, "1" gives 0 and "255" gives 254.
        /// </summary>
        public int ParseIndex(string text)
        {
            int result;
            if (int.TryParse(text, out result) && result - ProgramNumberConverter.ProgramNumberOffset >= 0 && result - ProgramNumberConverter.ProgramNumberOffset < 255)
            {
                return result - ProgramNumberConverter.ProgramNumberOffset;
            }

            // Non-numeric or out-of-range text raises a FormatException with a localized message.
            throw new FormatException(Localizer.Localize(StringTable2.Get(-1952057625)));
        }
    }
}
