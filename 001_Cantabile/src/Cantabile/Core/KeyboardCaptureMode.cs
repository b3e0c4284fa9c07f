/*
 * Defines four keyboard capture mode values, numbered zero to three in declared order.
 */
namespace Cantabile.Core
{
    public enum KeyboardCaptureMode
    {
        Application,
        MainWindow,
        System,
        SystemCapturable
    }
}
