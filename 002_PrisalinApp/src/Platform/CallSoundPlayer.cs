/*
 * Plays one looping sound file from Assets/Sounds through a single MediaPlayer held in _player.
 * Start always stops and disposes any current player first, so switching from ringback to ringtone
 * replaces the sound rather than layering it. Stop does nothing when no player exists.
 */
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Prisalin.App.Platform;

/// <summary>
/// Looping call sounds: the ringback while an outgoing call waits, the ringtone for an incoming
/// one. Only one plays at a time.
/// </summary>
public sealed class CallSoundPlayer
{
    private const string Tag = "[CallSoundPlayer]";

    public static CallSoundPlayer Shared { get; } = new();

    private readonly object _gate = new();
    private MediaPlayer? _player;

    private CallSoundPlayer() { }

    public void StartRingback() => Start("ringback.wav");

    public void StartRingtone() => Start("ringtone.wav");

    public void Stop()
    {
        lock (_gate)
        {
            if (_player == null) return;
            try
            {
                _player.Pause();
                _player.Dispose();
            }
            catch (Exception ex) { Console.WriteLine($"{Tag} stop error: {ex}"); }
            // Cleared even when Pause or Dispose throws, so the next Start or Stop never touches
            // the failed player.
            _player = null;
        }
    }

    private void Start(string file)
    {
        // Stop takes the lock itself, so it runs before this method takes the lock.
        Stop();
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", file);
        // A missing file leaves no player behind: the earlier sound is already stopped and nothing
        // replaces it.
        if (!File.Exists(path))
        {
            Console.WriteLine($"{Tag} missing sound {path}");
            return;
        }
        lock (_gate)
        {
            try
            {
                _player = new MediaPlayer
                {
                    IsLoopingEnabled = true,
                    Source = MediaSource.CreateFromUri(new Uri(path)),
                };
                _player.Play();
            }
            catch (Exception ex) { Console.WriteLine($"{Tag} play {file} error: {ex}"); }
        }
    }
}
