/*
 * Supplies the pickable indices for the select-by-program points: the banked program numbers
 * present in the owner's current document, each distinct number once and in ascending order.
 * Labels pair a formatted program number with the name of the scene that FindStateById finds for
 * it. ParseIndex turns typed text back into a program number.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

partial class ControllerBase
{
    private sealed class ItemIndexSource : IndexProviderBase, IIndexProvider
    {
        private ControllerBase owner;

        public ItemIndexSource(ControllerBase owner)
        {
            this.owner = owner;
        }

        public IEnumerable<int> GetIndices()
        {
            var source = this.owner.CurrentSource();
            if (source == null)
            {
                return Enumerable.Empty<int>();
            }

            IEnumerable<Scene> states = source.GetStates();
            // For example, scenes with programs 5, 2 and 5 give 2 and 5. With no document the
            // sequence is empty.
            return states.Select(x => x.GetBankedProgramNumber()).Distinct().OrderBy(x => x);
        }

        public string GetItemLabel(int index)
        {
            var source = this.owner.CurrentSource();
            if (source != null)
            {
                var state = source.FindStateById(index);
                if (state != null)
                {
                    return string.Format(StringTable2.Get(-1952057816), ProgramNumberConverter.FormatProgramNumber(index), state.GetName());
                }
            }

            // Used when there is no document or no scene with that number, so the label shows the
            // number alone.
            return string.Format(Localizer.Localize(StringTable2.Get(-1952057637)), ProgramNumberConverter.FormatProgramNumber(index));
        }

        public string FormatIndexLabel(int index)
        {
            return string.Format(Localizer.Localize(StringTable2.Get(-1952057654)), ProgramNumberConverter.FormatProgramNumber(index));
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GroupTitle()
        {
            return StringTable2.Get(-1952055486);
        }

        public int ParseIndex(string text)
        {
            int result;
            if (ProgramNumberConverter.TryParseProgramNumber(text, out result))
            {
                return result;
            }

            // Text that the converter rejects raises InvalidDataException.
            throw new InvalidDataException(StringTable2.Get(-1952057625));
        }
    }
}
