namespace HipaaTranslator.App;

/// <summary>
/// Whether the app is in the foreground, as the app lifecycle last reported it.
/// </summary>
public sealed class AppActivityState
{
    public bool IsForeground { get; private set; }

    public void SetForeground(bool isForeground)
    {
        IsForeground = isForeground;
    }
}
