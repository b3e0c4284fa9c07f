/*
 * Changes a song's banked program number as an undoable action. The old number is captured at
 * construction, Apply sets the new one, Revert restores the old, and both notify the set list
 * model with ItemActionKind.Self.
 */
using System.Reflection.Emit;

internal sealed class InsertItemCommand : ReversibleAction<SetListModel>
{
    private SongEntry song;
    private int newProgram;
    private int oldProgram;

    public InsertItemCommand(SongEntry song, int program)
    {
        SetName("Add/Remove MIDI CC Channel");
        this.song = song;
        this.newProgram = program;
        // Captured here rather than in Apply, so Revert restores the value that was current when
        // the command was built.
        this.oldProgram = this.song.GetBankedProgramNumber();
    }

    public override void Apply(SetListModel ctx)
    {
        song.SetBankedProgramNumber(newProgram);
        ctx.OnSongUpdated(ItemActionKind.Self, song);
    }

    public override void Revert(SetListModel ctx)
    {
        song.SetBankedProgramNumber(oldProgram);
        ctx.OnSongUpdated(ItemActionKind.Self, song);
    }
}
