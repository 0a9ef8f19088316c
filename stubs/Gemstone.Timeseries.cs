// Stand-in for Gemstone.Timeseries, which no registry serves: measurements and the global measurement key cache.
using System.Collections.Concurrent;

namespace Gemstone.Timeseries;

public interface IMeasurement
{
    Guid ID { get; }
    MeasurementKey Key { get; }
    Ticks Timestamp { get; }
    double Value { get; }
}

public sealed record MeasurementMetadata(MeasurementKey Key, string TagName);

public class Measurement : IMeasurement
{
    public Guid ID => Key.SignalID;
    public MeasurementKey Key => Metadata.Key;
    public MeasurementMetadata Metadata { get; set; } = MeasurementKey.Undefined.Metadata;
    public string TagName => Metadata.TagName;
    public Ticks Timestamp { get; set; }
    public double Value { get; set; }
    /// <summary>
    /// Here AdjustedValue is Value unchanged, while the library's measurement applies the
    /// metadata's multiplier and adder.
    /// </summary>
    public double AdjustedValue => Value;
    public bool RequireConfirmation { get; set; }
}

public class AlarmMeasurement : Measurement
{
    public Guid AlarmID { get; set; }
    public Ticks AlarmTimestamp { get; set; }
}

public class BufferBlockMeasurement(byte[] buffer, int startIndex, int length) : Measurement
{
    public byte[] Buffer { get; } = buffer.AsSpan(startIndex, length).ToArray();
    public int Length => Buffer.Length;
}

public sealed class MeasurementKey
{
    private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_cache = new();

    public static readonly MeasurementKey Undefined = new(Guid.Empty, "__", 0, string.Empty);

    internal MeasurementKey(Guid signalID, string source, ulong id, string tagName)
    {
        SignalID = signalID;
        Source = source;
        ID = id;
        Metadata = new MeasurementMetadata(this, tagName);
    }

    public Guid SignalID { get; }
    public string Source { get; }
    public ulong ID { get; }
    public MeasurementMetadata Metadata { get; }

    public override string ToString() => $"{Source}:{ID}";

    public static MeasurementKey LookUpBySignalID(Guid signalID) => s_cache.GetValueOrDefault(signalID, Undefined);

    // Caches the key of a measurement row, "SOURCE:N" in its ID column.
    internal static MeasurementKey Register(Guid signalID, string key, string tagName) => s_cache.GetOrAdd(signalID, _ =>
    {
        string[] parts = key.Split(':');
        return new MeasurementKey(signalID, parts[0], parts.Length > 1 && ulong.TryParse(parts[1], out ulong id) ? id : 0, tagName);
    });
}
