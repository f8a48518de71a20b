namespace GitHammer.Services;

public interface ISoundService : IDisposable
{
    void PlayMouseOverBtnSfx();
    void PlaySecondaryMouseOverBtnSfx();
    void PlayClickBtnSfx();
    void PlayErrSfx();
    /// <summary>
    /// Loops the music while a long operation runs, until StopElevatorMusic.
    /// </summary>
    void PlayElevatorMusic();
    void StopElevatorMusic();
}
