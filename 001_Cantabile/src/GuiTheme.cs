using System;
using System.IO;
using System.Reflection;
using System.Text;
using GuiKit;

internal static class GuiTheme
{
    /// <summary>
    /// Resource pack opened by Initialize. LoadColors, OpenResourceStream and ResourceExists all
    /// read it, so each of them depends on Initialize having assigned it first.
    /// </summary>
    static ResourcePack _resources;

    // Colors
    public static Color ActiveTitleColor;
    public static Color InactiveTitleColor;
    public static Color HoverColor;
    public static Color PressedColor;
    public static Color FocusBorderColor;
    public static Color DisabledTextColor;
    public static Color SelectionColor;
    public static Color SelectionTextColor;
    public static Color ButtonFaceColor;
    public static Color PanelColor;
    public static Color SuccessColor;
    public static Color HighlightColor;
    public static Color ErrorColor;
    public static Color WarningColor;
    public static Color TextColor;
    public static Color LinkColor;
    public static Color SeparatorColor;
    public static Color ScrollTrackColor;
    public static Color CaretColor;
    public static Color ToolbarColor;
    public static Color GridLineColor;
    public static Color TooltipColor;
    public static Color BackdropColor;
    public static Color OverlayColor;
    public static Color ShadowColor;
    public static Color MenuColor;
    public static Color MenuTextColor;
    public static Color ListAltColor;
    public static Color ProgressColor;
    public static Color ProgressTrackColor;
    public static Color IconColor;
    public static Color HeaderColor;
    public static Color NodeColor;
    public static Color SplitterColor;
    public static Color ShadowTintColor;
    public static Color CheckmarkColor;
    public static Color FrameColor;
    public static Color ClearColor;
    public static Color TransparentColor;
    /// <summary>
    /// These two are drawables rather than colors. LoadColors builds each one as a gradient from
    /// two keyed colors and reuses both in the list row background.
    /// </summary>
    public static IDrawable SelectedRowGradient;
    public static IDrawable HoverRowGradient;
    public static Color GlyphColor;
    public static Color LightGlyphColor;
    public static Color ChipColor;
    public static Color ChipTextColor;
    public static Color BadgeColor;
    public static Color AccentBarColor;
    public static Color InfoColor;

    /// <summary>
    /// These stay placeholders until LoadColors replaces them from the pack's primary-font,
    /// symbol-font and mono-font strings.
    /// </summary>
    public static string SymbolFontFamily = "Sans";
    public static string PrimaryFontFamily = "Sans";
    public static string MonoFontFamily = "Sans";

    /// <summary>
    /// Each array holds fifteen entries, which LoadColors fills at indexes 0 to 14. The swatch loop
    /// is bounded by ControlStateImages.Length and reads ControlStateFrameColors at the same index,
    /// so all three arrays must keep the same size.
    /// </summary>
    public static Color[] ControlStateColors = new Color[15];
    public static Color[] ControlStateFrameColors = new Color[15];
    public static NineSliceImage[] ControlStateImages = new NineSliceImage[15];

    public static string FontResourceName = "Cantabile.Resources.dll";

    /// <summary>
    /// These fonts are built during type initialization from GetDefaultFontName, so they never pick
    /// up the font families loaded later by LoadColors. Only the point size and bold flag differ
    /// between them.
    /// </summary>
    public static Font DefaultFont = new Font(GetDefaultFontName(), 12, false);
    public static Font SmallFont = new Font(GetDefaultFontName(), 10, false);
    public static Font MediumFont = new Font(GetDefaultFontName(), 11, false);
    public static Font BoldFont = new Font(GetDefaultFontName(), 12, true);
    public static Font HeadingFont = new Font(GetDefaultFontName(), 15, true);
    public static Font TitleFont = new Font(GetDefaultFontName(), 18, true);
    public static Font LargeTitleFont = new Font(GetDefaultFontName(), 32, true);

    /// <summary>
    /// The insets mark the border of each image that is kept unstretched. DisabledImage and
    /// ButtonDrawable share button.9.png and differ only in the last argument.
    /// </summary>
    public static NineSliceImage InputImage = new NineSliceImage("assets://md-textbox.png", new EdgeInsets(3), 1f);
    public static NineSliceImage DisabledImage = new NineSliceImage("assets://button.9.png", new EdgeInsets(3), 0.35f);
    public static NineSliceImage PanelImage = new NineSliceImage("assets://panel.9.png", new EdgeInsets(3), 1f);
    public static NineSliceImage ButtonImage = new NineSliceImage("assets://button-face.9.png", new EdgeInsets(3), 1f);
    public static IDrawable ButtonDrawable = new NineSliceImage("assets://button.9.png", new EdgeInsets(3), 1f);
    public static IDrawable LargeFrameDrawable = new NineSliceImage("assets://frame.9.png", new EdgeInsets(5), 1f);
    public static IDrawable HighlightDrawable = new NineSliceImage("assets://highlight.9.png", new EdgeInsets(5), 1f);

    /// <summary>
    /// The horizontal track keeps 25 units at each end and 1 at the top and bottom, and the
    /// vertical variant swaps the axes. BorderColor is left unset here and is filled in later by
    /// LoadColors.
    /// </summary>
    public static GuiKit.Composited.ScrollbarAppearance HorizontalScrollbar = new GuiKit.Composited.ScrollbarAppearance
    {
        Track = new NineSliceImage("assets://hscroll-track.9.png", new EdgeInsets(1, 25, 1, 25), 1f),
        Thumb = new NineSliceImage("assets://hscroll-thumb.9.png", new EdgeInsets(1, 10, 1, 10), 1f),
        Border = true,
    };

    public static GuiKit.Composited.ScrollbarAppearance VerticalScrollbar = new GuiKit.Composited.ScrollbarAppearance
    {
        Track = new NineSliceImage("assets://vscroll-track.9.png", new EdgeInsets(25, 1, 25, 1), 1f),
        Thumb = new NineSliceImage("assets://vscroll-thumb.9.png", new EdgeInsets(10, 1, 10, 1), 1f),
        Border = true,
    };

    /// <summary>
    /// Returns false instead of throwing when the pack can't be opened or any color step fails. In
    /// that case the message is shown to the user and the view layer's default fonts are not set.
    /// </summary>
    public static bool Initialize(string pluginDirectory)
    {
        // These rendering flags are set before the try block, so they take effect even when
        // loading fails.
        GuiKit.Font.EnableLcdRender = false;
        GuiKit.Font.EnableAntiAlias = true;

        try 
        {
            // The pack must exist before the hooks are installed, because both hooks read
            // _resources on every lookup.
            _resources = new ResourcePack(pluginDirectory);
            ResourceManager.OpenResourceStream = OpenResourceStream;
            ResourceManager.DoesResourceExist = ResourceExists;

            // Reads every theme value from _resources. An exception thrown here is caught by the
            // handler below.
            LoadColors();

            // Hands the statically built fonts to the view layer as its defaults. These use the
            // platform family from GetDefaultFontName, not PrimaryFontFamily.
            GuiKit.Composited.View.DefaultBoldFont = BoldFont;
            GuiKit.Composited.View.DefaultFont = DefaultFont;

            return true;
        }
        catch (Exception x)
        {
            MessageBox.Error($"Failed to load resources assembly:\n{x.Message}");
            return false;
        }
    }

    /// <summary>
    /// Assigns every theme value from the pack. Each GetColor call pairs a key with a literal
    /// default. Order matters in one place: ButtonFaceColor and both row gradients must be assigned
    /// before the list row background is built from them.
    /// </summary>
    static void LoadColors()
    {
        ActiveTitleColor = _resources.GetColor("active-title", 0xFFE8E8E8);
        InactiveTitleColor = _resources.GetColor("inactive-title", 0xFFB9B9B9);
        HoverColor = _resources.GetColor("hover", 0xFFF0F0F0);
        PressedColor = _resources.GetColor("pressed", 0xFFE0E0E0);
        FocusBorderColor = _resources.GetColor("focus-border", 0xFF777777);
        DisabledTextColor = _resources.GetColor("disabled-text", 0xFF888888);
        SelectionColor = _resources.GetColor("selection", 0xFFD6D6D6);
        SelectionTextColor = _resources.GetColor("selection-text", 0xFFC5C5C5);
        ButtonFaceColor = _resources.GetColor("button-face", 0xFFF0EBE8);
        PanelColor = _resources.GetColor("panel", 0xFFEDE4DF);
        SuccessColor = _resources.GetColor("success", 0xFF404040);
        ErrorColor = _resources.GetColor("error", 0xFF808080);
        HighlightColor = _resources.GetColor("highlight", 0xFFFFFF00);
        WarningColor = _resources.GetColor("warning", 0xFF808080);
        TextColor = _resources.GetColor("text", 0xFFF8F8F8);
        LinkColor = _resources.GetColor("link", 0xFFFFFFFF);
        SeparatorColor = _resources.GetColor("separator", 0xFF909090);
        // Both scrollbars read the same scrollbar-border key, so they always share a border color.
        HorizontalScrollbar.BorderColor = _resources.GetColor("scrollbar-border", 0xFF777777);
        VerticalScrollbar.BorderColor = _resources.GetColor("scrollbar-border", 0xFF777777);
        ScrollTrackColor = _resources.GetColor("scroll-track", 0xFFDEDEDE);
        CaretColor = _resources.GetColor("caret", 0xFFFFFFFF);
        GridLineColor = _resources.GetColor("grid-line", 0xFF404040);
        TooltipColor = _resources.GetColor("tooltip", 0xFFF18004);
        BackdropColor = _resources.GetColor("backdrop", 0xFFFFFFFF);
        OverlayColor = _resources.GetColor("overlay", 0xFFFFFFFF);
        ShadowColor = _resources.GetColor("shadow", 0xFF000000);
        MenuColor = _resources.GetColor("menu", 0xFF404040);
        MenuTextColor = _resources.GetColor("menu-text", 0xFFFFFFFF);
        ToolbarColor = _resources.GetColor("toolbar", 0xFF404040);
        ListAltColor = _resources.GetColor("list-alt", 0xFFB0B0B0);
        ProgressColor = _resources.GetColor("progress", 0xFF808080);
        ProgressTrackColor = _resources.GetColor("progress-track", 0xFFFFFFFF);
        IconColor = _resources.GetColor("icon", 0xFF404040);
        HeaderColor = _resources.GetColor("header", 0xFFF0EBE8);
        NodeColor = _resources.GetColor("node", 0xFF404040);
        GlyphColor = _resources.GetColor("glyph", 0xFF404040);
        LightGlyphColor = _resources.GetColor("light-glyph", 0xFFFFFFFF);
        ChipColor = _resources.GetColor("chip", 0xFF808080);
        ChipTextColor = _resources.GetColor("chip-text", 0xFF808080);
        BadgeColor = _resources.GetColor("badge", 0xFFFFFFFF);
        AccentBarColor = _resources.GetColor("accent-bar", 0xFF00A5FF);
        InfoColor = _resources.GetColor("info", 0xFF21170E);
        SplitterColor = _resources.GetColor("splitter", 0xFF0000FF);
        ShadowTintColor = _resources.GetColor("shadow-tint", 0x0FF00000);
        CheckmarkColor = _resources.GetColor("checkmark", 0xFFFFFFFF);
        FrameColor = _resources.GetColor("frame", 0xFFFFFFFF);
        ClearColor = _resources.GetColor("clear", 0xFFFFFFFF);
        TransparentColor = _resources.GetColor("transparent", 0x00000000);

        // Each gradient reads its top and bottom colors under separate keys, so a theme can
        // override either end on its own.
        SelectedRowGradient = new Gradient(_resources.GetColor("selected-row-top", 0xFFF58C05), _resources.GetColor("selected-row-bottom", 0xFFE65D01), true);
        HoverRowGradient = new Gradient(_resources.GetColor("hover-row-top", 0xFFFFFFFF), _resources.GetColor("hover-row-bottom", 0xFFD3D3D3), true);

        // Replaces the list view's shared default row background. Selected rows that are pressed
        // or hovered get SelectedRowGradient, while unselected rows that are pressed or hovered
        // get HoverRowGradient. The last option is built from ButtonFaceColor alone and takes no
        // state arguments.
        GuiKit.Composited.ListViewRow.DefaultBackground = new SelectDrawable(new[]
        {
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Pressed, ControlState.Selected | ControlState.Pressed, SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Hover, ControlState.Selected | ControlState.Hover, SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, HoverRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.Hover, ControlState.Hover, HoverRowGradient),
            new StyleSelector<IDrawable>.Option(ButtonFaceColor),
        });

        // Entries are positional: entry i here pairs with ControlStateFrameColors[i] and
        // ControlStateImages[i]. The keys are looked up exactly as written, spaces included.
        ControlStateColors[0] =  _resources.GetColor("White"            , 0x00000000);
        ControlStateColors[1] =  _resources.GetColor("Blue"             , 0xFF0000FF);
        ControlStateColors[2] =  _resources.GetColor("Dark Blue"        , 0xFF000080);
        ControlStateColors[3] =  _resources.GetColor("Green"            , 0xFF008000);
        ControlStateColors[4] =  _resources.GetColor("Dark Green"       , 0xFF00FF00);
        ControlStateColors[5] =  _resources.GetColor("Red"              , 0xFFFF0000);
        ControlStateColors[6] =  _resources.GetColor("Dark Red"         , 0xFF800000);
        ControlStateColors[7] =  _resources.GetColor("Cyan"             , 0xFF00FFFF);
        ControlStateColors[8] =  _resources.GetColor("Dark Cyan"        , 0xFF008080);
        ControlStateColors[9] =  _resources.GetColor("Magenta"          , 0xFFFF00FF);
        ControlStateColors[10] = _resources.GetColor("Dark Magenta"     , 0xFF800080);
        ControlStateColors[11] = _resources.GetColor("Yellow"           , 0xFFFFFF00);
        ControlStateColors[12] = _resources.GetColor("Dark Yellow"      , 0xFF808000);
        ControlStateColors[13] = _resources.GetColor("Light Blue"       , 0xFF0080FF);
        ControlStateColors[14] = _resources.GetColor("Dark Cyan"        , 0xFF004080);

        // Frame colors use keys prefixed with Alt. Only entries 1 to 14 feed the swatch images
        // below.
        ControlStateFrameColors[0] =  _resources.GetColor("Alt.Transparent" , 0x00000000);
        ControlStateFrameColors[1] =  _resources.GetColor("Alt.White"       , 0xFF0000FF);
        ControlStateFrameColors[2] =  _resources.GetColor("Alt.Blue"        , 0xFF000080);
        ControlStateFrameColors[3] =  _resources.GetColor("Alt.Dark Blue"   , 0xFF008000);
        ControlStateFrameColors[4] =  _resources.GetColor("Alt.Green"       , 0xFF00FF00);
        ControlStateFrameColors[5] =  _resources.GetColor("Alt.Dark Green"  , 0xFFFF0000);
        ControlStateFrameColors[6] =  _resources.GetColor("Alt.Red"         , 0xFF800000);
        ControlStateFrameColors[7] =  _resources.GetColor("Alt.Dark Red"    , 0xFF00FFFF);
        ControlStateFrameColors[8] =  _resources.GetColor("Alt.Cyan"        , 0xFF008080);
        ControlStateFrameColors[9] =  _resources.GetColor("Alt.Dark Cyan"   , 0xFFFF00FF);
        ControlStateFrameColors[10] = _resources.GetColor("Alt.Magenta"     , 0xFF800080);
        ControlStateFrameColors[11] = _resources.GetColor("Alt.Dark Magenta", 0xFFFFFF00);
        ControlStateFrameColors[12] = _resources.GetColor("Alt.Yellow"      , 0xFF808000);
        ControlStateFrameColors[13] = _resources.GetColor("Alt.Dark Yellow" , 0xFF0080FF);
        ControlStateFrameColors[14] = _resources.GetColor("Alt.Light Blue"  , 0xFF004080);

        // A single source swatch is recolored once per entry, so all fifteen images share its
        // 3,1,3,1 insets.
        var swatchBorder = new NineSliceImage("assets://swatch.9.png", new EdgeInsets(3, 1, 3, 1), 1);
        for (int i=0; i<ControlStateImages.Length; i++)
        {
            // Entry 0 ignores ControlStateFrameColors[0] and uses a fixed color instead. Any other
            // index uses its own frame color; for example, i = 3 recolors the swatch with
            // ControlStateFrameColors[3].
            if (i == 0)
            {
                ControlStateImages[0] = swatchBorder.Recolor(Color.FromABGR(0xFF404040));
            }
            else
            {
                ControlStateImages[i] = swatchBorder.Recolor(ControlStateFrameColors[i]);
            }
        }

        // These replace the initial placeholders, and each keeps its placeholder value as the
        // default when its key is looked up.
        PrimaryFontFamily = _resources.GetString("primary-font", "Sans");
        SymbolFontFamily = _resources.GetString("symbol-font", "Sans");
        MonoFontFamily = _resources.GetString("mono-font", "Sans");
    }

    /// <summary>
    /// Returns a font appropriate for the current platform
    /// </summary>
    public static string GetDefaultFontName()
    {
        // The choice depends only on whether the platform is Windows, so every other platform gets
        // the same family.
        if (!Platform.IsWindows)
        {
            return "Lucida Grande";
        }

        return "Segoe UI";
    }


    /// <summary>
    /// Returns a new 100 by 4 view on each call, filled with AccentBarColor as it is at that
    /// moment. Before Initialize, that field still holds its unassigned default.
    /// </summary>
    public static GuiKit.Composited.View CreateDivider()
    {
        return new GuiKit.Composited.View()
        {
            Width = 100,
            Height = 4,
            Background = AccentBarColor,
        };
    }

    static Stream OpenResourceStream(Assembly assembly, string name)
    {
        Stream stream = null;
        if (name.StartsWith("package://"))
            stream = _resources.OpenStream(name.Substring(10));

        if (stream == null)
            stream = ResourceManager.OpenDefaultResourceStream(assembly, name);

        if (stream == null && name.EndsWith(".png"))
            stream = ResourceManager.OpenDefaultResourceStream(assembly, "missing.png");

        return stream;
    }

    static bool ResourceExists(Assembly assembly, string name)
    {
        if (name.StartsWith("package://"))
        {
            using (var packStream = _resources.OpenStream(name.Substring(10)))
            {
                if (packStream != null)
                    return true;
            }
        }

        using (var defaultStream = ResourceManager.OpenDefaultResourceStream(assembly, name))
        {
            return defaultStream != null;
        }
    }
}
