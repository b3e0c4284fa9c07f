/*
 * Holds an ordered list of format-name and object pairs and exposes it to OLE through a private
 * IDataObject adapter created in the constructor. Putting the bundle on the clipboard hands that
 * adapter to OleSetClipboard; reading the clipboard wraps the returned IDataObject as an
 * IDataBundle. When OLE asks for data, the adapter matches the numeric clipboard id to an entry,
 * turns its object into bytes with the formatter registered for its runtime type, and returns them
 * in a new HGLOBAL. A format enumerator and a drop source share the same entry list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using GuiKit.WinInterop;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using IEnumFORMATETC = System.Runtime.InteropServices.ComTypes.IEnumFORMATETC;
using IAdviseSink = System.Runtime.InteropServices.ComTypes.IAdviseSink;
using IEnumSTATDATA = System.Runtime.InteropServices.ComTypes.IEnumSTATDATA;
using FORMATETC = System.Runtime.InteropServices.ComTypes.FORMATETC;
using STGMEDIUM = System.Runtime.InteropServices.ComTypes.STGMEDIUM;
using IComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using STATDATA = System.Runtime.InteropServices.ComTypes.STATDATA;

namespace GuiKit.DataTransfer
{
    /// <summary>
    /// A self contained, portable container holding any number of data formats.
    /// </summary>
    [ComVisible (false)]
    public class DataBundle : IDataBundle, IDisposable
    {
        /// <summary>
        /// One stored format. Format2 is the key matched by QueryFormat, GetData and the COM
        /// adapter.
        /// </summary>
        class BundleEntry
        {
            public string Format2;
            public object Data;
        }
        
		/// <summary>
		/// Format names that callers can pass to Add and QueryFormat.
		/// </summary>
		public static class Format
		{
			public static string Text = "GuiKit.Text";
			public static string FileList = "GuiKit.FileList";
		}

        /// <summary>
        /// HRESULT values. The enumerator returns S_FALSE when it yields fewer items than were
        /// asked for.
        /// </summary>
        const int S_OK = 0;
        const int S_FALSE = 1;
        const int DV_E_DVASPECT = unchecked ((int)0x8004006B);
        const int DV_E_TYMED = unchecked ((int)0x80040064);
		
        /// <summary>
        /// COM-facing view of this bundle, built once and given to OleSetClipboard.
        /// </summary>
        DataObjectAdapter obj;
		
        /// <summary>
        /// Kept in insertion order, and duplicates are allowed. Every lookup takes the first
        /// matching entry, so a later Add with the same format is never seen.
        /// </summary>
        List<BundleEntry> items = new List<BundleEntry> ();
		
		public DataBundle ()
		{
			InitComObject ();
        }
		
		public void Add (string format, object data)
		{
			items.Add(new BundleEntry () {
				Format2 = format,
				Data = data
			});	
		}
		
		public static IDataBundle FromClipboard ()
		{
			return FromClipboardImpl ();
		}

		/// <summary>
		/// Reads the clipboard on each call, and returns false when OLE gives back no data object.
		/// </summary>
		public static bool QueryClipboardFormat (string format)
		{
			var bundle = FromClipboard ();
			return bundle != null && bundle.QueryFormat (format);
		}

		public void SetClipboard ()
		{
			SetClipboardImpl ();
		}

        public bool QueryFormat (string format)
        {
            return items.Any (i => i.Format2 == format);
        }

        /// <summary>
        /// Returns the first matching stored object unchanged, with no conversion, or null if no
        /// entry has that format.
        /// </summary>
        public object GetData (Type type, string format)
        {
            var item = items.FirstOrDefault (i => i.Format2 == format);
            return item?.Data;
        }

        public void Dispose ()
        {
            // Only data objects that implement IDisposable are disposed. The list is then emptied,
            // so QueryFormat returns false afterwards.
            items.Select (i => (object)i.Data).OfType<IDisposable> ().ForEach (d => d.Dispose ());
            items.Clear ();
        }

        void InitComObject ()
        {
            obj = new DataObjectAdapter (this);
        }

        static IDataBundle FromClipboardImpl ()
        {
            Win32.OleGetClipboard (out IDataObject obj);
            // A null object means the clipboard offered nothing, and callers get null rather than
            // an empty bundle.
            if (obj == null) {
                return null;
            }

            return FromDataObject (obj);
        }

        void SetClipboardImpl ()
        {
            Win32.OleSetClipboard (obj);
            // Flushing makes OLE pull each offered format through the adapter's GetData at once,
            // so the clipboard content no longer depends on this live object.
            Win32.OleFlushClipboard ();
        }

        public static IDataBundle FromDataObject (IDataObject o)
        {
            if (o == null) {
                return null;
            }
            // An object that is already a DataBundle is returned as is; any other object is
            // wrapped in a DataObjectBundle.
            return (IDataBundle)(o as DataBundle) ?? new DataObjectBundle (o);
        }

        /// <summary>
        /// Supports only format enumeration, GetData and QueryGetData. Every other IDataObject
        /// member throws NotImplementedException.
        /// </summary>
        class DataObjectAdapter : IDataObject
        {
            DataBundle st;
            
            public DataObjectAdapter (DataBundle st)
            {
                this.st = st;
            }

            IEnumFORMATETC IDataObject.EnumFormatEtc (DATADIR dwDirection)
            {
                // Only enumeration of formats the source can give is supported.
                if (dwDirection != DATADIR.DATADIR_GET) {
                    throw new NotImplementedException ();
                }
                return new FormatEnumerator (st);
            }

            void IDataObject.GetData (ref FORMATETC formatetc, out STGMEDIUM medium)
            {
                if (formatetc.dwAspect != DVASPECT.DVASPECT_CONTENT) {
                    Marshal.ThrowExceptionForHR (DV_E_DVASPECT);
                }
                if (formatetc.tymed != TYMED.TYMED_HGLOBAL) {
                    Marshal.ThrowExceptionForHR (DV_E_TYMED);
                }
                
                // The mask reads the short cfFormat as unsigned 16 bits. For example, a registered
                // id stored as -16383 becomes 49153 and can then equal the id from GetFormatId.
                int idx = formatetc.cfFormat & 0xffff;
                var i = st.items.FirstOrDefault (s => ClipboardFormats.GetFormatId (s.Format2) == idx);
                if (i == null) {
                    Marshal.ThrowExceptionForHR (DV_E_TYMED);
                }
                // The formatter is chosen by the object's runtime type, not by the format name. A
                // FileList has a parser but no formatter, so FindFormatter throws for it.
                var f = DataFormats.FindFormatter (i.Data.GetType ());
                var bytes = f.Format (i.Data, i.Format2);
                // With pUnkForRelease null, the receiver owns and frees the allocated block.
                medium.pUnkForRelease = null;
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = Marshal.AllocHGlobal (bytes.Length);
                Marshal.Copy (bytes, 0, medium.unionmember, bytes.Length);
            }

            int IDataObject.QueryGetData (ref FORMATETC formatetc)
            {
                if (formatetc.dwAspect != DVASPECT.DVASPECT_CONTENT) {
                    Marshal.ThrowExceptionForHR (DV_E_DVASPECT);
                }
                if (formatetc.tymed != TYMED.TYMED_HGLOBAL) {
                    Marshal.ThrowExceptionForHR (DV_E_TYMED);
                }

                int cf = formatetc.cfFormat & 0xffff;
                // The mask reads the short clipboard id as unsigned, as in GetData, so ids at
                // 0x8000 and above still match.
                var i = st.items.FirstOrDefault (s => (uint)ClipboardFormats.GetFormatId (s.Format2) == cf);
                if (i == null) {
                    Marshal.ThrowExceptionForHR (DV_E_TYMED);
                }
                return 0;
            }

            int IDataObject.DAdvise (ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
            {
                throw new NotImplementedException ();
            }

            void IDataObject.DUnadvise (int connection)
            {
                throw new NotImplementedException ();
            }

            int IDataObject.EnumDAdvise (out IEnumSTATDATA enumAdvise)
            {
                throw new NotImplementedException ();
            }

            int IDataObject.GetCanonicalFormatEtc (ref FORMATETC formatIn, out FORMATETC formatOut)
            {
                throw new NotImplementedException ();
            }

            void IDataObject.GetDataHere (ref FORMATETC formatetc, ref STGMEDIUM medium)
            {
                throw new NotImplementedException ();
            }

            void IDataObject.SetData (ref FORMATETC formatetc, ref STGMEDIUM medium, bool release)
            {
                throw new NotImplementedException ();
            }
        }

        /// <summary>
        /// A cursor over the live items list, so entries added after creation are also listed.
        /// </summary>
        class FormatEnumerator : IEnumFORMATETC
        {
            DataBundle st;
            int current;
            
            public FormatEnumerator (DataBundle st)
            {
                this.st = st;
            }

            void IEnumFORMATETC.Clone (out IEnumFORMATETC newEnum)
            {
                // The clone starts at the same position and moves independently afterwards.
                newEnum = new FormatEnumerator (st) {
                    current = current
                };
            }

            int IEnumFORMATETC.Next (int celt, FORMATETC[] rgelt, int[] pceltFetched)
            {
                if (celt == 0) {
                    return S_OK;
                }

                // pceltFetched may be null only when a single element is requested.
                if (celt > 1 && pceltFetched == null) {
                    throw new NullReferenceException ();
                }

                bool fetchedFewer = false;
                // Clamps the request to what remains. Example: with 3 items, current 2 and celt 5,
                // one FORMATETC is written, pceltFetched[0] is 1, and S_FALSE is returned.
                if (current + celt > st.items.Count) {
                    celt = st.items.Count - current;
                    fetchedFewer = true;
                }

                if (pceltFetched != null) {
                    pceltFetched[0] = celt;
                }

                for (int i = 0; i < celt; i++) {
                    // The id is truncated to its low 16 bits to fit cfFormat.
                    rgelt [i].cfFormat = (short)ClipboardFormats.GetFormatId (st.items [current].Format2);
                    rgelt [i].dwAspect = DVASPECT.DVASPECT_CONTENT;
                    rgelt [i].lindex = -1;
                    rgelt [i].ptd = IntPtr.Zero;
                    rgelt [i].tymed = TYMED.TYMED_HGLOBAL;
                    current++;
                }

                return fetchedFewer ? S_FALSE : S_OK;
            }

            int IEnumFORMATETC.Reset ()
            {
                current = 0;
                return S_OK;
            }

            int IEnumFORMATETC.Skip (int celt)
            {
                // Landing exactly on the end also returns S_FALSE. With 3 items, current 1 and
                // Skip(2), current becomes 3 and S_FALSE is returned.
                current += celt;
                if (current >= st.items.Count) {
                    current = st.items.Count;
                    return S_FALSE;
                }
                return S_OK;
            }
        }
        
        /// <summary>
        /// Whichever mouse button is down at construction ends the drag with a drop, and the other
        /// button cancels it. If neither is down, both masks stay 0, so the first QueryContinueDrag
        /// reports a drop unless Escape is pressed.
        /// </summary>
        class DropSource : Win32.IDropSource
        {
            const int MK_LBUTTON = 1;
            const int MK_RBUTTON = 2;
            const int DRAGDROP_S_DROP = 0x40100;
            const int DRAGDROP_S_CANCEL = 0x40101;
            const int DRAGDROP_S_USEDEFAULTCURSORS = 0x40102;

            int cancelButton;
            int dropButton;
            
            public DropSource ()
            {    
                if (Keyboard.IsKeyPressed (MK_LBUTTON)) {
                    dropButton = MK_LBUTTON;
                    cancelButton = MK_RBUTTON;
                } else if (Keyboard.IsKeyPressed (MK_RBUTTON)) {
                    dropButton = MK_RBUTTON;
                    cancelButton = MK_LBUTTON;
                }
            }
            
            public int QueryContinueDrag (bool escapePressed, uint keys)
            {
                if (escapePressed || ((long)keys & cancelButton) != 0) {
                    return DRAGDROP_S_CANCEL;
                } else if (((long)keys & dropButton) == 0) {
                    return DRAGDROP_S_DROP;
                } 
                // Returning 0 continues the drag while the drop button is held.
                return 0;
            }

            public int GiveFeedback (uint effect)
            {
                // Lets OLE draw its standard drag cursors for every effect.
                return DRAGDROP_S_USEDEFAULTCURSORS;
            }
        }
    }
}
