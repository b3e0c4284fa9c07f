/*
 * Audio sample encodings; each LSB value is its MSB partner plus 16, for example Int16MSB 0 and
 * Int16LSB 16, and only Int8LSB is negative.
 */
namespace Cantabile.Core
{
    public enum SampleType
    {
        Int8LSB = -8,
        Int16MSB = 0,
        Int24MSB = 1,
        Int32MSB = 2,
        Float32MSB = 3,
        Float64MSB = 4,
        Int32MSB16 = 8,
        Int32MSB18 = 9,
        Int32MSB20 = 10,
        Int32MSB24 = 11,
        Int16LSB = 16,
        Int24LSB = 17,
        Int32LSB = 18,
        Float32LSB = 19,
        Float64LSB = 20,
        Int32LSB16 = 24,
        Int32LSB18 = 25,
        Int32LSB20 = 26,
        Int32LSB24 = 27,
    }
}
