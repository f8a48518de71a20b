/*
 * Plays button sound effects through SfxHelper and loops background music with a WPF MediaPlayer.
 */
using System.Windows.Media;
using GitHammer.Helpers;

namespace GitHammer.Services;

public class SoundService : ISoundService
{
    private readonly SfxHelper _sfxHelper = new();
    private readonly MediaPlayer _musicPlayer = new();

    public SoundService()
    {
        // Rewinds and replays when the track ends, so the music loops until it is stopped.
        _musicPlayer.MediaEnded += (_, _) =>
        {
            _musicPlayer.Position = TimeSpan.Zero;
            _musicPlayer.Play();
        };
    }

    public void PlayMouseOverBtnSfx() => _sfxHelper.PlayMouseOverBtnSfx();

    public void PlaySecondaryMouseOverBtnSfx() => _sfxHelper.PlaySecondaryMouseOverBtnSfx();

    public void PlayClickBtnSfx() => _sfxHelper.PlayClickBtnSfx();

    public void PlayErrSfx() => _sfxHelper.PlayErrSfx();

    public void PlayElevatorMusic()
    {
        // Opening the track on each call restarts it from the beginning; the relative URI is
        // resolved by MediaPlayer.
        _musicPlayer.Open(new Uri("Resources/ElevatorMusic.wav", UriKind.Relative));
        // Volume ranges from 0 to 1.
        _musicPlayer.Volume = 0.2;
        _musicPlayer.Play();
    }

    public void StopElevatorMusic() => _musicPlayer.Stop();

    /// <summary>
    /// Close releases the opened media.
    /// </summary>
    public void Dispose() => _musicPlayer.Close();
}
