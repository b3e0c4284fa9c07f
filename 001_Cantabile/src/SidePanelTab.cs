/// <summary>
/// Side panel tab, equal to the tab's view ID (SidePanelView numbers its tabs 0 to 3).
/// </summary>
public enum SidePanelTab
{
    SetList = 1,
    Monitor = 3,
}
