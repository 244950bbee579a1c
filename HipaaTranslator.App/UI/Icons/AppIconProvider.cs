/*
 * Maps each app icon to a Material Symbols ligature name and puts it on a button, choosing the
 * filled or outlined font by variant; the font draws that word as the icon glyph.
 */
namespace HipaaTranslator.App.UI.Icons;

/// <summary>
/// Shows an icon on a button as a Material Symbols ligature; the filled variant uses the filled
/// font.
/// </summary>
public static class AppIconProvider
{
    private static readonly Dictionary<AppIcon, string> Glyphs = new()
    {
        [AppIcon.Chat] = "chat",
        [AppIcon.Send] = "send",
        [AppIcon.Attach] = "attach_file",
        [AppIcon.Emoji] = "mood",
        [AppIcon.More] = "more_vert",
        [AppIcon.Search] = "search",
        [AppIcon.Profile] = "person",
        [AppIcon.Settings] = "settings",
        [AppIcon.Microphone] = "mic",
        [AppIcon.Stop] = "stop",
        [AppIcon.Speaker] = "volume_up",
        [AppIcon.Refresh] = "refresh",
        [AppIcon.Language] = "translate",
        [AppIcon.Save] = "save",
        [AppIcon.EndSession] = "call_end",
    };

    public static void Apply(Button button, AppIcon icon, AppIconVariant variant)
    {
        button.FontFamily = variant == AppIconVariant.Filled ? "MaterialSymbolsRoundedFilled" : "MaterialSymbolsRounded";
        // An icon without an entry in Glyphs makes the indexer throw KeyNotFoundException.
        button.Text = Glyphs[icon];
    }
}
