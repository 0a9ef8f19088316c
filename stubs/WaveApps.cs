// Stand-in for the WaveApps bridge to an engine process, which no registry serves and which is not rebuilt: the
// lines it would write to the engine's input pipe go to standard output.
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace WaveApps;

public abstract class PythonDataProxyBase : AdapterBase
{
    // One line of configuration: each [AmbientValue] parameter under that name, a measurement key as its signal ID.
    public override void Start()
    {
        JsonObject configuration = [];

        foreach (PropertyInfo property in GetType().GetProperties().Where(property => property.IsDefined(typeof(ConnectionStringParameterAttribute))))
        {
            if (property.GetCustomAttribute<AmbientValueAttribute>()?.Value is string name)
                configuration[name] = JsonSerializer.SerializeToNode(property.GetValue(this) is MeasurementKey key ? key.SignalID : property.GetValue(this));
        }

        Console.WriteLine(configuration.ToJsonString());
    }

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        foreach (BufferBlockMeasurement measurement in measurements.OfType<BufferBlockMeasurement>())
            Console.WriteLine(Encoding.UTF8.GetString(measurement.Buffer));
    }
}
