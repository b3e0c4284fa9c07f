/*
 * A distinct string-list type under which parsed file names are registered.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit.DataTransfer
{
    [ComVisible (false)]
    public class FileList : List<string>
    {
    }
}
