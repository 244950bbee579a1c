#if ANDROID
using Android.Media;

namespace HipaaTranslator.App.Services;

/// <summary>
/// Reports media volume as a percentage, or null when it can't be read, so callers never see an
/// exception from here.
/// </summary>
public sealed class DeviceAudioStatusService
{
    public int? GetOutputVolumePercent()
    {
        try
        {
            var audioManager = Android.App.Application.Context.GetSystemService("audio") as AudioManager;
            if (audioManager is null)
                return null;

            var max = audioManager.GetStreamMaxVolume(Stream.Music);
            if (max <= 0)
                return null;

            var current = audioManager.GetStreamVolume(Stream.Music);
            // Scales to 0–100, e.g. current 7 of max 15 gives 46.67, rounded to 47.
            var percent = (int)Math.Round((double)current / max * 100);
            return Math.Clamp(percent, 0, 100);
        }
        catch
        {
            return null;
        }
    }
}
#endif
