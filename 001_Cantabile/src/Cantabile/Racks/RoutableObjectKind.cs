/*
 * Kinds of object that can be routed; None is 0, the default.
 */
namespace Cantabile.Racks
{
    public enum RoutableObjectKind
    {
        None,
        InputPortProvider,
        OutputPortProvider,
        Plugin,
        MediaPlayer,
        RackHost,
    }
}
