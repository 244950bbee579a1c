/*
 * Names of the icons the app's interface can display.
 */
namespace HipaaTranslator.App.UI.Icons;

public enum AppIcon
{
    Chat,
    Send,
    Attach,
    Emoji,
    More,
    Search,
    Profile,
    Settings,
    Microphone,
    Stop,
    Speaker,
    Refresh,
    Language,
    Save,
    EndSession,
}
