/*
 * Checks that the IBR proxy resolves its configured keys and settings in Initialize, writes its
 * engine configuration as JSON when started, and turns each raised field-event alarm into one JSON
 * line while skipping alarms it cannot use. Every test builds a proxy on TestData's measurement
 * set and captures what the proxy writes to standard output through EngineInput. Event records are
 * stored through TestData before the alarm naming them is queued, because the proxy reads the
 * stored record when the alarm arrives.
 */
using System.Text.Json.Nodes;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;
using IBRProxy = IBRCentralDataProxyAdapter.IBRCentralDataProxyAdapter;

namespace Tests;

// The IBR proxy's Initialize and forwarding; the engine's input pipe is standard output, so these share one class
// and run one at a time.
public class IBRCentralDataProxyAdapterTests
{
    private static IBRProxy InitializedProxy(string connectionString)
    {
        IBRProxy proxy = new() { Name = "IBR", ConnectionString = connectionString, DataSource = TestData.DataSource() };
        proxy.Initialize();
        return proxy;
    }

    /// <summary>
    /// Captures everything the action writes to standard output. The finally block puts the real
    /// writer back even when the action throws, so a failing call cannot leave later output
    /// captured.
    /// </summary>
    private static string EngineInput(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter engineInput = new();
        Console.SetOut(engineInput);

        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return engineInput.ToString();
    }

    /// <summary>
    /// Raised alarm on SiteA that carries the given event ID; value 1.0 marks it raised, and 0.0 is
    /// used below for a cleared alarm.
    /// </summary>
    private static AlarmMeasurement FieldAlarm(Guid alarmID, double value = 1.0D) => TestData.RaisedAlarm(TestData.SiteA, alarmID, value);

    [Fact]
    public void InitializeResolvesKeysAndHandsConfigurationToEngine()
    {
        // FieldEvents mixes a measurement key and a point tag, and both resolve; the key order
        // asserted below follows the listed order. FirstNotice is not set, so its 5.0 comes from
        // the proxy's default.
        IBRProxy proxy = InitializedProxy("CentralEvent=CENTRAL:1; FieldEvents={EVENT:1; SITE_B:IBR_EVENT}; GroupingWindow=1.5");

        Assert.Equal(TestData.Central, proxy.CentralEvent!.SignalID);
        Assert.Equal([TestData.SiteA, TestData.SiteB], proxy.InputMeasurementKeys.Select(key => key.SignalID));
        Assert.Equal(1.5D, proxy.GroupingWindow);
        Assert.Equal(5.0D, proxy.FirstNotice);

        // Start writes one JSON object of engine settings, so the whole captured output parses as
        // a single node.
        JsonNode configuration = JsonNode.Parse(EngineInput(proxy.Start))!;

        Assert.Equal(1.5D, configuration["grouping_window_s"]!.GetValue<double>());
        Assert.Equal(5.0D, configuration["first_notice_s"]!.GetValue<double>());
        Assert.Equal(TestData.Central.ToString(), configuration["event_signalid"]!.GetValue<string>());

        // A CentralEvent that matches no measurement row makes Initialize throw.
        Assert.Throws<InvalidOperationException>(() => InitializedProxy("CentralEvent=NOWHERE:9; FieldEvents=EVENT:1"));
    }

    [Fact]
    public void FieldEventsBecomeEngineLinesAndOthersAreSkipped()
    {
        IBRProxy proxy = InitializedProxy("CentralEvent=CENTRAL:1; FieldEvents={EVENT:1; EVENT:2}");
        List<string> warnings = [];
        proxy.StatusMessage += (_, e) => { if (e.Argument1 == MessageLevel.Warning) warnings.Add(e.Argument2); };
        // The event starts at 2000-01-01 00:00:00 UTC, which is 946684800 seconds after the Unix
        // epoch, the StartTime asserted below.
        EventDetails fieldEvent = TestData.StoreEvent(TestData.SiteA, TestData.FieldEventType, """{"IBRStatus":"Trip"}""", new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        JsonNode line = JsonNode.Parse(EngineInput(() => proxy.QueueMeasurementsForProcessing([FieldAlarm(fieldEvent.EventGuid)])))!;

        Assert.Equal("SITE_A:IBR_EVENT", line["Site"]!.GetValue<string>());
        Assert.Equal(fieldEvent.EventGuid.ToString(), line["FieldEventID"]!.GetValue<string>());
        Assert.Equal(946684800.0D, line["StartTime"]!.GetValue<double>());
        // An event that is still open has no EndTime in its line.
        Assert.Null(line["EndTime"]);
        Assert.Equal("Trip", line["Details"]!["IBRStatus"]!.GetValue<string>());

        TestData.EndEvent(fieldEvent, fieldEvent.StartTime.AddSeconds(2.5D));

        // The same alarm is queued again after the event ends 2.5 s later, and the new line
        // carries EndTime 946684800 + 2.5 = 946684802.5, read from the updated record.
        line = JsonNode.Parse(EngineInput(() => proxy.QueueMeasurementsForProcessing([FieldAlarm(fieldEvent.EventGuid)])))!;
        Assert.Equal(946684802.5D, line["EndTime"]!.GetValue<double>());

        EventDetails otherType = TestData.StoreEvent(TestData.SiteA, "OtherEvent", "{}", DateTime.UtcNow);
        EventDetails noDetails = TestData.StoreEvent(TestData.SiteA, TestData.FieldEventType, "", DateTime.UtcNow);
        EventDetails notJson = TestData.StoreEvent(TestData.SiteA, TestData.FieldEventType, "tripped", DateTime.UtcNow);
        warnings.Clear();

        // Six alarms that yield no engine line: a cleared alarm, an empty event ID, an unknown ID,
        // an event of another type, empty details and details that are not JSON.
        string skipped = EngineInput(() => proxy.QueueMeasurementsForProcessing(
            [FieldAlarm(fieldEvent.EventGuid, 0.0D), FieldAlarm(Guid.Empty), FieldAlarm(Guid.NewGuid()), FieldAlarm(otherType.EventGuid), FieldAlarm(noDetails.EventGuid), FieldAlarm(notJson.EventGuid)]));

        Assert.Empty(skipped);
        // Four of the six skips raise a warning, one of which reports details that are not JSON.
        Assert.Equal(4, warnings.Count);
        Assert.Contains(warnings, warning => warning.Contains("are not JSON"));
    }
}
