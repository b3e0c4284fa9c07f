/*
 * Shared settings: five ten-entry integer tables, indexed 0 to 9, and a maximum block size that
 * evaluates to 65531.
 */
using System;
using System.Linq;

internal static class DeflateConfig
{
	public static int MaxBlockSize = Math.Min( 65535, 65531 );

	public static int[] GoodLengthTable = { 0, 4, 4, 4, 4, 8, 8, 8, 32, 32 };
	public static int[] MaxLazyTable = { 0, 4, 5, 6, 4, 16, 16, 32, 128, 258 };
	public static int[] NiceLengthTable = { 0, 8, 16, 32, 16, 32, 128, 128, 258, 258 };
	public static int[] MaxChainTable = { 0, 4, 8, 32, 16, 32, 128, 256, 1024, 4096 };
	public static int[] CompressionFunctionTable = { 0, 1, 1, 1, 1, 2, 2, 2, 2, 2 };
}
