using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace DorroRa {

/// <summary>
/// Diagnostic phase timer (stopwatch + wall clock). Each mark logs the time
/// since the previous mark, so gaps between phases show up in the log.
/// </summary>
public static class PelvitiaTime {
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double last;
    public static double Now => clock.Elapsed.TotalSeconds;

    public static void Mark(string phase, string extra = null) {
        // The first mark measures from the stopwatch start, because last starts at 0.
        double now = Now; PelvitiaPlugin.Log("TIME " + phase + " +" + (now - last).ToString("0.000") + "s wall=" + DateTime.Now.ToString("HH:mm:ss.fff") + (extra != null ? " " + extra : "")); last = now;
    }

    // Fine-grained cost accumulation per key.
    static readonly Dictionary<string, double> acc = new Dictionary<string, double>();
    static readonly Dictionary<string, int> cnt = new Dictionary<string, int>();
    public static void Add(string key, double seconds) {
        // TryGetValue leaves 0 on a missing key, so a new key starts its total and count from
        // zero.
        acc.TryGetValue(key, out double v); acc[key] = v + seconds;
        cnt.TryGetValue(key, out int c); cnt[key] = c + 1;
    }
    /// <summary>
    /// Log the totals accumulated since the last flush (largest first) as one
    /// TIME_SUM line, then clear them.
    /// </summary>
    public static void Flush(string where) {
        // Nothing is logged when nothing was added since the last flush.
        if (acc.Count == 0) return;
        var sb = new StringBuilder("TIME_SUM " + where);
        // Each entry prints as key=total/calls, for example load=1.250s/8.
        foreach (var k in acc.OrderByDescending(k => k.Value)) sb.Append(" " + k.Key + "=" + k.Value.ToString("0.000") + "s/" + cnt[k.Key]);
        PelvitiaPlugin.Log(sb.ToString());
        acc.Clear(); cnt.Clear();
    }
}
}
