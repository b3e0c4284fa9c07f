namespace Cantabile
{
    /// <summary>
    /// The various kinds of controllers supported
    /// </summary>
    internal enum ControllerKind
    {
        /// <summary>
        /// A CC controller where LSB contains bits 0..6
        /// </summary>
        CCCoarse,

        /// <summary>
        /// A CC controller where LSB contains bits 7..13
        /// </summary>
        CCFine,

        /// <summary>
        /// A 14bit NRPN value that arrives as LSB then MSB
        /// </summary>
        NRPNCoarse,

        /// <summary>
        /// A 14bit NRPN value that arrives as MSB then LSB
        /// </summary>
        NRPNFine,


        /// <summary>
        /// A 14bit RPN value that arrives as LSB then MSB
        /// </summary>
        RPNCoarse,

        /// <summary>
        /// A 14bit RPN value that arrives as MSB then LSB
        /// </summary>
        RPNFine,

        /// <summary>
        /// Special-case for program numbers
        /// </summary>
        ProgramNumber = -2,

        /// <summary>
        /// Special case for raw pitch bend messages
        /// </summary>
        PitchBend = -3,

        /// <summary>
        /// Special case for raw channel pressure messages
        /// </summary>
        ChannelPressure = -4,

        /// <summary>
        /// Special case for SongSelect messages
        /// </summary>
        SongSelect = -5,

        /// <summary>
        /// No controller data supplied
        /// </summary>
        None = -1,
    }
}
