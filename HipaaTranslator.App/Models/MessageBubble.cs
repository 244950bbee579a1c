namespace HipaaTranslator.App.Models;

/// <summary>
/// One sent message in the earlier push-to-talk chat view.
/// </summary>
public sealed record MessageBubble(string Content, string Source, string? AudioUrl, string? LocalAudioPath);

/// <summary>
/// One stored session message as the earlier single-list view shows it.
/// </summary>
public sealed record SessionMessage(string Id, string Header, string Canonical, string Translated);
