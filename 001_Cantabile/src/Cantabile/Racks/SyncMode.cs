/*
 * Sync roles: none, master, or a slave following real or musical time.
 */
namespace Cantabile.Racks
{
    public enum SyncMode
    {
        None,
        Master,
        SlaveRealtime,
        SlaveMusicalTime,
    }
}
