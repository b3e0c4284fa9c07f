/*
 * Menu item captioned with a playlist item's name, which keeps that item so handlers can fetch it
 * with GetMapping.
 */
using GuiKit;

public sealed class MappingMenuItem : MenuItem
{
    PlaylistItem m_mapping;

    public MappingMenuItem(PlaylistItem mapping) : base(mapping.GetName(), null)
    {
        m_mapping = mapping;
    }

    public PlaylistItem GetMapping()
    {
        return m_mapping;
    }
}
