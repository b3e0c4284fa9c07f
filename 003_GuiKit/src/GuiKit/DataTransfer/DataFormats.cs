/*
 * Maps CLR types to the converters between objects and clipboard bytes: formatters turn a stored
 * object into bytes, and parsers turn received bytes into an object. The static constructor
 * registers the defaults for string, byte[] and FileList. Lookup is by exact type only, and a type
 * with no entry throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace GuiKit.DataTransfer
{
    [ComVisible (false)]
    public static class DataFormats
    {
        static Dictionary<Type, IDataParser> parsers;
        static Dictionary<Type, IDataFormatter> formatters;
        
        static DataFormats ()
        {
            // Default stuff.
            parsers = new Dictionary<Type, IDataParser> ();
            formatters = new Dictionary<Type, IDataFormatter> ();
            
            RegisterParser (typeof (string), new StringParser ());
            RegisterFormatter (typeof (string), new StringFormatter ());
            RegisterParser (typeof (FileList), new FileListParser ());
            RegisterParser (typeof (byte []), new ByteArrayParser ());
            RegisterFormatter (typeof (byte []), new ByteArrayFormatter ());
        }

        public static void RegisterParser (Type type, IDataParser parser)
        {
            // Dictionary.Add throws on a second registration for the same type, including the
            // built-in defaults, so an existing converter cannot be replaced.
            parsers.Add (type, parser);
        }
        
        public static void RegisterFormatter (Type type, IDataFormatter formatter)
        {
            formatters.Add (type, formatter);
        }

        public static IDataFormatter FindFormatter (Type type)
        {
            // Needs the exact runtime type. A subclass is not matched through its base type's
            // entry.
            if (formatters.TryGetValue (type, out var fmt)) {
                return fmt;
            }
            throw new NotImplementedException (string.Format ("No formatter was registered for this type '{0}'", type.Name));
        }
        
        public static IDataParser FindParser (Type type)
        {
            if (parsers.TryGetValue (type, out var pr)) {
                return pr;
            }
            throw new NotImplementedException (string.Format ("No parser was registered for this type '{0}'", type.Name));
        }
        
        class ByteArrayFormatter : IDataFormatter
        {
            public byte[] Format (object data, string format)
            {
                // Bytes pass through unchanged, so the caller's array is what gets copied out.
                return (byte[])data;
            }
        }

        class ByteArrayParser : IDataParser
        {
            public object Parse (byte[] data, string format)
            {
                return data;
            }
        }
        
        // Parses the string as an Unicode zero-terminated string.
        class StringParser : IDataParser
        {
            public object Parse (byte[] data, string format)
            {
                // Decodes UTF-16LE and cuts at the first NUL. For example, the bytes 68 00 69 00
                // 00 00 decode to "hi\0", and IndexOf returns 2, giving "hi".
                string str = Encoding.Unicode.GetString (data);
                int pos = str.IndexOf ('\0');
                return pos < 0 ? str : str.Substring (0, pos);
            }
        }

        class StringFormatter : IDataFormatter
        {
            public byte[] Format (object data, string format)
            {
                // Appends one UTF-16 terminator, so "ab" becomes 6 bytes. A null object formats as
                // just the 2-byte terminator.
                return Encoding.Unicode.GetBytes(data + "\0");
            }
        }
        
        /// <summary>
        /// Reads a header in which bytes 0–3 hold a little-endian offset to the first name and a
        /// nonzero byte 16 selects UTF-16. Names follow as NUL-terminated strings, ended by an
        /// empty one. Input shorter than 20 bytes yields an empty list.
        /// </summary>
        class FileListParser : IDataParser
        {
            public object Parse (byte[] data, string format)
            {
                var list = new FileList ();
                if (data == null || data.Length < 20) {
                    return list;
                }
                
                int offset = data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24);
                // An offset with its top bit set reads as negative and yields an empty list.
                if (offset < 0) {
                    return list;
                }
                bool unicode = data[16] != 0;
                if (unicode) {
                    int i;
                    while (offset < data.Length) {
                        int start = offset;
                        // Steps two bytes at a time from offset, looking for a 00 00 pair, so
                        // alignment is counted from the offset, not from the array start.
                        for (i = offset; i + 1 < data.Length && ((data[i] != 0) || (data[i + 1] != 0)); i += 2) {
                        }
                        
                        // Stops at an empty name, which is the list terminator, or when no
                        // terminator fits before the end. An unterminated last name is therefore
                        // dropped.
                        if (start == i || i + 1 >= data.Length) {
                            break;
                        }
                        list.Add (Encoding.Unicode.GetString (data, start, i - start));
                        
                        offset = i + 2;
                    }
                } else {
                    while (offset < data.Length) {
                        int start = offset;
                        int i;
                        for (i = offset; i < data.Length && data[i] != 0; ++i) {
                        }
                        
                        if (start == i || i >= data.Length) {
                            break;
                        }
                        // ASCII decoding turns any byte above 127 into '?'.
                        list.Add (Encoding.ASCII.GetString (data, start, i - start));
                        
                        offset = i + 1;
                    }    
                }

                return list;
            }
        }
    }
}
