using System.Collections.Generic;
using System.Diagnostics;

namespace Ro3Emu.Launcher;

/// <summary>
/// Turns a stream of "done of total" samples into a smoothed bytes-per-second and a time estimate. The raw rate is far
/// too jittery to show directly, so it is smoothed over roughly five seconds.
/// </summary>
internal sealed class SpeedMeter
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Oldest first: (seconds elapsed, bytes done at that moment).</summary>
    private readonly Queue<(double T, long Done)> _samples = new();

    /// <summary>Feeds in the current position and returns the smoothed rate plus the time to go. Until there is enough
    /// history for an honest average both come back 0.</summary>
    public (double BytesPerSecond, double SecondsLeft) Sample(long done, long total)
    {
        var now = _clock.Elapsed.TotalSeconds;

        _samples.Enqueue((now, done));

        // Keep roughly five seconds of history (but always at least two samples to difference).
        while (_samples.Count > 2 && now - _samples.Peek().T > 5)
        {
            _samples.Dequeue();
        }

        var oldest = _samples.Peek();
        var elapsed = now - oldest.T;

        // Under one second of history the difference is too noisy to trust; e.g. 0.3 s apart would
        // inflate a burst.
        if (elapsed < 1)
        {
            return (0, 0);
        }

        // Example: 10,000,000 bytes more over 4 s gives 2,500,000 B/s; with 50,000,000 left that
        // is 20 s to go.
        var rate = (done - oldest.Done) / elapsed;

        // A stalled or backward-moving count would give a zero or negative rate and divide-by-zero
        // time, so both read as 0.
        return rate <= 0 ? (0, 0) : (rate, (total - done) / rate);
    }
}
