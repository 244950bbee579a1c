using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// One spoken turn: what was said (Source), its English pivot (Canonical) and the listener's
/// translation.
/// </summary>
public sealed record UtterancePayload(
    string Canonical,
    string Translated,
    string Source,
    string SourceLang,
    string TargetLang,
    string SpeechLocale,
    SessionRole SpeakerRole,
    DateTimeOffset SpokeUtc);

/// <summary>
/// A role's chosen language; Kind tells it apart from an utterance after decryption.
/// </summary>
public sealed record LanguagePreferencePayload(
    string Kind,
    SessionRole Role,
    string LanguageCode,
    string SpeechLocale,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// A role's microphone readiness and output volume, published so the partner can show them.
/// </summary>
public sealed record DeviceStatusPayload(
    string Kind,
    SessionRole Role,
    bool MicReady,
    int? VolumePercent,
    DateTimeOffset UpdatedUtc);
