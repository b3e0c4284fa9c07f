using GuiKit;

/// <summary>
/// The program's images. They are not part of this source tree, so each is a blank transparent
/// placeholder (the same one every time).
/// </summary>
static class Graphics
{
    static Image s_levelgraphBg, s_levelgraphBgTicked;

    static Image Blank() => new Image(new Bitmap(1, 1, ColorFormat.Platform));

    public static Image levelgraph_bg => s_levelgraphBg ??= Blank();
    public static Image levelgraph_bg_ticked => s_levelgraphBgTicked ??= Blank();
}
