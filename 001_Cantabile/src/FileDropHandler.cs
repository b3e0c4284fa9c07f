/*
 * Accepts file drags onto a MediaPlayerRack. A drag is offered as a copy when a target is set and
 * the dragged list holds a file of nonzero kind. A drop expands the list against the rack's
 * current files and adds the resulting songs. SetDropTarget must come first: without a target,
 * enters and drops are refused.
 */
using System.Linq;
using System.Collections.Generic;
using GuiKit.DataTransfer;

public sealed class FileDropHandler : IDropHandler
{
    private MediaPlayerRack dropTarget;
    public FileDropHandler()
    {
    }
    public MediaPlayerRack GetDropTarget()
    {
        return (dropTarget);
    }
    public void SetDropTarget(MediaPlayerRack target)
    {
        dropTarget = target;
    }
    public DragAction OnDragEnter(IDragOperation operation)
    {
        if (GetDropTarget() != null && operation.DataBundle.QueryFormat(DataBundle.Format.FileList))
        {
            FileList files = operation.DataBundle.GetData<FileList>(DataBundle.Format.FileList);
            // One matching file is enough: a list of one nonzero-kind file among unknown ones
            // still gives Copy.
            if (((IEnumerable<string>)files).Any(file => MediaPlayerRack.GetFileKind(file) != 0))
            {
                return DragAction.Copy;
            }
        }
        return DragAction.None;
    }
    public DragAction OnDragOver(IDragOperation operation)
    {
        return DragAction.Copy;
    }
    public bool OnDrop(IDragOperation operation)
    {
        if (GetDropTarget() == null)
        {
            return false;
        }
        FileList files = operation.DataBundle.GetData<FileList>(DataBundle.Format.FileList);
        // EnumerateFiles receives the rack's existing files alongside the dropped list, so the
        // songs it yields are built against what the rack already holds.
        IEnumerable<SongSettings> songs = MediaPlayerRack.EnumerateFiles(GetDropTarget(), GetDropTarget().GetFiles(), files);
        GetDropTarget().AddFiles(songs);
        return true;
    }
    public void OnDragLeave()
    {
    }
}
