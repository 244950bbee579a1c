// Stand-in for the Azure Speech SDK and service: only the members HipaaTranslator.Azure calls.
// The default microphone is the text file named by SPEECH_STUB_MIC_FILE: each recognition takes its
// next line (a blank line is NoMatch, no line within five seconds is NoMatch, no file set is a
// Canceled result naming the microphone). The default speaker writes what it says to standard
// output and returns audio bytes made from the text; SPEECH_STUB_SPEAKER=off means no speaker.
using System.Text;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason
    {
        NoMatch,
        Canceled,
        RecognizedSpeech,
        SynthesizingAudioCompleted,
    }

    public enum CancellationReason
    {
        Error,
        EndOfStream,
    }

    public sealed class SpeechConfig
    {
        private SpeechConfig(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A subscription key is required.", nameof(key));
        }

        public string SpeechRecognitionLanguage { get; set; } = "en-US";
        public string SpeechSynthesisLanguage { get; set; } = "en-US";
        public string? SpeechSynthesisVoiceName { get; set; }

        /// <summary>
        /// Any non-blank key and region are accepted and nothing is sent to a service, whereas with
        /// the SDK a wrong key or region makes recognitions and syntheses come back Canceled.
        /// </summary>
        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            if (string.IsNullOrWhiteSpace(region)) throw new ArgumentException("A region is required.", nameof(region));
            return new SpeechConfig(subscriptionKey);
        }

        public static SpeechConfig FromEndpoint(Uri endpoint, string subscriptionKey)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            return new SpeechConfig(subscriptionKey);
        }
    }

    public sealed class SpeechRecognitionResult(ResultReason reason, string text, string errorDetails = "")
    {
        public ResultReason Reason { get; } = reason;
        public string Text { get; } = text;
        internal string ErrorDetails { get; } = errorDetails;
    }

    public sealed class CancellationDetails
    {
        public CancellationReason Reason { get; private init; }
        public string ErrorDetails { get; private init; } = string.Empty;

        /// <summary>
        /// This stub always reports Error, whereas the SDK reports the cancellation reason the
        /// result actually carries, such as EndOfStream.
        /// </summary>
        public static CancellationDetails FromResult(SpeechRecognitionResult result) =>
            new() { Reason = CancellationReason.Error, ErrorDetails = result.ErrorDetails };
    }

    public sealed class SpeechRecognizer(SpeechConfig config, AudioConfig audioConfig) : IDisposable
    {
        private static readonly TimeSpan InitialSilenceTimeout = TimeSpan.FromSeconds(5);
        private static int _waitingForSpeech;
        private readonly CancellationTokenSource _disposed = new();

        /// <summary>
        /// True while a recognition waits for the microphone's next line (the device host's cue
        /// to take its next command).
        /// </summary>
        public static bool IsWaitingForSpeech => Volatile.Read(ref _waitingForSpeech) > 0;

        public async Task<SpeechRecognitionResult> RecognizeOnceAsync()
        {
            var micFile = audioConfig.MicrophoneFile;
            if (string.IsNullOrWhiteSpace(micFile))
            {
                return new SpeechRecognitionResult(ResultReason.Canceled, string.Empty,
                    $"SPXERR_AUDIO_SYS_LIBRARY_NOT_FOUND: no default microphone is available ({config.SpeechRecognitionLanguage}).");
            }

            var deadline = DateTime.UtcNow + InitialSilenceTimeout;
            while (DateTime.UtcNow < deadline && !_disposed.IsCancellationRequested)
            {
                var line = AudioConfig.TakeNextLine(micFile);
                if (line is not null)
                {
                    return string.IsNullOrWhiteSpace(line)
                        ? new SpeechRecognitionResult(ResultReason.NoMatch, string.Empty)
                        : new SpeechRecognitionResult(ResultReason.RecognizedSpeech, line.Trim());
                }

                Interlocked.Increment(ref _waitingForSpeech);
                try
                {
                    await Task.Delay(100, _disposed.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                finally
                {
                    Interlocked.Decrement(ref _waitingForSpeech);
                }
            }

            return new SpeechRecognitionResult(ResultReason.NoMatch, string.Empty);
        }

        public void Dispose() => _disposed.Cancel();
    }

    public sealed class SpeechSynthesisResult(ResultReason reason, byte[] audioData, string errorDetails = "")
    {
        public ResultReason Reason { get; } = reason;
        public byte[] AudioData { get; } = audioData;
        internal string ErrorDetails { get; } = errorDetails;
    }

    public sealed class SpeechSynthesisCancellationDetails
    {
        public CancellationReason Reason { get; private init; }
        public string ErrorDetails { get; private init; } = string.Empty;

        /// <summary>
        /// As for recognition, this stub always reports Error instead of the result's own
        /// cancellation reason.
        /// </summary>
        public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) =>
            new() { Reason = CancellationReason.Error, ErrorDetails = result.ErrorDetails };
    }

    public sealed class SpeechSynthesizer(SpeechConfig config, AudioConfig audioConfig) : IDisposable
    {
        public Task<SpeechSynthesisResult> SpeakTextAsync(string text)
        {
            if (!audioConfig.HasSpeaker)
            {
                return Task.FromResult(new SpeechSynthesisResult(ResultReason.Canceled, [], "No audio output device is available."));
            }

            var voice = config.SpeechSynthesisVoiceName ?? config.SpeechSynthesisLanguage;
            Console.Out.WriteLine($"[azure speech {config.SpeechSynthesisLanguage} {voice}] {text}");
            Console.Out.Flush();
            // The bytes are the UTF-8 text "voice:text", not audio as the SDK returns. For
            // example, voice en-US and "Hi" give the bytes of "en-US:Hi".
            var audio = Encoding.UTF8.GetBytes($"{voice}:{text}");
            return Task.FromResult(new SpeechSynthesisResult(ResultReason.SynthesizingAudioCompleted, audio));
        }

        /// <summary>
        /// Releases nothing, unlike the SDK's synthesizer, which frees its native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public sealed class AudioConfig : IDisposable
    {
        public const string MicrophoneFileVariable = "SPEECH_STUB_MIC_FILE";
        public const string SpeakerVariable = "SPEECH_STUB_SPEAKER";

        internal string? MicrophoneFile { get; private init; }
        internal bool HasSpeaker { get; private init; }

        public static AudioConfig FromDefaultMicrophoneInput() =>
            new() { MicrophoneFile = Environment.GetEnvironmentVariable(MicrophoneFileVariable) };

        public static AudioConfig FromDefaultSpeakerOutput() =>
            new()
            {
                HasSpeaker = !string.Equals(Environment.GetEnvironmentVariable(SpeakerVariable), "off", StringComparison.OrdinalIgnoreCase)
            };

        /// <summary>
        /// Removes and returns the first line of the file, or null when it holds none. The file is
        /// opened exclusively so a writer appending at the same time waits its turn.
        /// </summary>
        internal static string? TakeNextLine(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                var content = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                var newline = content.IndexOf('\n');
                if (newline < 0) return null;
                stream.SetLength(0);
                var rest = Encoding.UTF8.GetBytes(content[(newline + 1)..]);
                stream.Write(rest);
                return content[..newline].TrimEnd('\r');
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
