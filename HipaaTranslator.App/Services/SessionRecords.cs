using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App.Services;

public sealed record LanguageOption(string Title, string SpeechLocale, string LangCode);

/// <summary>
/// What this device chose for one session: mode, whether the languages are fixed, and its name.
/// </summary>
public sealed record SessionFlowState(
    Guid SessionId,
    Guid ParticipantId,
    SessionMode Mode,
    bool LanguageLocked,
    string ProviderLanguage,
    string PatientLanguage,
    string LocalDisplayName,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// A session this device took part in, as listed on the main page; EndedUtc moves it to history.
/// </summary>
public sealed record SessionRosterEntry(
    Guid SessionId,
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string Title,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? EndedUtc,
    SessionMode Mode);

public sealed record SessionTranscriptSnapshot(
    long Seq,
    DateTimeOffset SpokeUtc,
    string SpeakerRole,
    string SourceText,
    string TranslatedText,
    string SourceLanguage,
    string TargetLanguage);

/// <summary>
/// No voice preference saved yet counts as the AI voice, the first choice.
/// </summary>
public sealed record UserProfile(
    string DisplayName,
    string PreferredLanguageCode,
    TextToSpeechPreference? TextToSpeechPreference,
    DateTimeOffset? UpdatedUtc);
