/*
 * Subscribes to a waveApps STTP publisher. It forwards ordinary measurements and turns JSON event
 * buffer blocks into event database records and alarm measurements. OnNewMeasurements passes most
 * measurements on, copies buffer-block payloads into a concurrent queue and triggers a
 * synchronized operation. That operation drains the queue, parses each payload, writes
 * EventDetails rows and republishes an AlarmMeasurement through OnNewMeasurements. After the first
 * successful subscribe on each connection, the newest event start time saved in a per-substation
 * state file is sent to the publisher as a user command, and event processing keeps that file
 * current. When OutputMeasurements is set, its signal types decide which measurements pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Gemstone;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.IO;
using Gemstone.Numeric.EE;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Data;
using Gemstone.Timeseries.Model;
using sttp;
using static Gemstone.EnumExtensions.EnumExtensions;
using static Gemstone.StringExtensions.StringExtensions;

namespace waveAppsDataTransfer;

/// <summary>
/// Registers this adapter under Common.ProtocolName as a subscriber protocol for the central
/// subscriber application, with two UI scripts attached.
/// </summary>
[Description("waveApps Central Subscriber: Client that subscribes to a waveApps compatible IEEE 2664 STTP-style publishing server for streaming data and events.")]
[AdapterProtocol(
    Common.ProtocolName,
    "waveApps IEEE 2664 STTP",
    ProtocolType.Subscriber,
    UIVisibility.Normal,
    false,
    11,
    Application.CentralSubscriber)]
[UIAdapterProtocol(Common.ProtocolName, Common.ProtocolName, ".UI.waveAppsDataTransfer.js")]
[UIAdapterProtocol(Common.ProtocolName, Common.ProtocolName, ".UI.waveAppsDataTransferChunk.js")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
public sealed class DataSubscriber : sttp.DataSubscriber
{
    /// <summary>
    /// Filled by OnNewMeasurements and drained by ProcessEventDetailsQueue, so event payloads cross
    /// from the receiving thread to the processing run without a lock.
    /// </summary>
    private readonly ConcurrentQueue<PendingEvent> m_eventDetailsQueue = [];
    /// <summary>
    /// Runs ProcessEventDetailsQueue; any exception it throws is reported through
    /// OnProcessException at error level.
    /// </summary>
    private readonly LongSynchronizedOperation m_eventDetailsSyncOperation;
    /// <summary>
    /// Newest event start time in ticks; loaded from the state file at subscribe time and raised
    /// only when a processed event starts later.
    /// </summary>
    private long m_lastEventTime;
    /// <summary>
    /// Makes the last event time go to the publisher once per connection; cleared whenever a
    /// connection is established.
    /// </summary>
    private bool m_lastEventTimeSent;
    /// <summary>
    /// Maps a measurement ID to its position in OutputMeasurements, which is also its position in
    /// OutputMeasurementTypes.
    /// </summary>
    private Dictionary<Guid, int> m_outputMeasurementIDIndexes = [];

    #region [ Properties ]

    /// <summary>
    /// When left empty it takes the adapter Name during Initialize; it names the state file and
    /// appears in status and log messages.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue("")]
    [Description("Defines the substation identifier for the publisher connection associated with this central subscriber instance.")]
    public string SubstationID { get; set; } = string.Empty;

    #endregion

    /// <summary>
    /// Creates a new <see cref="DataSubscriber"/> instance.
    /// </summary>
    public DataSubscriber()
    {
        // Handlers are attached before any connection, so the first subscribe response can trigger
        // sending the last event time.
        ConnectionEstablished += DataSubscriber_ConnectionEstablished;
        ReceivedServerResponse += DataSubscriber_ReceivedServerResponse;
        ReceivedUserCommandResponse += DataSubscriber_ReceivedUserCommandResponse;

        // Default settings; the OutputMeasurements filter selects active measurements with signal
        // type ALRM. The dataLossInterval given here is overridden in Initialize.
        ConnectionString = "port=7260; interface=0.0.0.0; internal=true; useSourcePrefixNames=false; transportProtocol=0; compression=true; " +
                           "autoConnect=true; securityMode=None; receiveInternalMetadata=true; receiveExternalMetadata=true; " +
                           $"protocol={Common.ProtocolName}; dataLossInterval=30.0; OutputMeasurements=FILTER ActiveMeasurements WHERE SignalType='ALRM'";

        // Created once and reused by every RunAsync call from OnNewMeasurements, so queue
        // processing runs do not overlap.
        m_eventDetailsSyncOperation = new LongSynchronizedOperation(ProcessEventDetailsQueue, ex => OnProcessException(MessageLevel.Error, ex));
    }

    [ConnectionStringParameter(IgnoreWhenParsing = true)]
    [DefaultValue(null)]
    [Description("Defines the output measurements the data subscriber expects; can be one of a filter expression, measurement key, point tag or Guid.")]
    [Label("Output Measurements")]
    public override IMeasurement[] OutputMeasurements
    {
        get => base.OutputMeasurements;
        set
        {
            // The base array is set first, so the types and the index map are built from the same
            // array. A null value gives an empty index map, and a repeated measurement ID makes
            // ToDictionary throw after the base array and types have already changed.
            base.OutputMeasurements = value;
            // Null when DataSource is null, which makes OnNewMeasurements pass every measurement
            // unfiltered.
            OutputMeasurementTypes = DataSource?.GetSignalTypes(value);

            // Computes a dictionary of measurement ID to index of output measurement for use in `OnNewMeasurements`.
            m_outputMeasurementIDIndexes = value?
                .Select((measurement, i) => (measurement.ID, i))
                .ToDictionary(tuple => tuple.ID, tuple => tuple.i) ?? [];
        }
    }

    /// <summary>
    /// Gets the signal types of the <see cref="DataSubscriber.OutputMeasurements"/> provided by <see cref="DataSubscriber"/>.
    /// </summary>
    public SignalType[]? OutputMeasurementTypes { get; private set; }

    #region [ Methods ]

    /// <inheritdoc />
    public override void Initialize()
    {
        // The two settings below come after base initialization, so they take precedence over it.
        base.Initialize();

        if (string.IsNullOrWhiteSpace(SubstationID))
            SubstationID = Name;

        // Fixed at -1.0 regardless of the connection string's dataLossInterval.
        base.DataLossInterval = -1.0D;
    }

    /// <summary>
    /// Gets the current status details of this <see cref="DataSubscriber"/>.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            status.Append(base.Status);
            status.AppendLine($"             Substation ID: {SubstationID}");

            IMeasurement[] measurements = OutputMeasurements;

            if (measurements is { Length: > 0 })
            {
                status.AppendLine();
                status.AppendLine("Output measurements signal type summary:");
                status.AppendLine();

                foreach (SignalType signalType in Enum.GetValues<SignalType>())
                {
                    // Matches by index against OutputMeasurementTypes; for example, two ALRM and
                    // one other type print "2 … signals" and "1 … signal". If the types are null,
                    // every count is zero and no lines are printed.
                    int count = measurements
                        .Where((_, index) => OutputMeasurementTypes?[index] == signalType)
                        .Count();

                    if (count <= 0)
                        continue;

                    // The count is right-aligned to 15 characters, and "s" is added only when the
                    // count exceeds one.
                    status.Append($"{count.ToString().PadLeft(15)} {signalType.GetFormattedName()} signal{(count > 1 ? "s" : "")}");
                    status.AppendLine();
                }
            }

            return status.ToString();
        }
    }

    /// <summary>
    /// One state file per substation: for example, ID "A" gives waveAppsLastEvent_A.state, resolved
    /// to an absolute path after invalid file-name characters are removed.
    /// </summary>
    private string LastEventTimeFilePath => FilePath.GetAbsolutePath($"waveAppsLastEvent_{SubstationID}.state".RemoveInvalidFileNameCharacters());

    /// <summary>
    /// Returns the stored ticks, or 0 when the file is absent, when its trimmed text is not a long,
    /// or when reading throws (reported as a warning).
    /// </summary>
    private long ReadLastEventTime()
    {
        try
        {
            string filePath = LastEventTimeFilePath;

            if (!File.Exists(filePath))
                return 0L;

            return long.TryParse(File.ReadAllText(filePath).Trim(), out long ticks) ? ticks : 0L;
        }
        catch (Exception ex)
        {
            OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Failed to read last event time for substation \"{SubstationID}\" from \"{LastEventTimeFilePath}\": {ex.Message}", ex));
            return 0L;
        }
    }

    /// <summary>
    /// Overwrites the state file with the ticks in decimal; failures are reported as warnings and
    /// not rethrown, so event processing continues.
    /// </summary>
    private void WriteLastEventTime(long ticks)
    {
        try
        {
            File.WriteAllText(LastEventTimeFilePath, ticks.ToString());
        }
        catch (Exception ex)
        {
            OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Failed to write last event time for substation \"{SubstationID}\" to \"{LastEventTimeFilePath}\": {ex.Message}", ex));
        }
    }

    /// <summary>
    /// Clearing the flag lets the next successful subscribe send the last event time again on this
    /// new connection.
    /// </summary>
    private void DataSubscriber_ConnectionEstablished(object? sender, EventArgs e)
    {
        m_lastEventTimeSent = false;
    }

    private void DataSubscriber_ReceivedServerResponse(object? sender, EventArgs<ServerResponse, ServerCommand> e)
    {
        // Only a successful Subscribe response triggers the send; every other response is ignored
        // here.
        if (e.Argument1 != ServerResponse.Succeeded || e.Argument2 != ServerCommand.Subscribe)
            return;

        if (m_lastEventTimeSent)
            return;

        // The flag is set before sending, so a failed send is not retried until the next
        // connection.
        m_lastEventTimeSent = true;
        // Reloaded from the file rather than taken from memory.
        m_lastEventTime = ReadLastEventTime();

        // The payload is the 8-byte big-endian ticks; 0 is sent when no saved time exists.
        if (SendServerCommand(ServerCommand.UserCommand00, BigEndian.GetBytes(m_lastEventTime)))
            OnStatusMessage(MessageLevel.Info, $"Successfully sent last archived event timestamp to waveApps substation publisher \"{SubstationID}\"");
        else
            OnStatusMessage(MessageLevel.Error, $"Failed to send last archived event timestamp to waveApps substation publisher \"{SubstationID}\"");
    }

    private void DataSubscriber_ReceivedUserCommandResponse(object? sender, UserCommandArgs e)
    {
        ServerResponse response = e.Response;
        ServerCommand command = e.Command;
        byte[] buffer = e.Buffer;
        int startIndex = e.StartIndex;
        int length = e.Length;

        // UserResponse02 to UserCommand02 is treated as a test: its UTF-8 payload is logged, and
        // the whole log message is sent back as UserCommand02.
        if (response == ServerResponse.UserResponse02 && command == ServerCommand.UserCommand02)
        {
            string message = $"Received {length:N0}-byte test command response [{response}/{command}] from waveApps substation publisher: {Encoding.UTF8.GetString(buffer, startIndex, length)}";

            OnStatusMessage(MessageLevel.Info, message);
            SendServerCommand(ServerCommand.UserCommand02, message);
        }
        else
        {
            // Any other user response is only logged.
            OnStatusMessage(MessageLevel.Warning, $"Received unhandled {length:N0}-byte user server response {response} for command {command} from waveApps substation publisher");
        }
    }

    /// <summary>
    /// Publishes the specified <paramref name="measurements"/> to the concentrator.
    /// </summary>
    /// <param name="measurements">Measurements to queue for publication.</param>
    protected override void OnNewMeasurements(ICollection<IMeasurement> measurements)
    {
        // Empty batches are not forwarded to the base.
        if (measurements.Count == 0)
            return;

        List<IMeasurement> newMeasurements = new(measurements.Count);
        bool queuedEventDetails = false;

        // Buffer blocks with data go to the event queue and are not forwarded; other measurements
        // are forwarded unless the filtering below drops them.
        foreach (IMeasurement measurement in measurements)
        {
            if (measurement is BufferBlockMeasurement { Buffer: not null, Length: > 0 } bufferBlock)
            {
                // Copies exactly Length bytes from offset 0 into a new array, so the queued
                // payload holds no reference to the incoming buffer.
                byte[] payload = new byte[bufferBlock.Length];

                Buffer.BlockCopy(bufferBlock.Buffer, 0, payload, 0, bufferBlock.Length);
                m_eventDetailsQueue.Enqueue(new PendingEvent(bufferBlock.Key.SignalID, payload));
                queuedEventDetails = true;
            }
            else if (OutputMeasurementTypes is null)
            {
                // Without signal types there is nothing to filter by, so everything passes.
                newMeasurements.Add(measurement);
            }
            else if (!m_outputMeasurementIDIndexes.TryGetValue(measurement.ID, out int index))
            {
                // Measurements absent from OutputMeasurements are dropped with a warning.
                OnStatusMessage(MessageLevel.Warning, $"Failed to find output measurement ID index for measurement \"{measurement.Key}\" [{measurement.ID}]");
            }
            else if (index < OutputMeasurementTypes.Length && OutputMeasurementTypes[index] == SignalType.ALRM)
            {
                // For an ALRM slot only AlarmMeasurement instances pass, and other values on that
                // ID are dropped silently. This lets AlarmMeasurements re-entering from
                // ProcessEventDetailsQueue reach the base when their ID maps to an ALRM slot.
                if (measurement is AlarmMeasurement)
                {
                    newMeasurements.Add(measurement);
                }
            }
            else
            {
                newMeasurements.Add(measurement);
            }
        }

        // Processing is started once per batch, after all of its payloads are enqueued.
        if (queuedEventDetails)
            m_eventDetailsSyncOperation.RunAsync();

        base.OnNewMeasurements(newMeasurements);
    }

    private void ProcessEventDetailsQueue()
    {
        // Get all pending event details
        List<PendingEvent> pendingEvents = [];

        // Drains the queue up front; events enqueued during this run are handled by the run their
        // own batch triggers.
        while (m_eventDetailsQueue.TryDequeue(out PendingEvent pendingEvent))
        {
            (_, byte[] payload) = pendingEvent;

            // Empty payloads are discarded, although OnNewMeasurements already skips empty buffer
            // blocks.
            if (payload is null || payload.Length <= 0)
                continue;

            pendingEvents.Add(pendingEvent);
        }

        if (pendingEvents.Count == 0)
            return;

        // Process all pending event details
        foreach (PendingEvent pendingEvent in pendingEvents)
        {
            (Guid signalID, byte[] payload) = pendingEvent;

            // Parse event details from JSON payload
            Guid eventID;
            string type;
            long startTime;
            long endTime;
            double value;
            string details;

            // Required fields are EventID as a GUID string, a non-blank Type string, StartTime and
            // EndTime as 64-bit integers, and a numeric Value; a missing or mistyped field logs a
            // warning and skips the event. EventDetails is optional and defaults to empty.
            try
            {
                using JsonDocument payloadDocument = JsonDocument.Parse(payload);
                JsonElement payloadRoot = payloadDocument.RootElement;

                if (!payloadRoot.TryGetProperty("EventID", out JsonElement eventIDElement) || eventIDElement.ValueKind != JsonValueKind.String || !Guid.TryParse(eventIDElement.GetString(), out eventID))
                {
                    OnStatusMessage(MessageLevel.Warning, "Cannot process event buffer-block, failed to parse 'EventID' field");
                    continue;
                }

                if (!payloadRoot.TryGetProperty("Type", out JsonElement typeElement) || typeElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(type = typeElement.GetString() ?? string.Empty))
                {
                    OnStatusMessage(MessageLevel.Warning, "Cannot process event buffer-block, failed to parse 'Type' field");
                    continue;
                }

                if (!payloadRoot.TryGetProperty("StartTime", out JsonElement startTimeElement) || !startTimeElement.TryGetInt64(out startTime))
                {
                    OnStatusMessage(MessageLevel.Warning, "Cannot process event buffer-block, failed to parse 'StartTime' field");
                    continue;
                }

                if (!payloadRoot.TryGetProperty("EndTime", out JsonElement endTimeElement) || !endTimeElement.TryGetInt64(out endTime))
                {
                    OnStatusMessage(MessageLevel.Warning, "Cannot process event buffer-block, failed to parse 'EndTime' field");
                    continue;
                }

                if (!payloadRoot.TryGetProperty("Value", out JsonElement valueElement) || !valueElement.TryGetDouble(out value))
                {
                    OnStatusMessage(MessageLevel.Warning, "Cannot process event buffer-block, failed to parse 'Value' field");
                    continue;
                }

                details = payloadRoot.TryGetProperty("EventDetails", out JsonElement detailsElement) && detailsElement.ValueKind == JsonValueKind.String
                    ? detailsElement.GetString() ?? string.Empty
                    : string.Empty;
            }
            catch (JsonException ex)
            {
                // Malformed JSON skips only this event.
                OnStatusMessage(MessageLevel.Warning, $"Failed to parse event buffer-block JSON payload: {ex.Message}");
                continue;
            }

            Ticks eventStart = startTime;
            Ticks eventEnd = endTime;
            // The signal must resolve to a known measurement key, whose metadata the alarm
            // measurement carries.
            MeasurementKey key = MeasurementKey.LookUpBySignalID(signalID);

            if (key == MeasurementKey.Undefined)
            {
                OnStatusMessage(MessageLevel.Warning, $"Failed to process event buffer-block, cannot find measurement key for signal {signalID:D}");
                continue;
            }

            // Value 0 with EndTime 1000 gives 1000, and value 2.5 with StartTime 500 gives 500. A
            // NaN value matches neither branch, and neither does a nonpositive preferred time, so
            // both fall back to current UTC time.
            Ticks eventTime;

            // This is a just-in-case the measurement timestamp is not set to current time by data publisher and ends up being outside
            // data subscriber's time range when being inserted into historian via openHistorian 1.0's data writer functionality
            if (value == 0 && eventEnd > 0)
                eventTime = eventEnd;
            else if (value is > 0 or < 0 && eventStart > 0)
                eventTime = eventStart;
            else
                eventTime = DateTime.UtcNow;

            // Timestamp is the time of receipt, while AlarmTimestamp carries the chosen event
            // time.
            AlarmMeasurement eventMeasurement = new()
            {
                Timestamp = DateTime.UtcNow,
                AlarmTimestamp = eventTime,
                Value = value,
                AlarmID = eventID,
                Metadata = key.Metadata
            };

            using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
            TableOperations<EventDetails> eventDetailsTable = new(database);
            // A database connection is opened for each event and disposed at the end of its
            // iteration; the record is found by event GUID.
            EventDetails? eventDetailsRecord = eventDetailsTable.QueryRecordWhere("EventGuid = {0}", eventID);

            // A zero value closes an existing event by changing only its end time.
            if (value == 0)
            {
                // Zero severity indicates end of event
                if (eventDetailsRecord is null)
                {
                    // Without a record the event is skipped entirely: no measurement is published
                    // and the last event time stays unchanged.
                    OnStatusMessage(MessageLevel.Warning, $"Failed to find existing event record \"{eventID}\" to update end of event");
                    continue;
                }

                eventDetailsRecord.EndTime = eventEnd;
                eventDetailsTable.UpdateRecord(eventDetailsRecord);
            }
            else
            {
                // A nonzero value creates the record or rewrites an existing one with the same
                // GUID; EndTime stays null unless the payload gave a positive end.
                eventDetailsRecord ??= eventDetailsTable.NewRecord();
                eventDetailsRecord.StartTime = eventStart;
                eventDetailsRecord.EndTime = eventEnd > 0 ? (DateTime)eventEnd : null;
                eventDetailsRecord.EventGuid = eventID;
                eventDetailsRecord.Type = type;
                eventDetailsRecord.MeasurementID = signalID;
                eventDetailsRecord.Details = details;
                eventDetailsTable.AddNewOrUpdateRecord(eventDetailsRecord);
            }

            // Publish corresponding event measurement
            OnNewMeasurements([eventMeasurement]);

            // The last event time only moves forward: with 500 stored, events starting at 700 and
            // then 600 leave 700 saved.
            if (eventStart > m_lastEventTime)
            {
                m_lastEventTime = eventStart;
                WriteLastEventTime(m_lastEventTime);
            }

            // Pauses half a second after each event that gets this far, so N such events take at
            // least N × 0.5 s.
            Thread.Sleep(500);
        }
    }

    #endregion

    #region [ Static ]

    /// <summary>
    /// Signal ID of the buffer-block measurement paired with its copied JSON payload.
    /// </summary>
    private readonly record struct PendingEvent(Guid SignalID, byte[] Payload);

    #endregion
}
