using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace JaldaTec.Kernel.Diagnostics;

/// <summary>
/// One aggregated instrument. The mean is derived here rather than stored.
/// </summary>
public sealed class PerfStat
{
	public PerfStat(string source, string label, long count, double totalMs, double maxMs)
	{
		Source = source;
		Label = label;
		Count = count;
		TotalMs = totalMs;
		MaxMs = maxMs;
	}

	/// <summary>The assembly the instrument lives in, by name.</summary>
	public string Source { get; }

	public string Label { get; }
	public long Count { get; }
	public double TotalMs { get; }
	public double MaxMs { get; }

	/// <summary>The mean over every recorded invocation.</summary>
	public double MeanMs => Count == 0 ? 0 : TotalMs / Count;
}

/// <summary>
/// Times a region of code. Constructed with <c>default(PerfScope)</c> while profiling is off,
/// so the usual <c>using var _ = Perf.Scope("x");</c> costs a comparison and a store.
/// </summary>
public readonly struct PerfScope : IDisposable
{
	private readonly string? _label;
	private readonly long _start;

	internal PerfScope(string label, long start)
	{
		_label = label;
		_start = start;
	}

	public void Dispose()
	{
		if (_label != null)
			Perf.Record(_label, (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency);
	}
}

/// <summary>
/// The one profiling seam shared by the host and its plugins.
///
/// Each load context holds its own copy of this class and its statics. The AppDomain is shared,
/// so the control plane lives there: every copy registers a control function keyed by its
/// declaring assembly's name, and the enabled flag and the sink are published there too.
/// </summary>
public static class Perf
{
	private const string SourcesKey = "JaldaTec.Perf.Sources";
	private const string EnabledKey = "JaldaTec.Perf.Enabled";
	private const string SinkKey = "JaldaTec.Perf.Sink";

	/// <summary>Whether this copy records anything.</summary>
	public static bool Enabled { get; private set; }

	/// <summary>The name of the assembly this copy lives in.</summary>
	public static string SourceName { get; } = typeof(Perf).Assembly.GetName().Name ?? "?";

	/// <summary>The duration from which a single occurrence is reported to the sink;
	/// zero or less turns that reporting off.</summary>
	public static double SlowLogMs { get; set; } = 250;

	private static readonly object Gate = new();
	private static readonly Dictionary<string, Acc> Stats = new(StringComparer.Ordinal);

	private sealed class Acc
	{
		public long Count;
		public double Total;
		public double Max;
	}

	static Perf()
	{
		Sources()[SourceName] = Control;

		// A flag already published in the AppDomain wins over the environment variable.
		object? prior = AppDomain.CurrentDomain.GetData(EnabledKey);
		Enabled = prior is bool b ? b : Environment.GetEnvironmentVariable("JALDATEC_PERF") == "1";
	}

	public static PerfScope Scope(string label)
	{
		if (!Enabled) return default;
		return new PerfScope(label, Stopwatch.GetTimestamp());
	}

	public static void Record(string label, double ms)
	{
		if (!Enabled) return;
		lock (Gate)
		{
			if (!Stats.TryGetValue(label, out Acc? acc)) Stats[label] = acc = new Acc();
			acc.Count++;
			acc.Total += ms;
			if (ms > acc.Max) acc.Max = ms;
		}

		// A single slow occurrence disappears in the mean, so it is reported as it happens.
		if (SlowLogMs > 0 && ms >= SlowLogMs)
			Emit("perf slow: " + SourceName + " " + label + " " + ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
	}

	/// <summary>This assembly's accumulated figures, as a copy.</summary>
	public static IReadOnlyList<PerfStat> Snapshot()
	{
		lock (Gate)
		{
			return Stats.Select(kv => new PerfStat(SourceName, kv.Key, kv.Value.Count, kv.Value.Total, kv.Value.Max)).ToList();
		}
	}

	public static void Reset()
	{
		lock (Gate) Stats.Clear();
	}

	/// <summary>
	/// The registry of control functions, held in the AppDomain so that every copy of this
	/// class finds the same collection.
	/// </summary>
	private static ConcurrentDictionary<string, Func<string, object?>> Sources()
	{
		AppDomain domain = AppDomain.CurrentDomain;
		lock (domain)
		{
			if (domain.GetData(SourcesKey) is ConcurrentDictionary<string, Func<string, object?>> existing)
				return existing;

			var created = new ConcurrentDictionary<string, Func<string, object?>>(StringComparer.Ordinal);
			domain.SetData(SourcesKey, created);
			return created;
		}
	}

	/// <summary>
	/// Collects the figures of every registered assembly, ordered by total time, longest first.
	/// Rows that do not have the expected shape are skipped.
	/// </summary>
	public static IReadOnlyList<PerfStat> SnapshotAll()
	{
		var stats = new List<PerfStat>();
		foreach (KeyValuePair<string, Func<string, object?>> source in Sources().OrderBy(k => k.Key, StringComparer.Ordinal))
		{
			if (SafeCall(source.Value, "snapshot") is not object[][] rows) continue;
			foreach (object[] row in rows)
			{
				if (row.Length != 5 || row[0] is not string src || row[1] is not string label) continue;
				if (row[2] is not long count || row[3] is not double total || row[4] is not double max) continue;
				stats.Add(new PerfStat(src, label, count, total, max));
			}
		}

		return stats.OrderByDescending(s => s.TotalMs).ToList();
	}

	public static void SetEnabledAll(bool on)
	{
		AppDomain.CurrentDomain.SetData(EnabledKey, on);
		foreach (Func<string, object?> c in Sources().Values) SafeCall(c, on ? "on" : "off");
	}

	public static void ResetAll()
	{
		foreach (Func<string, object?> c in Sources().Values) SafeCall(c, "reset");
	}

	/// <summary>Where lines about slow occurrences are reported.</summary>
	public static void SetSink(Action<string> sink) => AppDomain.CurrentDomain.SetData(SinkKey, sink);

	public static void Emit(string line)
	{
		if (AppDomain.CurrentDomain.GetData(SinkKey) is Action<string> sink)
			try { sink(line); } catch (Exception) { /* the sink may be what has failed */ }
	}

	private static object? Control(string verb)
	{
		switch (verb)
		{
			case "on":
				Enabled = true;
				return null;
			case "off":
				Enabled = false;
				return null;
			case "reset":
				Reset();
				return null;
			case "snapshot":
				return Snapshot().Select(s => new object[] { s.Source, s.Label, s.Count, s.TotalMs, s.MaxMs }).ToArray();
			default:
				return null;
		}
	}

	private static object? SafeCall(Func<string, object?> c, string verb)
	{
		try { return c(verb); }
		catch (Exception) { return null; }
	}

	/// <summary>
	/// Formats the figures as a table with a header line: count, total, mean and maximum
	/// milliseconds per source and label.
	/// </summary>
	public static IReadOnlyList<string> Format(IEnumerable<PerfStat> stats)
	{
		CultureInfo inv = CultureInfo.InvariantCulture;
		var lines = new List<string> { $"{"source",-26} {"label",-32} {"count",8} {"total ms",11} {"mean ms",9} {"max ms",9}" };
		foreach (PerfStat s in stats)
		{
			lines.Add(string.Format(inv, "{0,-26} {1,-32} {2,8} {3,11:0.0} {4,9:0.00} {5,9:0.0}",
				Short(s.Source), s.Label, s.Count, s.TotalMs, s.MeanMs, s.MaxMs));
		}
		return lines;
	}

	/// <summary>Drops the common namespace prefix of a source.</summary>
	private static string Short(string source) =>
		source.StartsWith("JaldaTec.", StringComparison.Ordinal) ? source.Substring(9) : source;
}
