/// <summary>
/// Windows virtual-key codes the panels test key events and key states against.
/// </summary>
public enum VKey
{
    Return = 0x0D,
    Control = 0x11,
}
