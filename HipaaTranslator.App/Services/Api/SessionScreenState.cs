/*
 * Holds one flag recording whether the session screen is visible.
 */
namespace HipaaTranslator.App.Services.Api;

public sealed class SessionScreenState
{
    public bool IsSessionScreenVisible { get; private set; }

    public void SetVisible(bool visible)
    {
        IsSessionScreenVisible = visible;
    }
}
