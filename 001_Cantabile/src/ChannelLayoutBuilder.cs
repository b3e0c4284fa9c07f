/*
 * Builds the audio port list for a native session. Each input bus and each output bus becomes an
 * AudioPort, named from the bus itself, from its speaker arrangement or from its channel count.
 * Each port holds one AssignmentBlock per channel, routed to a numbered Input or Output device
 * channel. Output ports are then given extra "Group" assignments that point at the channels of an
 * input port with the same name and channel count. Finally a suffix string is appended to every
 * name, duplicate names are numbered within each side, and the inputs are returned ahead of the
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;

internal sealed class ChannelLayoutBuilder
{
    /// <summary>
    /// Maps either a single speaker value or a whole arrangement value to a localized display name
    /// from the string table. Callers fall back to generated names when this returns null.
    /// </summary>
    private static string GetChannelName(SpeakerArrangements speakerArrangement)
    {
        switch (speakerArrangement)
        {
            case SpeakerArrangements.kEmpty: return Localizer.Localize(StringTable2.Get(-1952159658));
            case SpeakerArrangements.kSpeakerL: return Localizer.Localize(StringTable2.Get(-1952133402));
            case SpeakerArrangements.kSpeakerR: return Localizer.Localize(StringTable2.Get(-1952133310));
            case SpeakerArrangements.kStereo: return Localizer.Localize(StringTable2.Get(-1952159670));
            case SpeakerArrangements.kSpeakerC: return Localizer.Localize(StringTable2.Get(-1952133432));
            case SpeakerArrangements.k30Cine: return Localizer.Localize(StringTable2.Get(-1952159707));
            case SpeakerArrangements.kSpeakerLfe: return Localizer.Localize(StringTable2.Get(-1952158892));
            case SpeakerArrangements.kStereoCLfe: return Localizer.Localize(StringTable2.Get(-1952159682));
            case SpeakerArrangements.k31Cine: return Localizer.Localize(StringTable2.Get(-1952159535));
            case SpeakerArrangements.kSpeakerLs: return Localizer.Localize(StringTable2.Get(-1952158898));
            case SpeakerArrangements.kSpeakerRs: return Localizer.Localize(StringTable2.Get(-1952158911));
            case SpeakerArrangements.kStereoSurround: return Localizer.Localize(StringTable2.Get(-1952159623));
            case SpeakerArrangements.k40Music: return Localizer.Localize(StringTable2.Get(-1952159506));
            case SpeakerArrangements.k50: return Localizer.Localize(StringTable2.Get(-1952159555));
            case SpeakerArrangements.k41Music: return Localizer.Localize(StringTable2.Get(-1952159598));
            case SpeakerArrangements.k51: return Localizer.Localize(StringTable2.Get(-1952159561));
            case SpeakerArrangements.kSpeakerLc: return Localizer.Localize(StringTable2.Get(-1952158856));
            case SpeakerArrangements.kSpeakerRc: return Localizer.Localize(StringTable2.Get(-1952158861));
            case SpeakerArrangements.kStereoCenter: return Localizer.Localize(StringTable2.Get(-1952159644));
            case SpeakerArrangements.k70Cine: return Localizer.Localize(StringTable2.Get(-1952159381));
            case SpeakerArrangements.k71Cine: return Localizer.Localize(StringTable2.Get(-1952159478));
            case SpeakerArrangements.kSpeakerCs: return Localizer.Localize(StringTable2.Get(-1952158870));
            case SpeakerArrangements.k30Music: return Localizer.Localize(StringTable2.Get(-1952159521));
            case SpeakerArrangements.k40Cine: return Localizer.Localize(StringTable2.Get(-1952159499));
            case SpeakerArrangements.k31Music: return Localizer.Localize(StringTable2.Get(-1952159545));
            case SpeakerArrangements.k41Cine: return Localizer.Localize(StringTable2.Get(-1952159587));
            case SpeakerArrangements.k60Cine: return Localizer.Localize(StringTable2.Get(-1952159575));
            case SpeakerArrangements.k61Cine: return Localizer.Localize(StringTable2.Get(-1952159416));
            case SpeakerArrangements.k80Cine: return Localizer.Localize(StringTable2.Get(-1952159284));
            case SpeakerArrangements.k81Cine: return Localizer.Localize(StringTable2.Get(-1952159249));
            case SpeakerArrangements.kSpeakerSl: return Localizer.Localize(StringTable2.Get(-1952158947));
            case SpeakerArrangements.kSpeakerSr: return Localizer.Localize(StringTable2.Get(-1952158956));
            case SpeakerArrangements.kStereoSide: return Localizer.Localize(StringTable2.Get(-1952159725));
            case SpeakerArrangements.k60Music: return Localizer.Localize(StringTable2.Get(-1952159400));
            case SpeakerArrangements.k70Music: return Localizer.Localize(StringTable2.Get(-1952159462));
            case SpeakerArrangements.k61Music: return Localizer.Localize(StringTable2.Get(-1952159365));
            case SpeakerArrangements.k71Music: return Localizer.Localize(StringTable2.Get(-1952159268));
            case SpeakerArrangements.k80Music: return Localizer.Localize(StringTable2.Get(-1952159233));
            case SpeakerArrangements.k81Music: return Localizer.Localize(StringTable2.Get(-1952159330));
            case SpeakerArrangements.kSpeakerTc: return Localizer.Localize(StringTable2.Get(-1952158961));
            case SpeakerArrangements.k71CineTopCenter: return Localizer.Localize(StringTable2.Get(-1952159315));
            case SpeakerArrangements.kSpeakerTfl: return Localizer.Localize(StringTable2.Get(-1952158970));
            case SpeakerArrangements.kSpeakerTfc: return Localizer.Localize(StringTable2.Get(-1952158920));
            case SpeakerArrangements.k71CineCenterHigh: return Localizer.Localize(StringTable2.Get(-1952158127));
            case SpeakerArrangements.kSpeakerTfr: return Localizer.Localize(StringTable2.Get(-1952158926));
            case SpeakerArrangements.k71CineFrontHigh: return Localizer.Localize(StringTable2.Get(-1952158092));
            case SpeakerArrangements.kSpeakerTrl: return Localizer.Localize(StringTable2.Get(-1952158940));
            case SpeakerArrangements.kSpeakerTrc: return Localizer.Localize(StringTable2.Get(-1952158754));
            case SpeakerArrangements.kSpeakerTrr: return Localizer.Localize(StringTable2.Get(-1952158768));
            case SpeakerArrangements.k80Cube: return Localizer.Localize(StringTable2.Get(-1952159300));
            case SpeakerArrangements.k90: return Localizer.Localize(StringTable2.Get(-1952158161));
            case SpeakerArrangements.k91: return Localizer.Localize(StringTable2.Get(-1952158175));
            case SpeakerArrangements.k100: return Localizer.Localize(StringTable2.Get(-1952157989));
            case SpeakerArrangements.k101: return Localizer.Localize(StringTable2.Get(-1952158004));
            case SpeakerArrangements.k110: return Localizer.Localize(StringTable2.Get(-1952157958));
            case SpeakerArrangements.k111: return Localizer.Localize(StringTable2.Get(-1952157969));
            case SpeakerArrangements.k130: return Localizer.Localize(StringTable2.Get(-1952158059));
            case SpeakerArrangements.k131: return Localizer.Localize(StringTable2.Get(-1952158066));
            case SpeakerArrangements.kSpeakerLfe2: return Localizer.Localize(StringTable2.Get(-1952158774));
            case SpeakerArrangements.k102: return Localizer.Localize(StringTable2.Get(-1952158015));
            case SpeakerArrangements.k122: return Localizer.Localize(StringTable2.Get(-1952157984));
            case SpeakerArrangements.kSpeakerM: return Localizer.Localize(StringTable2.Get(-1952158721));
            case SpeakerArrangements.kSpeakerACN0: return Localizer.Localize(StringTable2.Get(-1952158736));
            case SpeakerArrangements.kSpeakerACN1: return Localizer.Localize(StringTable2.Get(-1952099202));
            case SpeakerArrangements.kSpeakerACN2: return Localizer.Localize(StringTable2.Get(-1952158744));
            case SpeakerArrangements.kSpeakerACN3: return Localizer.Localize(StringTable2.Get(-1952158752));
            case SpeakerArrangements.kAmbi1stOrderACN: return Localizer.Localize(StringTable2.Get(-1952159346));
            case SpeakerArrangements.kSpeakerTsl: return Localizer.Localize(StringTable2.Get(-1952158824));
            case SpeakerArrangements.kSpeakerTsr: return Localizer.Localize(StringTable2.Get(-1952158830));
            case SpeakerArrangements.k71CineSideHigh: return Localizer.Localize(StringTable2.Get(-1952158184));
            case SpeakerArrangements.kSpeakerLcs: return Localizer.Localize(StringTable2.Get(-1952158844));
            case SpeakerArrangements.kSpeakerRcs: return Localizer.Localize(StringTable2.Get(-1952158786));
            case SpeakerArrangements.k71CineSideFill: return Localizer.Localize(StringTable2.Get(-1952159435));
            case SpeakerArrangements.kSpeakerBfl: return Localizer.Localize(StringTable2.Get(-1952158800));
            case SpeakerArrangements.kSpeakerBfc: return Localizer.Localize(StringTable2.Get(-1952158806));
            case SpeakerArrangements.k81MPEG3: return Localizer.Localize(StringTable2.Get(-1952158147));
            case SpeakerArrangements.kSpeakerBfr: return Localizer.Localize(StringTable2.Get(-1952159652));
            case SpeakerArrangements.k222: return Localizer.Localize(StringTable2.Get(-1952158077));
            // Any value not listed here, including combinations of speaker bits that match no
            // named arrangement, has no name.
            default:
                return null;
        }
    }

    /// <summary>
    /// Left-side speakers map to LeftBalance and right-side speakers to RightBalance. Every other
    /// value maps to None, including the centre, LFE, mono, the ambisonic channels and
    /// whole-arrangement values.
    /// </summary>
    private static PanPlacement GetPanPlacement(SpeakerArrangements speakerArrangement)
    {
        switch (speakerArrangement)
        {
            case SpeakerArrangements.kSpeakerL:
            case SpeakerArrangements.kSpeakerLs:
            case SpeakerArrangements.kSpeakerLc:
            case SpeakerArrangements.kSpeakerSl:
            case SpeakerArrangements.kSpeakerTfl:
            case SpeakerArrangements.kSpeakerTrl:
            case SpeakerArrangements.kSpeakerTsl:
            case SpeakerArrangements.kSpeakerLcs:
            case SpeakerArrangements.kSpeakerBfl:
                return PanPlacement.LeftBalance;

            case SpeakerArrangements.kSpeakerR:
            case SpeakerArrangements.kSpeakerRs:
            case SpeakerArrangements.kSpeakerRc:
            case SpeakerArrangements.kSpeakerSr:
            case SpeakerArrangements.kSpeakerTfr:
            case SpeakerArrangements.kSpeakerTrr:
            case SpeakerArrangements.kSpeakerTsr:
            case SpeakerArrangements.kSpeakerRcs:
            case SpeakerArrangements.kSpeakerBfr:
                return PanPlacement.RightBalance;

            default:
                return PanPlacement.None;
        }
    }

    /// <summary>
    /// Front speakers, top-front speakers included, map to FrontBalance, and rear or surround
    /// speakers map to RearBalance. Side, top-side, bottom, top-centre and LFE speakers map to
    /// None.
    /// </summary>
    private static FadePlacement GetFadePlacement(SpeakerArrangements speakerArrangement)
    {
        switch (speakerArrangement)
        {
            case SpeakerArrangements.kSpeakerL:
            case SpeakerArrangements.kSpeakerR:
            case SpeakerArrangements.kSpeakerC:
            case SpeakerArrangements.kSpeakerLc:
            case SpeakerArrangements.kSpeakerRc:
            case SpeakerArrangements.kSpeakerTfl:
            case SpeakerArrangements.kSpeakerTfc:
            case SpeakerArrangements.kSpeakerTfr:
                return FadePlacement.FrontBalance;


            case SpeakerArrangements.kSpeakerLs:
            case SpeakerArrangements.kSpeakerRs:
            case SpeakerArrangements.kSpeakerCs:
            case SpeakerArrangements.kSpeakerTrl:
            case SpeakerArrangements.kSpeakerTrc:
            case SpeakerArrangements.kSpeakerTrr:
            case SpeakerArrangements.kSpeakerLcs:
            case SpeakerArrangements.kSpeakerRcs:
                return FadePlacement.RearBalance;

            default:
                return FadePlacement.None;
        }
    }

    /// <summary>
    /// Returns the single bit that is the iBit-th set bit of the mask, counting from the lowest bit
    /// and starting at zero. Example: mask 0b1011 with iBit 2 passes bit 1 (iBit becomes 1) and bit
    /// 2 (iBit becomes 0), skips bit 4 because it is clear, and returns 8.
    /// </summary>
    private static ulong GetBitFromMask(ulong mask, int iBit)
    {
        ulong bit = 1;
        // Only bits 0 to 62 are examined, so the top bit of the mask can never be returned.
        for (int i = 0; i < 63; i++)
        {
            if ((mask & bit) != 0)
            {
                if (iBit == 0)
                    return bit;

                iBit--;
            }
            bit <<= 1;
        }
        // Returns 0 when the mask has no more than iBit set bits in the examined range.
        return 0;
    }

    /// <summary>
    /// Produces one AudioPort per bus on the chosen side, in slot order.
    /// </summary>
    private static List<AudioPort> BuildPortConfigs(NativeSession iPort, bool bInputPort, bool bSimple)
    {
        int nChannels = 0;
        var configs = new List<AudioPort>();
        // In simple mode the loop checks the running channel total before each bus. A mono bus
        // followed by a stereo bus takes both, with the total going 1 then 3. A stereo bus in the
        // first slot stops the loop after that one bus.
        for (int iBus = 0; iBus < iPort.GetSlotCount(bInputPort) && (!bSimple || nChannels < 2); iBus++)
        {
            var busInfo = iPort.GetParameterInfo(bInputPort, iBus);
            // The bus is always added after its channels are counted, so the bus that pushes the
            // total past 2 is still kept.
            nChannels += busInfo.ChannelCount;

            var portConfig = new AudioPort(bInputPort);
            configs.Add(portConfig);

            // Name
            portConfig.Name = busInfo.Name;
            // The name falls back in order: the bus's own name, then the display name of its
            // arrangement, then a fixed string for a one-channel or two-channel bus, and otherwise
            // "Bus n" with a one-based index.
            if (string.IsNullOrEmpty(portConfig.Name))
            {
                portConfig.Name = GetChannelName(busInfo.SpeakerArrangement);
            }
            if (string.IsNullOrEmpty(portConfig.Name))
            {
                if (busInfo.ChannelCount == 1)
                    portConfig.Name = StringTable2.Get(-1952158721);
                else if (busInfo.ChannelCount == 2)
                    portConfig.Name = StringTable2.Get(-1952159670);
                else
                    portConfig.Name = $"Bus {iBus + 1}";
            }

            // Compared without regard to case, a name ending in "LB" loses its last three
            // characters and a name ending in "RB" loses its last four. Both checks run, and the
            // second one sees the result of the first.
            if (portConfig.Name.EndsWith("LB", StringComparison.InvariantCultureIgnoreCase))
                portConfig.Name = portConfig.Name.Substring(0, portConfig.Name.Length - 3);
            if (portConfig.Name.EndsWith("RB", StringComparison.InvariantCultureIgnoreCase))
                portConfig.Name = portConfig.Name.Substring(0, portConfig.Name.Length - 4);

            // Channel i takes the i-th set bit of the bus's arrangement value as its own speaker
            // value. That value drives both the channel name and the output pan and fade
            // placement.
            for (int i = 0; i < busInfo.ChannelCount; i++)
            {
                var arrangement = (SpeakerArrangements)GetBitFromMask((ulong)busInfo.SpeakerArrangement, i);
                string channelName = GetChannelName(arrangement);
                // A speaker bit with no display name gives "Channel n" with a one-based index.
                if (channelName == null)
                {
                    channelName = $"Channel {i + 1}";
                }

                var stemConfig = new AssignmentBlock() { Name = channelName };
                portConfig.GetChannels().Add(stemConfig);

                // Every channel gets one routing at mix level 1. It targets the device channel
                // numbered ChannelStart + i, so the channels of a bus map to consecutive device
                // channels. For example, ChannelStart 4 with two channels gives Input4 and Input5.
                var routing = new ChannelMixSettings()
                {
                    MixLevel = 1,
                };
                if (bInputPort)
                {
                    routing.AssignedChannel = $"Input{busInfo.ChannelStart + i}";
                }
                else
                {
                    // In this branch the conditional always yields "Output". Only output routings
                    // carry pan and fade placements.
                    routing.AssignedChannel = $"{(bInputPort ? "Input" : "Output")}{busInfo.ChannelStart + i}";
                    routing.PanPlacement = GetPanPlacement(arrangement);
                    routing.FadePlacement = GetFadePlacement(arrangement);
                }

                // This first assignment is the one that CreateGroupChannels reads at index 0 when
                // it builds the group references.
                stemConfig.GetAssignments().Add(routing);
            }
        }

        return configs;
    }

    /// <summary>
    /// For each distinct port name, the k-th input with that name is paired with the k-th output
    /// with that name. When a pair has the same channel count, each output channel gets an extra
    /// assignment whose channel is "Group " followed by the matching input channel's assigned
    /// channel, for example "Group Input0". A pair with different counts is left unchanged.
    /// </summary>
    private static void CreateGroupChannels(List<AudioPort> inputConfigs, List<AudioPort> outputConfigs)
    {
        // Holds every distinct name from both lists, so each name is handled once.
        var allDuplicateNames = inputConfigs.Select(x => x.Name).Concat(outputConfigs.Select(x => x.Name)).Distinct();
        foreach (string name in allDuplicateNames)
        {
            var iDuplicateInputs = inputConfigs.Where(x => x.Name == name).ToList();
            var iDuplicateOutputs = outputConfigs.Where(x => x.Name == name).ToList();

            // Pairing is by position. If two inputs and three outputs are named "Main", the first
            // two of each are paired and the third output gets no group assignments.
            for (int i = 0; i < Math.Min(iDuplicateInputs.Count, iDuplicateOutputs.Count); i++)
            {
                var iFirstInput = iDuplicateInputs[i];
                var iFirstOutput = iDuplicateOutputs[i];

                if (iFirstInput.GetChannels().Count == iFirstOutput.GetChannels().Count)
                {
                    for (int ich = 0; ich < iFirstInput.GetChannels().Count; ich++)
                    {
                        iFirstOutput.GetChannels()[ich].GetAssignments().Add(new ChannelMixSettings()
                        {
                            AssignedChannel = "Group " + iFirstInput.GetChannels()[ich].GetAssignments()[0].AssignedChannel
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// The numbered names are zipped with the ports in order, so each port receives the name at its
    /// own position. Zip stops at the shorter of the two sequences.
    /// </summary>
    private static void RenameDuplicates(List<AudioPort> configs)
    {
        foreach (var item in configs.Zip(StringExtensions.NumberDuplicates(configs.Select(x => x.Name)), (w, b) => new { config = w, newName = b }))
        {
            item.config.Name = item.newName;
        }
    }

    /// <summary>
    /// The order of steps matters here. Group assignments are built while input and output names
    /// can still be equal, before the suffixes make them differ. Duplicate numbering runs after the
    /// suffixes and separately for each side.
    /// </summary>
    public static IEnumerable<AudioPort> CreateChannelList(NativeSession iPort, bool bSimple)
    {
        var inputConfigs = BuildPortConfigs(iPort, true, bSimple);
        var outputConfigs = BuildPortConfigs(iPort, false, bSimple);

        CreateGroupChannels(inputConfigs, outputConfigs);

        // Inputs get one suffix string and outputs get another.
        inputConfigs.ForEach(x => x.Name += StringTable2.Get(-1952159063));
        outputConfigs.ForEach((x) => x.Name += StringTable2.Get(-1952159069));

        // Rename duplicates (eg: "Left" -> "Left 1", "Left 2")
        RenameDuplicates(inputConfigs);
        RenameDuplicates(outputConfigs);

        // The returned list is the input list with the outputs appended, so inputs always come
        // first.
        inputConfigs.AddRange(outputConfigs);

        return inputConfigs;
    }

}
