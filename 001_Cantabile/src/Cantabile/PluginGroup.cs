/*
 * Plugin list groupings with explicit values 0 to 10; LastUsed is the zero default.
 */
namespace Cantabile
{
    public enum PluginGroup
    {
        LastUsed = 0,
        SearchResults = 1,
        Favourites = 2,
        Hidden = 3,
        Recent = 4,
        AllPlugins = 5,
        Instruments = 6,
        Effects = 7,
        Other = 8,
        Presets = 9,
        ByFolder = 10,
    }
}
