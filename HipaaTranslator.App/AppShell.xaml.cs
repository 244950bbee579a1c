namespace HipaaTranslator.App;

/// <summary>
/// Application shell for HIPAA Translator using Shell navigation.
/// </summary>
public partial class AppShell : Shell
{
    /// <summary>
    /// Initializes the shell.
    /// </summary>
    public AppShell()
    {
        // Loads AppShell.xaml into this shell; it must run before shell items or routes are used.
        InitializeComponent();
    }

}

/// <summary>
/// Transcript row for patient/provider display and TTS.
/// Rows are copies of the session messages, so editing a row never changes the stored message.
/// </summary>
public sealed record TranscriptRow(
    string Header,
    string Canonical,
    string Translated,
    string Source,
    string SpeakText,
    string SpeakLocale)
{
    public TranscriptRow()
        : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
    {
    }

    public string Id { get; init; } = "";
}
