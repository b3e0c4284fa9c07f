/*
 * Supplies the program's named strings and icons as static properties. Each string property builds
 * its text on every read by putting "#" before its dotted path, so Strings.OptionsVst.Title gives
 * "#Strings.OptionsVst.Title". Each icon property goes through one shared cache, which makes a
 * single 1x1 image per name on the first request and returns that image after that.
 */
using System.Collections.Generic;
using GuiKit;

/// <summary>
/// Named resources of the program: strings and icons.
/// The program's own text and images are not part of this source tree, so each string answers
/// with text made from its name alone (the same name always gives the same text) and each icon
/// is a blank transparent placeholder.
/// </summary>
public static class Resources
{
    /// <summary>
    /// Cache of placeholder images keyed by property name. Entries are never removed, so it keeps
    /// one image for each distinct name for the life of the process.
    /// </summary>
    static readonly Dictionary<string, Image> s_images = new Dictionary<string, Image>();

    static string Text(string name)
    {
        // Nothing is cached here, so every read builds a new but equal string.
        return "#" + name;
    }

    static Image Blank(string name)
    {
        // The lock covers both the lookup and the insert. Two callers asking for the same name at
        // once then get one image, instead of each making its own.
        lock (s_images)
        {
            Image image;
            // On the first request, a 1x1 bitmap in the platform color format is wrapped and
            // stored. Later requests return that same instance, so two reads of one icon compare
            // equal by reference.
            if (!s_images.TryGetValue(name, out image))
                s_images[name] = image = new Image(new Bitmap(1, 1, ColorFormat.Platform));
            return image;
        }
    }

    /// <summary>
    /// Each icon property passes its own name to Blank on every read.
    /// </summary>
    public static Image icons_pin_png => Blank("icons_pin_png");
    public static Image icons_pin_pressed_png => Blank("icons_pin_pressed_png");
    public static Image icons_pin_unlocked_png => Blank("icons_pin_unlocked_png");
    public static Image icons_pin_unlocked_pressed_png => Blank("icons_pin_unlocked_pressed_png");

    public static class Strings
    {
        /// <summary>
        /// Each string property passes its full dotted path, nested class included. Two texts with
        /// the same last part in different groups therefore stay distinct.
        /// </summary>
        public static string Menus_Song_CreateSong => Text("Strings.Menus_Song_CreateSong");
        public static class Choices
        {
            public static string DefaultBufferSize => Text("Strings.Choices.DefaultBufferSize");
        }
        public static class OptionsVst
        {
            public static string BrowseFolderPromptPresets => Text("Strings.OptionsVst.BrowseFolderPromptPresets");
            public static string BrowseFolderPromptVst => Text("Strings.OptionsVst.BrowseFolderPromptVst");
            public static string PathLabel => Text("Strings.OptionsVst.PathLabel");
            public static string PluginsHeader => Text("Strings.OptionsVst.PluginsHeader");
            public static string PresetsHeader => Text("Strings.OptionsVst.PresetsHeader");
            public static string PresetsLabel => Text("Strings.OptionsVst.PresetsLabel");
            public static string ScanOnStartLabel => Text("Strings.OptionsVst.ScanOnStartLabel");
            public static string Title => Text("Strings.OptionsVst.Title");
        }
        public static class SetFrameRate
        {
            public static string DialogTitle => Text("Strings.SetFrameRate.DialogTitle");
            public static string FrameRateLabel => Text("Strings.SetFrameRate.FrameRateLabel");
            public static string UseDefault => Text("Strings.SetFrameRate.UseDefault");
            public static string UseLabel => Text("Strings.SetFrameRate.UseLabel");
            public static string UseSpecific => Text("Strings.SetFrameRate.UseSpecific");
        }
        public static class SettingsPublisher
        {
            public static string InfoKind => Text("Strings.SettingsPublisher.InfoKind");
            public static string InfoName => Text("Strings.SettingsPublisher.InfoName");
            public static string StateChangedMessage => Text("Strings.SettingsPublisher.StateChangedMessage");
        }
        public static class SharedButtonLabels
        {
            public static string Browse => Text("Strings.SharedButtonLabels.Browse");
        }
        public static class SharedHeaderFooters
        {
            public static string TipHeader => Text("Strings.SharedHeaderFooters.TipHeader");
        }
        public static class ValueSlider
        {
            public static string DecibelFormat => Text("Strings.ValueSlider.DecibelFormat");
            public static string DecibelNumberFormat => Text("Strings.ValueSlider.DecibelNumberFormat");
            public static string GainUnit => Text("Strings.ValueSlider.GainUnit");
        }
    }
}
