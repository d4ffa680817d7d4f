/*
 * Runs one callback once after a delay, inside the shared lock; arming again replaces any pending
 * timer.
 */
namespace BrideDex;

internal sealed class Deadline(object gate, TimeProvider time) {
    private ITimer? _timer;
    private long _generation;

    internal void Arm(TimeSpan after, Action run) {
        Stop();
        var generation = _generation;
        _timer = time.CreateTimer(_ => {
            lock (gate) {
                // A callback that fired just before Stop bumped the generation sees a stale number
                // and returns.
                if (generation != _generation) return;
                Stop();
                run();
            }
        }, null, after < TimeSpan.Zero ? TimeSpan.Zero : after, Timeout.InfiniteTimeSpan);
    }

    internal void Stop() {
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }
}
