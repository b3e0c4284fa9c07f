namespace Cantabile.Core
{
    /// <summary>
    /// The RPN format describes how RPN numbers are combined for the {rpn} and {kcom} format literal specifier
    /// </summary>
    internal enum RpnFormat
    {
        /// <summary>
        /// Combine the MSB and LSB into a number 
        /// </summary>
        Combined, 

        /// <summary>
        /// Format MSB and LSB as "msb:lsb"
        /// </summary>
        Separate,

        /// <summary>
        /// Format MSB and LSB as zero padded two digit numbers
        /// </summary>
        ZeroPadded,
    }
}
