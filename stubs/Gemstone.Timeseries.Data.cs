// Stand-in for Gemstone.Timeseries.Data, which no registry serves: only the members the parts call.
using System.Data;
using Gemstone.Numeric.EE;

namespace Gemstone.Timeseries.Data;

public static class DataSourceLookups
{
    // Index-aligned with the measurements, from the SignalType column of their ActiveMeasurements rows.
    public static SignalType[] GetSignalTypes(this DataSet dataSource, IMeasurement[] measurements)
    {
        DataRow[] rows = dataSource.Tables["ActiveMeasurements"]?.Select() ?? [];

        return measurements.Select(measurement => Enum.TryParse(rows.FirstOrDefault(row => Guid.TryParse(row["SignalID"].ToString(), out Guid signalID) && signalID == measurement.ID)?["SignalType"].ToString(), true, out SignalType signalType) ? signalType : SignalType.NONE).ToArray();
    }
}
