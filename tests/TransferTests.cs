/*
 * Runs a real publisher and DataSubscriber over loopback and checks events end to end. Alarms
 * raised at the publisher are matched to stored events and reach the subscriber. Buffer blocks
 * sent to the subscriber create or close event records, and bad input gives only warnings. Link
 * wires one pair, collects every status and exception message in Log and every published
 * measurement in Published, and waits for the archived-timestamp handshake. Tests then poll with
 * WaitUntil, since delivery is asynchronous.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;
using waveAppsDataTransfer;

namespace Tests;

// A publisher connected to a DataSubscriber on a free loopback port. Both sides share the test run's
// event database; where the subscriber is tested alone, the sending side is the stand-in's own publisher base.
public class TransferTests
{
    /// <summary>
    /// Owns one pair for a single test; disposing it with using stops both sides and deletes the
    /// state file even when an assert fails.
    /// </summary>
    private sealed class Link : IDisposable
    {
        public readonly DataSubscriber Subscriber;
        public readonly sttp.DataPublisher Publisher;
        public readonly ConcurrentQueue<string> Log = new();
        public readonly ConcurrentQueue<IMeasurement> Published = new();

        /// <summary>
        /// lastEventTime, in ticks, is written to the subscriber's state file after Initialize and
        /// before Start; with null no file is written, and the new Name means none exists.
        /// </summary>
        public Link(sttp.DataPublisher publisher, long? lastEventTime = null)
        {
            // Binding to port 0 makes the OS pick a free port, which is released again and passed
            // to both sides.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // A unique Name gives each link its own state file.
            Subscriber = new DataSubscriber { Name = $"SUB{Guid.NewGuid():N}", DataSource = TestData.DataSource() };
            // The subscriber listens on the port, the publisher dials it, and both are limited to
            // ALRM rows.
            Subscriber.ConnectionString = $"port={port}; interface=127.0.0.1; OutputMeasurements=FILTER ActiveMeasurements WHERE SignalType='ALRM'";
            Subscriber.NewMeasurements += (_, e) => { foreach (IMeasurement measurement in e.Argument) Published.Enqueue(measurement); };
            Publisher = publisher;
            Publisher.ConnectionString = $"commandChannel={{server=localhost:{port}}}; InputMeasurementKeys=FILTER ActiveMeasurements WHERE SignalType='ALRM'";
            Publisher.DataSource = TestData.DataSource();

            // Handlers are attached before Initialize, so messages raised during Initialize are
            // captured too.
            foreach (Gemstone.Timeseries.Adapters.AdapterBase adapter in new Gemstone.Timeseries.Adapters.AdapterBase[] { Subscriber, Publisher })
            {
                adapter.StatusMessage += (_, e) => Log.Enqueue($"{e.Argument1}: {e.Argument2}");
                adapter.ProcessException += (_, e) => Log.Enqueue($"{e.Argument1}: {e.Argument2.Message}");
                adapter.Initialize();
            }

            if (lastEventTime is not null)
                File.WriteAllText(StateFile, lastEventTime.ToString());

            // The subscriber starts first so it is listening when the publisher connects; the
            // constructor returns only once the timestamp handshake has been logged.
            Subscriber.Start();
            Publisher.Start();
            WaitUntil(() => Logged("Successfully sent last archived event timestamp"));
        }

        /// <summary>
        /// Depends only on Subscriber.Name, so it can be read at any point in the link's life.
        /// </summary>
        public string StateFile => Path.Combine(AppContext.BaseDirectory, $"waveAppsLastEvent_{Subscriber.Name}.state");

        public bool Logged(string text) => Log.Any(message => message.Contains(text));

        /// <summary>
        /// Matches both event ID and value, because raising (1) and clearing (0) one event arrive
        /// as separate alarms.
        /// </summary>
        public AlarmMeasurement? Alarm(Guid eventID, double value) => Published.OfType<AlarmMeasurement>().FirstOrDefault(alarm => alarm.AlarmID == eventID && alarm.Value == value);

        /// <summary>
        /// Serializes any object to UTF-8 JSON and queues it as a buffer block under the key, which
        /// is how raw event payloads reach the subscriber.
        /// </summary>
        public void Send(MeasurementKey key, object payload)
        {
            byte[] buffer = JsonSerializer.SerializeToUtf8Bytes(payload);
            Publisher.QueueMeasurementsForProcessing([new BufferBlockMeasurement(buffer, 0, buffer.Length) { Metadata = key.Metadata }]);
        }

        /// <summary>
        /// File.Delete does not throw when the state file was never written.
        /// </summary>
        public void Dispose()
        {
            Publisher.Stop();
            Subscriber.Stop();
            File.Delete(StateFile);
        }
    }

    /// <summary>
    /// Fails the test if the condition is still false after 15 seconds.
    /// </summary>
    private static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(15)));

    [Fact]
    public void EventRaisedAndClearedAtPublisherIsStoredAndRepublished()
    {
        // Times far ahead, so that connecting replays no other test's event and the state file moves to this one's.
        DateTime archived = new(2500, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        using Link link = new(new DataPublisher(), archived.Ticks);
        // The event starts an hour after the archived time, so relaying it should move the state
        // file to this start.
        EventDetails fieldEvent = TestData.StoreEvent(TestData.SiteA, TestData.FieldEventType, """{"IBRStatus":"Trip"}""", archived.AddHours(1));

        link.Publisher.QueueMeasurementsForProcessing([TestData.RaisedAlarm(TestData.SiteA, fieldEvent.EventGuid, 1.0D)]);
        WaitUntil(() => link.Alarm(fieldEvent.EventGuid, 1.0D) is not null);

        // The raised alarm's AlarmTimestamp is the stored start in ticks, not the alarm's own
        // Timestamp.
        Assert.Equal(fieldEvent.StartTime.Ticks, (long)link.Alarm(fieldEvent.EventGuid, 1.0D)!.AlarmTimestamp);
        WaitUntil(() => File.Exists(link.StateFile) && File.ReadAllText(link.StateFile) == fieldEvent.StartTime.Ticks.ToString());

        // The end goes into the database before the clearing alarm is queued, because the cleared
        // alarm is expected to carry the stored end time.
        TestData.EndEvent(fieldEvent, fieldEvent.StartTime.AddSeconds(1));

        link.Publisher.QueueMeasurementsForProcessing([TestData.RaisedAlarm(TestData.SiteA, fieldEvent.EventGuid, 0.0D)]);
        WaitUntil(() => link.Alarm(fieldEvent.EventGuid, 0.0D) is not null);

        Assert.Equal(fieldEvent.EndTime.Value.Ticks, (long)link.Alarm(fieldEvent.EventGuid, 0.0D)!.AlarmTimestamp);
        Assert.Equal(fieldEvent.EndTime, TestData.FindEvent(fieldEvent.EventGuid)!.EndTime);

        // An unknown event ID should give a warning, and a stored event whose MeasurementID has no
        // row should give a publish error.
        EventDetails unmapped = TestData.StoreEvent(Guid.NewGuid(), TestData.FieldEventType, "{}", DateTime.UtcNow);
        link.Publisher.QueueMeasurementsForProcessing([TestData.RaisedAlarm(TestData.SiteA, Guid.NewGuid(), 1.0D), TestData.RaisedAlarm(TestData.SiteA, unmapped.EventGuid, 1.0D)]);

        WaitUntil(() => link.Logged("Warning: Measurement with SignalID") && link.Logged($"Error: Cannot publish \"{TestData.FieldEventType}\" event for unmapped signal"));
    }

    [Fact]
    public void ConnectingReplaysOnlyEventsAfterTheArchivedTime()
    {
        // Events in the future, so that no other test's event is later than the archived time.
        DateTime archived = DateTime.UtcNow.AddDays(1);
        // One event ends before the archived time and one starts after it; only the later one's
        // raise and clear should be replayed on connect.
        EventDetails earlier = TestData.StoreEvent(TestData.SiteA, TestData.FieldEventType, "{}", archived.AddHours(-1), archived.AddHours(-1).AddSeconds(1));
        EventDetails later = TestData.StoreEvent(TestData.SiteB, TestData.FieldEventType, "{}", archived.AddHours(1), archived.AddHours(1).AddSeconds(1));

        using Link link = new(new DataPublisher(), archived.Ticks);

        WaitUntil(() => link.Alarm(later.EventGuid, 1.0D) is not null && link.Alarm(later.EventGuid, 0.0D) is not null);
        Assert.Null(link.Alarm(earlier.EventGuid, 1.0D));
        // The timestamp handshake happens once for the connection.
        Assert.Single(link.Log, message => message.Contains("Successfully sent last archived event timestamp"));
    }

    [Fact]
    public void ConnectionTestIsEchoedBackToPublisher()
    {
        // With no connected client, the test command gives exactly one status message.
        DataPublisher unconnected = new();
        List<string> warnings = [];
        unconnected.StatusMessage += (_, e) => warnings.Add(e.Argument2);
        unconnected.TestConnection();
        Assert.Equal(["No connected clients, cannot send connection test command response"], warnings);

        using Link link = new(new DataPublisher());
        ((DataPublisher)link.Publisher).TestConnection();

        // The subscriber answers UserCommand02 with UserResponse02, and the publisher logs
        // processing that reply.
        WaitUntil(() => link.Logged("processed test response to command UserCommand02: Received"));
        Assert.True(link.Logged("Info: Received") && link.Logged("test command response [UserResponse02/UserCommand02]"));
    }

    [Fact]
    public void SubscriberStoresNewEventsAndSkipsBadBlocks()
    {
        using Link link = new(new sttp.DataPublisher());
        MeasurementKey siteA = TestData.Key("EVENT:1");
        Guid eventID = Guid.NewGuid();
        long start = DateTime.UtcNow.AddMinutes(-1).Ticks, end = DateTime.UtcNow.Ticks;

        // EndTime 0 marks an open event: the record is stored with a null end and the alarm is
        // republished with value 1.
        link.Send(siteA, new { EventID = eventID, Type = TestData.FieldEventType, StartTime = start, EndTime = 0L, Value = 1.0D, EventDetails = "{}" });
        WaitUntil(() => link.Alarm(eventID, 1.0D) is not null);

        EventDetails stored = TestData.FindEvent(eventID)!;
        Assert.Equal((TestData.FieldEventType, "{}", start, null, TestData.SiteA), (stored.Type, stored.Details, stored.StartTime.Ticks, stored.EndTime, stored.MeasurementID));

        // The same EventID with a nonzero EndTime closes the existing record; EventDetails may be
        // left out.
        link.Send(siteA, new { EventID = eventID, Type = TestData.FieldEventType, StartTime = start, EndTime = end, Value = 0.0D });
        WaitUntil(() => link.Alarm(eventID, 0.0D) is not null);
        Assert.Equal(end, TestData.FindEvent(eventID)!.EndTime!.Value.Ticks);

        // Five bad inputs, one warning each: text that is not JSON, a missing Type, a numeric
        // EventID, an undefined key, and a clear for an event never stored.
        Guid unknownEventID = Guid.NewGuid(), badEventID = Guid.NewGuid();
        byte[] notJson = "{ EventID"u8.ToArray();
        link.Publisher.QueueMeasurementsForProcessing([new BufferBlockMeasurement(notJson, 0, notJson.Length) { Metadata = siteA.Metadata }]);
        link.Send(siteA, new { EventID = badEventID, StartTime = start, EndTime = 0L, Value = 1.0D });
        link.Send(siteA, new { EventID = 7, Type = TestData.FieldEventType, StartTime = start, EndTime = 0L, Value = 1.0D });
        link.Send(MeasurementKey.Undefined, new { EventID = badEventID, Type = TestData.FieldEventType, StartTime = start, EndTime = 0L, Value = 1.0D });
        link.Send(siteA, new { EventID = unknownEventID, Type = TestData.FieldEventType, StartTime = DateTime.UtcNow.Ticks, EndTime = end, Value = 0.0D });

        // Exactly five, so the two valid messages above must have raised no warning.
        WaitUntil(() => link.Log.Count(message => message.StartsWith("Warning:")) == 5);
        Assert.True(link.Logged("Failed to parse event buffer-block JSON payload") && link.Logged("failed to parse 'EventID' field") && link.Logged("failed to parse 'Type' field") && link.Logged("cannot find measurement key") && link.Logged($"Failed to find existing event record \"{unknownEventID}\""));
        Assert.Null(TestData.FindEvent(badEventID));
        Assert.Null(TestData.FindEvent(unknownEventID));
        Assert.DoesNotContain(link.Published, measurement => measurement is AlarmMeasurement alarm && (alarm.AlarmID == badEventID || alarm.AlarmID == unknownEventID));
        // The unknown event's later start did not move the state file, so rejected blocks never
        // advance it.
        Assert.Equal(start.ToString(), File.ReadAllText(link.StateFile));
    }

    [Fact]
    public void AlarmOutputsPassOnlyAlarms()
    {
        using Link link = new(new sttp.DataPublisher());

        // Plain Measurements: the FREQ value has no output slot and is warned about, and even the
        // ALRM value is not republished, because it is not an AlarmMeasurement.
        link.Publisher.QueueMeasurementsForProcessing([new Measurement { Metadata = TestData.Key("EVENT:1").Metadata, Value = 1.0D }, new Measurement { Metadata = TestData.Key("PPA:1").Metadata, Value = 60.0D }]);

        WaitUntil(() => link.Logged($"Warning: Failed to find output measurement ID index for measurement \"PPA:1\" [{TestData.Frequency}]"));
        Assert.Empty(link.Published);
    }
}
