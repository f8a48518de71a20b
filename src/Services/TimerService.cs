using System.Windows.Threading;

namespace GitHammer.Services;

/// <summary>
/// Ticks on the UI thread, so the tick may read and move the window.
/// </summary>
public class TimerService : ITimerService
{
    private readonly DispatcherTimer _timer;
    private readonly TimeSpan _period;

    public TimerService(TimeSpan period, Action tick)
    {
        _period = period;
        _timer = new DispatcherTimer { Interval = period };
        _timer.Tick += (_, _) =>
        {
            // A delay from SetInterval is used once; the timer then goes back to its period.
            if (_timer.Interval != _period)
                _timer.Interval = _period;
            tick();
        };
    }

    public void Start() => _timer.Start();

    public void SetInterval(TimeSpan delay)
    {
        _timer.Stop();
        _timer.Interval = delay;
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();
}
