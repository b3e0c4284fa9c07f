/*
 * Stateless helper functions for value and string work: clamping, splitting integers into 7-bit or
 * 8-bit parts, encoding strings to bytes, converting arbitrary values to int through a named
 * integer type, slicing and splitting strings, MIDI variable-length encoding, the Roland checksum,
 * and decibel conversion and formatting. Each function stands alone; the formatting ones hand off
 * to NumberFormatter and the checksum to BytecodeEncoder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Cantabile.Utils
{
	internal static class FunctionLibrary
	{
		/// <summary>
		/// Returns min when value is below it and max when above; NaN fails both tests and comes
		/// back unchanged.
		/// </summary>
		public static double clamp(double value, double min, double max)
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}
		/// <summary>
		/// Truncates toward zero, then takes bits 7..13, the upper half of a 14-bit value: 8192
		/// gives 64, and lo7(8192) gives 0.
		/// </summary>
		public static int hi7(double dbl)
		{
			int i = (int)dbl;
			return (i >> 7) & 0x7f;
		}
		public static int lo7(double dbl)
		{
			int i = (int)dbl;
			return i & 0x7F;
		}

		/// <summary>
		/// The encoder methods below return the bytes of the string in the named encoding; UTF16 is
		/// little-endian and UTF16_be big-endian.
		/// </summary>
		public static byte[] ASCII(string val)
		{
			return Encoding.ASCII.GetBytes(val);
		}
		public static byte[] UTF7(string val)
		{
			return Encoding.UTF7.GetBytes(val);
		}
		public static byte[] UTF8(string val)
		{
			return Encoding.UTF8.GetBytes(val);
		}
		public static byte[] UTF16(string val)
		{
			return Encoding.Unicode.GetBytes(val);
		}
		public static byte[] UTF16_be(string val)
		{
			return Encoding.BigEndianUnicode.GetBytes(val);
		}

		/// <summary>
		/// Like hi7/lo7 but split at 8 bits: 0x1234 gives hibyte 0x12 and lobyte 0x34.
		/// </summary>
		public static int hibyte(double dbl)
		{
			int i = (int)dbl;
			return (i >> 8) & 0xff;
		}
		public static int lobyte(double dbl)
		{
			int i = (int)dbl;
			return i & 0xFF;
		}
		/// <summary>
		/// Counts the bytes the ASCII encoding would produce, not the bytes of any other encoding.
		/// </summary>
		public static int strlen(string str)
		{
			return Encoding.ASCII.GetByteCount(str);
		}

		/// <summary>
		/// Strings count characters, arrays elements and lists items; any other value, null
		/// included, counts as 1.
		/// </summary>
		public static int length(object o)
		{
			if (o is string)
				return ((string)o).Length;
			if (o is Array)
				return ((Array)o).Length;
			if (o is IList)
				return ((IList)o).Count;
			return 1;
		}

		public static int @int(object value)
		{
			return (int)Convert.ChangeType(value, typeof(int));
		}
		public static int @uint(object value)
		{
			return (int)(uint)Convert.ChangeType(value, typeof(uint));
		}
		public static int @long(object value)
		{
			return (int)(long)Convert.ChangeType(value, typeof(long));
		}
		public static int @ulong(object value)
		{
			return (int)(ulong)Convert.ChangeType(value, typeof(ulong));
		}
		public static int @short(object value)
		{
			return (int)(short)Convert.ChangeType(value, typeof(short));
		}
		public static int @ushort(object value)
		{
			return (int)(ushort)Convert.ChangeType(value, typeof(ushort));
		}
		public static int @byte(object value)
		{
			return (int)(byte)Convert.ChangeType(value, typeof(byte));
		}
		public static int @sbyte(object value)
		{
			return (int)(sbyte)Convert.ChangeType(value, typeof(sbyte));
		}



		/// <summary>
		/// A negative offset counts back from the end: substr("hello", -3) gives offset 2 and
		/// returns "llo". An offset past the end returns an empty string.
		/// </summary>
		public static string substr(string str, int offset)
		{
			if (offset < 0)
			{
				offset = str.Length + offset;
			}
			if (offset > str.Length)
				return string.Empty;
			return str.Substring(offset);
		}
		public static string substr(string str, int offset, int length)
		{
			if (offset < 0)
			{
				offset = str.Length + offset;
			}

			if (offset > str.Length)
				return string.Empty;

			// A length running past the end is clipped: substr("hello", 1, 10) returns "ello".
			if (offset + length > str.Length)
				return str.Substring(offset);

			return str.Substring(offset, length);
		}
		public static string strcat(string a, string b)
		{
			return a + b;
		}

		/// <summary>
		/// Builds a MIDI variable-length quantity, seven bits per byte with the most significant
		/// group first and 0x80 set on every byte but the last. For 200: 0xC8 goes in first, then
		/// 0x81 is inserted in front; clearing the top bit of the last byte gives 0x81 0x48. Zero
		/// yields a single 0.
		/// </summary>
		public static byte[] midivarlen(double val)
		{
			long v = (long)val;

			var bytes = new List<byte>();
			while (v != 0)
			{
				bytes.Insert(0, (byte)((v & 0x7F) | 0x80));
				// The unsigned shift moves zeros in from the top, so negative inputs still reach
				// zero and the loop ends.
				v = (long)((ulong)v >> 7);
			}

			// Handle 0 and last byte
			if (bytes.Count == 0)
				bytes.Add(0);
			else
				bytes[bytes.Count - 1] = (byte)(bytes[bytes.Count - 1] & 0x7F);

			return bytes.ToArray();
		}

		/// <summary>
		/// Checksum calculation according to the Roland Data Format
		/// </summary>
		public static byte RolandCheckSum(object data)
		{
            // Data might have sub arrays etc..., flatten the object
            // to raw bytes.
            List<byte> buffer = new List<byte>();
            // Flattens nested values into one byte list before summing.
            BytecodeEncoder.AppendValue(buffer, data, null);

            // Add up
			int sum = 0;
			for (int i = 0; i < buffer.Count; i++)
			{
				// The sum is kept as an int and only reduced to 7 bits after the loop.
				sum += (int)buffer[i];
			}

			// Roland checksum, scale to 0..127
			sum = sum & 0x7f;

			// Return checksum
			return (byte)((128 - sum) & 0x7F);
		}

		/// <summary>
		/// Splits on ';' and trims the chosen part: strpart("a; b ;c", 1) gives "b". An index out
		/// of range gives an empty string.
		/// </summary>
		public static string strpart(string str, int part)
		{
			var parts = str.Split(';');
			if (part >= 0 && part < parts.Length)
				return parts[part].Trim();
			return string.Empty;
		}

		/// <summary>
		/// Converts a linear amplitude to decibels: 1.0 gives 0 dB and 0 gives negative infinity.
		/// </summary>
		public static double toDb(double x)
		{
			return 20 * Math.Log10(x);
		}

		/// <summary>
		/// Results at or below lowerLimit become negative infinity.
		/// </summary>
		public static double toDb(double x, double lowerLimit)
		{
			double t = 20 * Math.Log10(x);
			if (t <= lowerLimit)
				return double.NegativeInfinity;
			return t;
		}

		/// <summary>
		/// The inverse of toDb: 0 dB gives 1.0 and about -6.02 dB gives 0.5. The overload below
		/// returns 0 when x is at or below lowerLimit.
		/// </summary>
		public static double fromDb(double x)
		{
			return Math.Pow(10, x / 20);
		}

		public static double fromDb(double x, double lowerLimit)
		{
			if (x <= lowerLimit)
				return 0;
			return Math.Pow(10, x / 20);
		}

		public static string formatDb(double x)
		{
            // Format in dB with -∞ for close to zero
            return NumberFormatter.FormatSignificant(x, "-∞");
		}

		/// <summary>
		/// Takes a linear gain and converts it to dB before formatting; formatDb expects a value
		/// already in dB.
		/// </summary>
		public static string formatGain(double x)
		{
            // Format in dB with -∞ for close to zero
            return NumberFormatter.FormatSignificant(NumberFormatter.ToDb(x), "-∞");
		}

		/// <summary>
		/// The mute text is passed to FormatSignificant in place of the default "-∞".
		/// </summary>
		public static string formatDb(double x, string mute)
		{
            // Format in dB with -∞ for close to zero
            return NumberFormatter.FormatSignificant(x, mute);
		}

		public static string formatGain(double x, string mute)
		{
            // Format in dB with -∞ for close to zero
            return NumberFormatter.FormatSignificant(NumberFormatter.ToDb(x), mute);
		}

		/// <summary>
		/// Writes each byte as two uppercase hex digits followed by a space, so {0x0F, 0xA0} gives
		/// "0F A0 " and an empty array gives "".
		/// </summary>
		public static string formatHex(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var b in bytes)
			{
				sb.AppendFormat("{0:X2} ", b);
			}
			return sb.ToString();
		}
	}
}
