/*
 * Typed wrapper over GetData. A missing format yields null, which throws when T is a value type.
 */
using System.Runtime.InteropServices;

namespace GuiKit.DataTransfer
{
    [ComVisible (false)]
    public static class IDataBundleExtensions
    {
        public static T GetData<T> (this IDataBundle This, string format)
        {
            return (T)This.GetData (typeof (T), format);
        }
    }
}
