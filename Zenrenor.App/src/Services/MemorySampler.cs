using Zenrenor.Core.Diagnostics;

namespace Zenrenor.App.Services;

/// <summary>
/// Notes the process's memory in the log once per period, with a line about what is open, so
/// a slow climb over a long session shows up in a support file.
/// </summary>
public sealed class MemorySampler : IDisposable
{
    private readonly Timer _timer;
    private int _samples;

    public MemorySampler(TimeSpan period, Func<string> whatIsOpen)
    {
        ArgumentNullException.ThrowIfNull(whatIsOpen);
        _timer = new Timer(_ =>
        {
            int count = Interlocked.Increment(ref _samples);
            CrashLog.WriteMemory($"{(period * count).TotalHours:0.#} h running, {whatIsOpen()}");
        }, null, period, period);
    }

    public void Dispose() => _timer.Dispose();
}
