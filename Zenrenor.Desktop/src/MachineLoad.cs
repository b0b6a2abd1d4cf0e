using System.Diagnostics;

namespace Zenrenor.Desktop;

/// <summary>
/// A read of how busy the machine is, which puts a measured time in its proper
/// light.
///
/// This counts busy cores outright, reported as "n of N", rather than overall
/// utilisation: a thread spinning on one core of four reads as 25% overall, which
/// would make a busy core look like an idle machine.
/// </summary>
internal static class MachineLoad
{
    /// <summary>
    /// Processor seconds consumed by every process on the machine so far, ours
    /// included.
    ///
    /// One process exiting between the enumeration and the read drops out of the
    /// total; that is a shortfall of at most that process.
    /// </summary>
    private static double TotalProcessorSeconds()
    {
        var total = 0.0;

        foreach (var p in Process.GetProcesses())
        {
            try
            {
                total += p.TotalProcessorTime.TotalSeconds;
            }
            catch
            {
                // Exited between being listed and being read, or not readable.
            }
            finally
            {
                // Every Process object is disposed, whether its time was read or the read threw.
                p.Dispose();
            }
        }

        return total;
    }

    /// <summary>How busy the machine was over one sampling window.</summary>
    internal readonly record struct Reading(double BusyCores, double FreeCores, int Cores)
    {
        public override string ToString() => $"{BusyCores:0.0}/{Cores} cores busy";
    }

    internal static Reading Sample(int windowMs = 400)
    {
        var cores = Environment.ProcessorCount;

        try
        {
            var before = TotalProcessorSeconds();
            var actual = Stopwatch.StartNew();
            // Windows shorter than 50 ms are raised to 50, so the two totals are never read back
            // to back.
            Thread.Sleep(Math.Max(50, windowMs));
            var after = TotalProcessorSeconds();
            actual.Stop();

            // Divide by what the wait ACTUALLY took, not what was asked for: a
            // timer coarser than the window comes back late, and dividing by the
            // requested window would overstate the busy cores.
            var took  = Math.Max(actual.Elapsed.TotalSeconds, 0.001);
            // Processor seconds gained across the window divided by wall seconds is the number of
            // cores kept busy on average: 0.8 s gained over 0.4 s reads as 2.0 busy cores. A
            // process that exits or starts during the window can make the difference negative,
            // which clamps to zero.
            var busyCores = Math.Max((after - before) / took, 0);

            return new Reading(
                BusyCores: Math.Round(busyCores, 2),
                FreeCores: Math.Round(Math.Max(cores - busyCores, 0), 2),
                Cores: cores);
        }
        catch
        {
            // A busy count of -1 marks a reading that failed; Verdict leaves such readings out.
            return new Reading(-1, -1, cores);
        }
    }

    /// <summary>
    /// What to say about the machine alongside a run of measurements.
    ///
    /// Summarised over all the readings rather than a single one: the typical
    /// (median) and worst busy-core counts, and the fewest free cores seen. The
    /// machine counts as having had room only if at least three cores stayed free
    /// in every reading.
    /// </summary>
    internal static string Verdict(IReadOnlyList<Reading> readings)
    {
        var valid = readings.Where(r => r.BusyCores >= 0).ToList();

        if (valid.Count == 0)
            return "The machine's load could not be read, so these timings cannot be "
                 + "separated from whatever else this computer was doing.";

        // Every reading comes from the same machine, so the first valid one gives the core count
        // for all.
        var cores = valid[0].Cores;
        var worst = valid.Max(r => r.BusyCores);
        // Upper median: with four readings this takes the third smallest, index 2.
        var typical = valid.OrderBy(r => r.BusyCores).ElementAt(valid.Count / 2).BusyCores;
        var freeMin = valid.Min(r => r.FreeCores);

        // Three free cores is the fixed bar for calling the machine idle enough, whatever the
        // total core count.
        if (freeMin >= 3)
        {
            return $"This computer had room throughout: {typical:0.0} of {cores} cores busy " +
                   $"typically, {worst:0.0} at the worst, never fewer than {freeMin:0.0} free. " +
                   "The times above are the application's, not the machine's.";
        }

        return $"This computer was busy while these were measured: {typical:0.0} of {cores} cores " +
               $"busy typically and {worst:0.0} at the worst, leaving as little as {freeMin:0.0} " +
               "free. Some of the time above belongs to the queue rather than to the code, so re-run it with less running before treating any of these numbers as the application's own.";
    }
}
