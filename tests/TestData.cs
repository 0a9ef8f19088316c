/*
 * Builds the fixtures the tests share: a fresh ActiveMeasurements table on each call, keys parsed
 * from it, alarms for a signal, and EventDetails records written and read through TableOperations.
 * The static constructor points Settings.Instance at a new database file in the temp folder, so
 * every test in one run uses the same file and each run starts with an empty one. Each database
 * helper opens and disposes its own AdoDataConnection, so callers never hold a connection between
 * calls.
 */
using System.Data;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;

namespace Tests;

// The host's ActiveMeasurements table: three ALRM signals (two site field events, one central event) and one FREQ;
// one event database for the test run, as a host has one Settings.Instance.
internal static class TestData
{
    /// <summary>
    /// Event type given to every stored field event; TransferTests also look for it in logged error
    /// text.
    /// </summary>
    public const string FieldEventType = "IBRNuisanceTripDetection";

    /// <summary>
    /// Fixed IDs let assertions name exact rows; they differ only in the last digit.
    /// </summary>
    public static readonly Guid SiteA = new("7a0d1a52-0c1f-4b57-9a8e-1d2c3b4a5e01");
    public static readonly Guid SiteB = new("7a0d1a52-0c1f-4b57-9a8e-1d2c3b4a5e02");
    public static readonly Guid Central = new("7a0d1a52-0c1f-4b57-9a8e-1d2c3b4a5e03");
    public static readonly Guid Frequency = new("7a0d1a52-0c1f-4b57-9a8e-1d2c3b4a5e04");

    /// <summary>
    /// Runs before any TestData member is first used, so every helper below already sees this
    /// database.
    /// </summary>
    static TestData() => Settings.Instance.ConnectionString = $"Data Source={Path.Combine(Path.GetTempPath(), $"waveApps-tests-{Guid.NewGuid()}.db")}";

    /// <summary>
    /// Returns a new DataSet on every call, so when one adapter's Initialize prunes its DataSource,
    /// other adapters keep the whole table.
    /// </summary>
    public static DataSet DataSource()
    {
        DataTable table = new("ActiveMeasurements");
        // Columns are untyped, and SignalID holds Guid text, which is why comparisons go through
        // ToString.
        table.Columns.AddRange([new("ID"), new("SignalID"), new("PointTag"), new("SignalType")]);
        table.Rows.Add("EVENT:1", SiteA.ToString(), "SITE_A:IBR_EVENT", "ALRM");
        table.Rows.Add("EVENT:2", SiteB.ToString(), "SITE_B:IBR_EVENT", "ALRM");
        table.Rows.Add("CENTRAL:1", Central.ToString(), "CENTRAL:IBR_EVENT", "ALRM");
        table.Rows.Add("PPA:1", Frequency.ToString(), "SITE_A:FREQ", "FREQ");

        DataSet dataSet = new();
        dataSet.Tables.Add(table);
        return dataSet;
    }

    /// <summary>
    /// Single throws unless the token selects exactly one key from a fresh table.
    /// </summary>
    public static MeasurementKey Key(string token) => AdapterBase.ParseInputMeasurementKeys(DataSource(), false, token).Single();

    /// <summary>
    /// Keeps row order, which the publisher test compares against an ordered list.
    /// </summary>
    public static string[] SignalIDs(DataSet dataSource) => dataSource.Tables["ActiveMeasurements"]!.Rows.Cast<DataRow>().Select(row => row["SignalID"].ToString()!).ToArray();

    /// <summary>
    /// Tests pass Value 1 to raise an event and 0 to clear it, and pass the event's Guid as
    /// AlarmID.
    /// </summary>
    public static AlarmMeasurement RaisedAlarm(Guid signalID, Guid eventID, double value) =>
        new() { Metadata = MeasurementKey.LookUpBySignalID(signalID).Metadata, Value = value, AlarmID = eventID, Timestamp = DateTime.UtcNow };

    public static EventDetails StoreEvent(Guid signalID, string type, string details, DateTime startTime, DateTime? endTime = null)
    {
        using AdoDataConnection connection = new(Settings.Instance);
        // MeasurementID is stored as given, even a Guid with no row in DataSource.
        EventDetails record = new() { EventGuid = Guid.NewGuid(), Type = type, Details = details, StartTime = startTime, EndTime = endTime, MeasurementID = signalID };
        new TableOperations<EventDetails>(connection).AddNewOrUpdateRecord(record);
        return record;
    }

    public static void EndEvent(EventDetails record, DateTime endTime)
    {
        using AdoDataConnection connection = new(Settings.Instance);
        // Also changes the caller's record, so later asserts on its EndTime see the new value.
        record.EndTime = endTime;
        new TableOperations<EventDetails>(connection).UpdateRecord(record);
    }

    public static EventDetails? FindEvent(Guid eventID)
    {
        using AdoDataConnection connection = new(Settings.Instance);
        // Tests take a null result to mean the event was never stored.
        return new TableOperations<EventDetails>(connection).QueryRecordWhere("EventGuid = {0}", eventID);
    }
}
