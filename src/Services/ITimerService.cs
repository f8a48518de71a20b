namespace GitHammer.Services;

public interface ITimerService : IDisposable
{
    void Start();
    /// <summary>
    /// Sets the time until the next tick; the ticks after it come at the timer's period again.
    /// </summary>
    void SetInterval(TimeSpan delay);
}
