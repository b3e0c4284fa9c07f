namespace Cantabile.Core
{
    // Enum used to store state time sync mode in the racks
    enum TimeSyncMode
    {
        Realtime,
        Musical,
    }
}
