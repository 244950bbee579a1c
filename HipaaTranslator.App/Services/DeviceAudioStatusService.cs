namespace HipaaTranslator.App.Services;

public class DeviceAudioStatusService
{
    public int? GetOutputVolumePercent()
    {
#if ANDROID
        try
        {
            var context = Android.App.Application.Context;
            var audioManager = (Android.Media.AudioManager?)context.GetSystemService(Android.Content.Context.AudioService);
            if (audioManager is null)
            {
                return null;
            }

            var current = audioManager.GetStreamVolume(Android.Media.Stream.Music);
            var max = Math.Max(1, audioManager.GetStreamMaxVolume(Android.Media.Stream.Music));
            var percent = (int)Math.Round((current / (double)max) * 100d, MidpointRounding.AwayFromZero);
            return Math.Clamp(percent, 0, 100);
        }
        catch
        {
            return null;
        }
#else
        return null;
#endif
    }
}
