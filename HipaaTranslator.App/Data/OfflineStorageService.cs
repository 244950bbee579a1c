namespace HipaaTranslator.App.Data;

/// <summary>
/// Offline history of the earlier push-to-talk chat view. That view keeps its recordings on disk
/// itself and calls nothing here.
/// </summary>
public sealed class OfflineStorageService;
