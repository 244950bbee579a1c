/*
 * Keeps the chat view's messages and copies recordings into the app data audio folder. The
 * returned file URI can then go with the text into SendMessageAsync, which appends a bubble.
 * Nothing here translates or calls a server.
 */
using System.Collections.ObjectModel;
using HipaaTranslator.App.Models;

namespace HipaaTranslator.App.Services;

/// <summary>
/// Conversation state of the earlier push-to-talk chat view: its messages in send order, with
/// recordings saved under the app data folder.
/// </summary>
public sealed class TranslationService
{
    public ObservableCollection<MessageBubble> Messages { get; } = [];

    public Task CreateConversationAsync()
    {
        Messages.Clear();
        return Task.CompletedTask;
    }

    public async Task<string?> UploadAndSaveAudioAsync(string recordingPath, string speaker)
    {
        var folder = Path.Combine(FileSystem.AppDataDirectory, "audio");
        Directory.CreateDirectory(folder);
        // The speaker name plus a new Guid keeps each copy's name unique, and the recording's
        // extension, e.g. .wav, is kept.
        var target = Path.Combine(folder, $"{speaker}-{Guid.NewGuid():N}{Path.GetExtension(recordingPath)}");
        await using (var source = File.OpenRead(recordingPath))
        await using (var copy = File.Create(target))
        {
            await source.CopyToAsync(copy);
        }

        return new Uri(target).AbsoluteUri;
    }

    public Task SendMessageAsync(string text, string source, string? audioUrl, string? localPath)
    {
        Messages.Add(new MessageBubble(text, source, audioUrl, localPath));
        return Task.CompletedTask;
    }
}
