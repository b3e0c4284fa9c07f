/// <summary>
/// Mode of the quick controller: passive (idle, the default), active (typing a command) or
/// captive (text input for a caller). The transport bar names the same modes Normal, Expanded
/// and History, the set-list panel names passive None.
/// </summary>
public enum QuickControllerAction
{
    Passive = 0,
    None = Passive,
    Normal = Passive,
    Active = 1,
    Expanded = Active,
    Captive = 2,
    History = Captive,
}
