using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit.DataTransfer
{
    /// <summary>
    /// Maps format names to Win32 clipboard format ids. The bundle's text and file-list formats
    /// are the standard CF_UNICODETEXT and CF_HDROP; other names are registered with Windows.
    /// </summary>
    public static class ClipboardFormats
    {
        const int CF_UNICODETEXT = 13;
        const int CF_HDROP = 15;

        static readonly Dictionary<string, int> ids = new Dictionary<string, int> ();

        [DllImport ("user32.dll", CharSet = CharSet.Unicode)]
        static extern uint RegisterClipboardFormatW (string lpszFormat);

        public static int GetFormatId (string format)
        {
            if (format == DataBundle.Format.Text)
                return CF_UNICODETEXT;
            if (format == DataBundle.Format.FileList)
                return CF_HDROP;
            lock (ids) {
                if (!ids.TryGetValue (format, out var id)) {
                    id = (int)RegisterClipboardFormatW (format);
                    ids.Add (format, id);
                }
                return id;
            }
        }

        public static int GetClipboardFormatId (string format)
        {
            return GetFormatId (format);
        }
    }
}
