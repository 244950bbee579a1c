/*
 * Option sets for session device layout and text-to-speech engine.
 */
namespace HipaaTranslator.App.Services;

public enum SessionMode
{
    SharedDevice,
    TwoDevice,
}

public enum TextToSpeechPreference
{
    Ai,
    Native,
}
