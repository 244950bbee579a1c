namespace HipaaTranslator.App.Services;

/// <summary>
/// Push-to-talk recording for the earlier chat view: one recording file at a time in the cache
/// folder.
/// </summary>
public sealed class AudioRecorderService
{
    private string? _recordingPath;

    public Task StartRecordingAsync()
    {
        if (_recordingPath is not null)
        {
            throw new InvalidOperationException("A recording is already running.");
        }

        _recordingPath = Path.Combine(FileSystem.CacheDirectory, $"recording-{Guid.NewGuid():N}.wav");
        File.Create(_recordingPath).Dispose();
        return Task.CompletedTask;
    }

    public Task<string> StopRecordingAsync()
    {
        var path = _recordingPath ?? throw new InvalidOperationException("No recording is running.");
        _recordingPath = null;
        return Task.FromResult(path);
    }
}
