/*
 * Runs the conversation screen's push-to-talk flow. Pressing the button starts a one-shot speech
 * recognition and an audio recording together. Releasing it stops the recording, waits for the
 * recognized text, uploads the audio when online, and sends the text as a message through the
 * translation service. The pending recognition task is the only state carried from press to
 * release, so a release expects an earlier press. Tapping a message bubble reads it aloud in the
 * user's preferred language, and each step reports progress through a status label updated on the
 * main thread.
 */
using HipaaTranslator.App.Data;
using HipaaTranslator.App.Models;
using HipaaTranslator.App.Services;
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.App;

public partial class ConversationPage : ContentPage
{
    private readonly TranslationService _translationService;
    private readonly ISpeechToTextService _speechToText;
    private readonly ITextToSpeechService _textToSpeech;
    private readonly AudioRecorderService _audioRecorder;
    private readonly OfflineStorageService _offlineStorage;
    private readonly UserProfileService _settingsService;

    private bool _isPushToTalkActive;
    /// <summary>
    /// Set by the press handler and awaited by the release handler, so the recognition keeps
    /// running between the two events.
    /// </summary>
    private Task<SpeechToTextResult>? _pushToTalkRecognition;

    public ConversationPage(
        TranslationService translationService, 
        ISpeechToTextService speechToText,
        ITextToSpeechService textToSpeech,
        AudioRecorderService audioRecorder,
        OfflineStorageService offlineStorage,
        UserProfileService settingsService)
    {
        // Builds the XAML-defined elements, such as StatusLabel and ChatView, that the handlers
        // below use.
        InitializeComponent();
        _translationService = translationService;
        _speechToText = speechToText;
        _textToSpeech = textToSpeech;
        _audioRecorder = audioRecorder;
        _offlineStorage = offlineStorage;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Any failure is turned into an alert and an "Offline mode" status, so no exception escapes
    /// this async void handler.
    /// </summary>
    private async void OnNewConversationClicked(object? sender, EventArgs e)
    {
        try
        {
            await _translationService.CreateConversationAsync();
            await UpdateStatusAsync("Conversation ready");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Could not start conversation: {ex.Message}", "OK");
            await UpdateStatusAsync("Offline mode");
        }
    }

    private async void OnPushToTalkPressed(object? sender, EventArgs e)
    {
        _isPushToTalkActive = true;
        // Speech is always recognized as US English here; the recipient language from settings is
        // used only for reading messages aloud. Recognition listens while the button is held.
        _pushToTalkRecognition = _speechToText.RecognizeOnceAsync("en-US", CancellationToken.None);
        await UpdateStatusAsync("Listening...");
        
        try 
        {
            // A recorder failure only shows an alert. Recognition is still running, so the release
            // handler can still send text without any audio.
            await _audioRecorder.StartRecordingAsync();
        }
        catch (Exception ex)
        {
             await DisplayAlert("Microphone Error", ex.Message, "OK");
        }
    }

    private async void OnPushToTalkReleased(object? sender, EventArgs e)
    {
        _isPushToTalkActive = false;
        // Stays null if stopping the recorder fails, which later skips both the upload and the
        // local path.
        string? recordingPath = null;
        try
        {
             recordingPath = await _audioRecorder.StopRecordingAsync();
        }
        catch (Exception ex)
        {
             await DisplayAlert("Recording Error", $"Failed to save audio: {ex.Message}", "OK");
        }

        await UpdateStatusAsync("Processing...");
        
        string? text = null;
        try
        {
            // Recognition started when the button was pressed, so it heard what was said while
            // the recorder ran.
            text = (await _pushToTalkRecognition!).Text;
        }
        catch(Exception ex)
        {
             // If cancelled or error
             await UpdateStatusAsync("Failed");
             System.Diagnostics.Debug.WriteLine($"STT Error: {ex.Message}");
             return; // Don't proceed if speech fails
        }
        
        // Empty or whitespace-only results send nothing and only update the status.
        if (!string.IsNullOrWhiteSpace(text))
        {
            string? audioUrl = null;
            
            // Upload is tried only when a recording exists and there is internet access. Offline,
            // audioUrl stays null and the recording path is kept as localPath instead.
            if (recordingPath != null && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                 try { 
                    audioUrl = await _translationService.UploadAndSaveAudioAsync(recordingPath, "User");
                    // The local file is deleted only after a successful upload; localPath below
                    // is then left empty.
                    if (File.Exists(recordingPath)) File.Delete(recordingPath);
                 } 
                 catch { /* Ignore upload failure */ }
            }
            
            // Save recording path locally for offline history, while the file is still there
            string? localPath = File.Exists(recordingPath) ? recordingPath : null;
            
            // Online with a successful upload this passes (url, null). Offline it passes (null,
            // recording path), so each message refers to its audio in one place.
            await _translationService.SendMessageAsync(text, "PushToTalk", audioUrl, localPath);
            await UpdateStatusAsync("Sent");
            // Scrolls to the newest message so the one just sent is visible.
            ChatView.ScrollTo(_translationService.Messages.LastOrDefault(), position: ScrollToPosition.End, animate: true);
        }
        else
        {
            await UpdateStatusAsync("No speech detected");
        }
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        // The "//" prefix makes this an absolute Shell route to the Settings page.
        await Shell.Current.GoToAsync("//Settings");
    }
    
    private async void OnPlayAudioTapped(object? sender, TappedEventArgs e)
    {
         // Only a Grid bound to a MessageBubble responds; any other sender is ignored and the
         // status is left unchanged.
         if (sender is Grid grid && grid.BindingContext is MessageBubble bubble)
         {
             await UpdateStatusAsync("Speaking...");
             try 
             {
                   var settings = _settingsService.Load();
                   var targetLang = settings.PreferredLanguageCode; // e.g. "es"
                   
                   // Turns the stored code into a CultureInfo whose Name is passed to the speaker,
                   // e.g. "en-us" becomes "en-US". An unknown code throws and ends in "TTS
                   // Failed".
                   var culture = new System.Globalization.CultureInfo(targetLang);
                   
                   await _textToSpeech.SpeakAsync(bubble.Content, culture.Name);
                   await UpdateStatusAsync("Ready");
             }
             catch(Exception ex)
             {
                   await UpdateStatusAsync("TTS Failed");
                   System.Diagnostics.Debug.WriteLine($"TTS Error: {ex}");
             }
         }
    }

    /// <summary>
    /// Skips the update if the label is missing. Otherwise it sets the text on the main thread, so
    /// handlers can call it from any thread.
    /// </summary>
    private async Task UpdateStatusAsync(string status)
    {
        if (StatusLabel != null)
            await MainThread.InvokeOnMainThreadAsync(() => StatusLabel.Text = status);
    }
}
