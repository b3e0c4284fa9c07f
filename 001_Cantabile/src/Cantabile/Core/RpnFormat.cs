/*
 * RPN number display formats, explicitly numbered 0 to 2; Combined is the default.
 */
namespace Cantabile.Core
{
	public enum RpnFormat
	{
        Combined = 0,
        Separate = 1,
        ZeroPadded = 2,
	}
}
