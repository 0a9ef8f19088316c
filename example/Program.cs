// Example host: does a time-series host's part for the two parts, in the central or the substation role.
using System.Data;
using System.Reflection;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.IO;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using waveAppsDataTransfer;
using IBRProxy = IBRCentralDataProxyAdapter.IBRCentralDataProxyAdapter;

// The central subscriber the substation publisher connects to: this machine.
const string CentralServer = "localhost:7260";

// A missing first argument gives an empty role, which fails the check below and exits with code 1.
string role = args.FirstOrDefault() ?? string.Empty;

if (role is not ("central" or "substation"))
{
    Console.WriteLine("Usage: dotnet run --project example -- central|substation");
    return 1;
}

// Events are stored in a database file named after the role, so the central and substation
// processes keep separate stores when they run on one machine.
Settings.Instance.ConnectionString = $"Data Source={FilePath.GetAbsolutePath($"{role}.db")}";
DataSet dataSource = new();
// Both roles load the same measurement rows; adapters resolve keys, signal IDs and point tags
// against this data set when they are initialized.
dataSource.ReadXml(FilePath.GetAbsolutePath("ActiveMeasurements.xml"));
// The publisher exists in both roles because RaiseEvent and EndEvent use it, but the central role
// replaces the adapter list, so there it is never initialized, started or stopped.
DataPublisher publisher = new() { Name = "PUBLISHER" };
List<AdapterBase> adapters = [publisher];

if (role == "central")
{
    DataSubscriber subscriber = new() { Name = "SUBSTATION1" };
    // The braces keep both field event keys in one FieldEvents value, since settings split at
    // semicolons only outside braces.
    IBRProxy proxy = new() { Name = "IBRPROXY", ConnectionString = "CentralEvent=CENTRAL:1; FieldEvents={EVENT:1; EVENT:2}" };

    // The subscriber's new measurements go to the proxy where they are among its input keys.
    subscriber.NewMeasurements += (_, e) => proxy.QueueMeasurementsForProcessing(e.Argument.Where(measurement => proxy.InputMeasurementKeys.Contains(measurement.Key)).ToList());
    // The subscriber comes first, so it is initialized and started before the proxy; the handler
    // above reads the proxy's input keys at each delivery rather than once.
    adapters = [subscriber, proxy];
}
else
{
    // The braces keep the server and interface settings inside commandChannel, and the FILTER
    // selects only the rows whose signal type is ALRM.
    publisher.ConnectionString = $"commandChannel={{server={CentralServer}; interface=0.0.0.0}}; InputMeasurementKeys=FILTER ActiveMeasurements WHERE SignalType='ALRM'";
}

foreach (AdapterBase adapter in adapters)
{
    // Handlers are attached before Initialize and Start, so messages raised during either are
    // printed; each lambda prints the name of its own adapter.
    adapter.StatusMessage += (_, e) => Console.WriteLine($"[{adapter.Name}] {e.Argument1}: {e.Argument2}");
    adapter.ProcessException += (_, e) => Console.WriteLine($"[{adapter.Name}] {e.Argument1}: {e.Argument2.Message}");
    adapter.DataSource = dataSource;
    adapter.Initialize();
    // Initialize does not set this flag, so the host sets it before starting; Status reports it.
    adapter.Initialized = true;
    adapter.Start();
}

Console.WriteLine($"{role} started; commands: status, quit{(role == "central" ? "" : ", event <key or point tag> <type> <details JSON>, end <event ID>, TestConnection")}");

// The loop ends on quit or when standard input closes and ReadLine returns null.
while (Console.ReadLine()?.Trim() is { } line && line != "quit")
{
    // Splitting into at most four parts keeps a details JSON that contains spaces whole, for
    // example "event EVENT:1 Trip {"a": 1}" gives "event", "EVENT:1", "Trip" and "{"a": 1}".
    string[] words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);

    try
    {
        // Checks run in this order, so status and the substation commands win over adapter methods
        // of the same name. Any other line is taken as a method name: the first adapter whose type
        // has a public method of that exact name marked AdapterCommand gets it invoked with no
        // arguments. An overloaded name or a method that needs arguments throws, and that error is
        // printed below.
        if (line == "status")
            adapters.ForEach(adapter => Console.WriteLine($"[{adapter.Name}]\n{adapter.Status}"));
        else if (role == "substation" && words is ["event", _, _, _])
            RaiseEvent(words[1], words[2], words[3]);
        else if (role == "substation" && words is ["end", _])
            EndEvent(Guid.Parse(words[1]));
        else if (adapters.FirstOrDefault(adapter => adapter.GetType().GetMethod(line)?.IsDefined(typeof(AdapterCommandAttribute)) == true) is { } adapter)
            adapter.GetType().GetMethod(line)!.Invoke(adapter, null);
        else if (line.Length > 0)
            Console.WriteLine($"Unknown command: {line}");
    }
    catch (Exception ex)
    {
        // A failing command, such as an unknown measurement, a malformed GUID or a missing event,
        // is reported and the loop keeps reading.
        Console.WriteLine($"Failed: {ex.Message}");
    }
}

adapters.ForEach(adapter => adapter.Stop());
return 0;

// Stands in for the detector that raises events: stores the event, starting now, and raises its alarm.
void RaiseEvent(string measurement, string type, string details)
{
    // The first measurement matching a key, signal ID or point tag is used; with no match the
    // command fails with this message.
    MeasurementKey key = AdapterBase.ParseInputMeasurementKeys(dataSource, false, measurement).FirstOrDefault() ?? throw new InvalidOperationException($"No measurement \"{measurement}\"");
    using AdoDataConnection connection = new(Settings.Instance);
    TableOperations<EventDetails> eventTable = new(connection);
    EventDetails record = eventTable.NewRecord();
    (record.EventGuid, record.Type, record.StartTime, record.MeasurementID, record.Details) = (Guid.NewGuid(), type, DateTime.UtcNow, key.SignalID, details);
    // A record without a positive ID is inserted, and its generated ID is written back into it.
    eventTable.AddNewOrUpdateRecord(record);
    Console.WriteLine($"Stored event {record.EventGuid} on {key} ({key.Metadata.TagName})");
    // The alarm's ID is the stored event's GUID and its time is the stored start time; value 1.0
    // raises the alarm.
    publisher.QueueMeasurementsForProcessing([new AlarmMeasurement { Metadata = key.Metadata, Timestamp = record.StartTime, Value = 1.0D, AlarmID = record.EventGuid }]);
}

// Ends a stored event now and clears its alarm.
void EndEvent(Guid eventID)
{
    using AdoDataConnection connection = new(Settings.Instance);
    TableOperations<EventDetails> eventTable = new(connection);
    // No record with this GUID makes the end command fail; ending an event twice only overwrites
    // its EndTime.
    EventDetails record = eventTable.QueryRecordWhere("EventGuid = {0}", eventID) ?? throw new InvalidOperationException($"No event {eventID}");
    record.EndTime = DateTime.UtcNow;
    eventTable.UpdateRecord(record);
    // The measurement's metadata comes from the key cache by the stored signal ID, and value 0.0
    // clears the alarm under the same alarm ID.
    publisher.QueueMeasurementsForProcessing([new AlarmMeasurement { Metadata = MeasurementKey.LookUpBySignalID(record.MeasurementID).Metadata, Timestamp = record.EndTime.Value, Value = 0.0D, AlarmID = eventID }]);
}
