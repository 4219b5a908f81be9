namespace ZensaRo.Services;

/// <summary>
/// Plays the scanner's sounds, which MainActivity loads on Android; elsewhere there is no speaker.
/// </summary>
public static class AudioPlayer
{
    public static void PlaySuccessSound() => Play(true);

    public static void PlayErrorSound() => Play(false);

    public static Task PlaySuccessSaveSound()
    {
        Play(true);
        return Task.CompletedTask;
    }

    private static void Play(bool valid)
    {
#if ANDROID
        int sound = valid ? MainActivity.validSound : MainActivity.errorSound;
        MainActivity.sounds?.Play(sound, 1, 1, 1, 0, 1);
#endif
    }
}
