using Gemstone;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using static Gemstone.Timeseries.MeasurementKey;
using MessageLevel = Gemstone.Diagnostics.MessageLevel;
using ServerResponse = sttp.ServerResponse;
using ServerCommand = sttp.ServerCommand;

namespace waveAppsDataTransfer;

/// <summary>
/// Represents a STTP publisher that publishes data for the waveApps Substation Publisher.
/// </summary>
[Description("waveApps Substation Publisher: Server component that allows waveApps compatible IEEE 2664 STTP-style subscription connections for streaming data and events.")]
[EditorBrowsable(EditorBrowsableState.Always)]
public sealed class DataPublisher : sttp.DataPublisher
{
    #region [ Members ]

    private DataSet? m_hostDataSource;
    private DataSet? m_filteredDataSource;
    /// <summary>
    /// Filled by the thread pool scan and drained by ProcessAlarmEvents.
    /// </summary>
    private readonly ConcurrentQueue<(Guid MeasurementID, Guid AlarmID, bool IsEndOfEvent)> m_alarmEvents; // Alarm raise and clear events
    private readonly LongSynchronizedOperation m_processAlarmEvents; // Alarm event processing operation

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="DataPublisher"/>.
    /// </summary>
    public DataPublisher()
    {
        ClientConnected += DataPublisher_ClientConnected;

        // Set default Listen to All connection string for testing
        ConnectionString = $"commandChannel={{server=publisher.example:7260; interface=0.0.0.0}}; InputMeasurementKeys=FILTER ActiveMeasurements WHERE SignalType='ALRM'";

        m_alarmEvents = [];

        // Errors thrown by a processing pass are reported through OnProcessException.
        m_processAlarmEvents = new LongSynchronizedOperation(ProcessAlarmEvents, ex =>
        {
            OnProcessException(MessageLevel.Error, ex);
        });
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the data source available to this <see cref="DataPublisher"/>.
    /// </summary>
    public override DataSet? DataSource
    {
        get => m_filteredDataSource;
        // The unfiltered set is kept so it can be filtered again when the keys change. Readers
        // only ever get the filtered copy.
        set
        {
            // Track original source in case this data set needs to be adjusted at run-time
            m_hostDataSource = value;

            // Quickly exit trying to filter data source if value was not specified
            if (value is null)
            {
                m_filteredDataSource = null;
                return;
            }

            // Update key - this may already be done by Initialize method, but we need to handle when the
            // data source is assigned at run-time, especially when an error may be thrown
            if (Initialized)
                ParseConfiguredInputs();

            // Create a filtered data set containing only the active measurements for the specified input keys
            m_filteredDataSource = FilterDataSource(value);
        }
    }

    /// <summary>
    /// Gets or sets the input measurement keys, updating the metadata tables when assigned.
    /// </summary>
    public override MeasurementKey[] InputMeasurementKeys
    {
        get => base.InputMeasurementKeys;
        set
        {
            base.InputMeasurementKeys = value;

            if (value is null)
                return;

            // Rebuilding here keeps the metadata queries in step with the keys, including the
            // empty list set by ParseConfiguredInputs.
            MetadataTables = GetFilteredMetadataTables();
        }
    }

    /// <summary>
    /// Gets set of database tables from the data source to publish to subscriber.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override string MetadataTables
    {
        // Overridden to hide it from editors. Any value set here is replaced the next time the
        // input keys are assigned.
        get => base.MetadataTables;
        set => base.MetadataTables = value;
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes <see cref="DataPublisher"/>.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        // Must follow base.Initialize and come before filtering, because both the filter and the
        // metadata queries read the parsed keys.
        ParseConfiguredInputs();

        // Create a filtered data set containing only the active measurements for the specified input keys
        if (m_hostDataSource is not null)
            m_filteredDataSource = FilterDataSource(m_hostDataSource);

        // Setup metadata tables to filter data source based on input keys
        MetadataTables = GetFilteredMetadataTables();
    }

    private void ParseConfiguredInputs()
    {
        // Without a host data source or a configured setting the keys become empty.
        if (m_hostDataSource is not null && Settings.TryGetValue(nameof(InputMeasurementKeys), out string? setting))
            InputMeasurementKeys = AdapterBase.ParseInputMeasurementKeys(m_hostDataSource, true, setting, "ActiveMeasurements");
        else
            InputMeasurementKeys = [];
    }

    private DataSet FilterDataSource(DataSet hostDataSource)
    {
        // Update based on current measurement keys
        string signalIDs = GetInputSignalIDs();

        DataTable activeMeasurementsTable = hostDataSource.Tables["ActiveMeasurements"]!;
        // Selects only the rows whose SignalID is among the current input keys.
        DataRow[] activeMeasurementRows = activeMeasurementsTable.Select($"SignalID IN ({signalIDs})");

        DataSet filteredDataSource = new(hostDataSource.DataSetName);
        // Clone copies the schema without rows, which gives ImportRow a table with matching
        // columns.
        filteredDataSource.Tables.Add(activeMeasurementsTable.Clone());

        DataTable filteredActiveMeasurementsTable = filteredDataSource.Tables["ActiveMeasurements"]!;

        foreach (DataRow activeMeasurementRow in activeMeasurementRows)
            filteredActiveMeasurementsTable.ImportRow(activeMeasurementRow);

        return filteredDataSource;
    }

    /// <summary>
    /// Handles user commands received from the subscriber.
    /// </summary>
    /// <param name="connection">Reference to the active client connection.</param>
    /// <param name="command"><see cref="ServerCommand"/> to execute.</param>
    /// <param name="buffer">Data buffer containing command data to execute.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> where command data begins.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    protected override void HandleUserCommand(sttp.SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
        switch (command)
        {
            case ServerCommand.UserCommand00:
                // The buffer must hold at least 8 bytes from startIndex. A value of zero or less
                // replays every stored event. Ticks above DateTime.MaxValue.Ticks make the
                // DateTime constructor throw.
                long ticks = BigEndian.ToInt64(buffer, startIndex);

                using (AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance))
                {
                    TableOperations<EventDetails> eventDetailsTable = new(database);

                    // The comparison is strict, so an event that starts exactly at the requested
                    // time is not replayed.
                    foreach (EventDetails eventDetails in ticks > 0
                        ? eventDetailsTable.QueryRecordsWhere("StartTime > {0}", new DateTime(ticks, DateTimeKind.Utc))
                        : eventDetailsTable.QueryRecords())
                    {
                        if (eventDetails is not null)
                        {
                            SendEventPublication(eventDetails, isEndOfEvent: false);

                            // A replayed event that has not ended yet gets only its start notice.
                            if (eventDetails.EndTime is { Ticks: > 0 })
                                SendEventPublication(eventDetails, isEndOfEvent: true);
                        }
                    }
                }

                break;
            case ServerCommand.UserCommand02:
                OnStatusMessage(MessageLevel.Info, $"waveApps central subscriber \"{connection.ConnectionID}\" processed test response to command {command}: {Encoding.UTF8.GetString(buffer, startIndex, length)}");
                break;
            default:
                OnStatusMessage(MessageLevel.Warning, $"Received unhandled user command {command} from client {connection.ConnectionID}");
                break;
        }
    }

    /// <summary>
    /// Tests the connection by sending a command response to the first, only expected, connected client.
    /// </summary>
    [AdapterCommand("Tests the connection by sending a command response to the first, only expected, connected client.")]
    public void TestConnection()
    {
        // When no client is connected, Keys is empty and this yields Guid.Empty. Only the first
        // client is tested.
        Guid clientID = ClientConnections.Keys.FirstOrDefault();

        if (clientID == Guid.Empty)
        {
            OnStatusMessage(MessageLevel.Warning, "No connected clients, cannot send connection test command response");
            return;
        }

        string testResponse = $"Connection Test ({DateTime.Now:O})";

        // The subscriber's reply arrives as UserCommand02 and is logged in HandleUserCommand.
        if (SendUserCommandResponse(clientID, ServerResponse.UserResponse02, ServerCommand.UserCommand02, Encoding.UTF8.GetBytes(testResponse)))
            OnStatusMessage(MessageLevel.Info, $"Connection test command response sent to first connected client: {testResponse}");
        else
            OnStatusMessage(MessageLevel.Error, $"Failed to send connection test command response to first connected client: {testResponse}");
    }

    private void DataPublisher_ClientConnected(object? sender, Gemstone.EventArgs<Guid, string, string> e)
    {
        string connectionID = e.Argument2;
        string subscriberID = e.Argument3;
        OnStatusMessage(MessageLevel.Info, $"waveApps central subscriber client \"{connectionID}\" connected: {subscriberID}");
    }

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        // Avoid redundant enumeration
        IList<IMeasurement> measurementList = measurements as IList<IMeasurement> ?? measurements?.ToList() ?? [];

        if (measurementList.Count == 0)
            return;

        base.QueueMeasurementsForProcessing(measurementList);

        // Look for "EVENT" alarm measurements to trigger outbound event publications
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Filter input measurements to only include those for "EVENT" alarms
                IEnumerable<AlarmMeasurement> eventAlarmMeasurements = measurementList
                    .OfType<AlarmMeasurement>()
                    .Where(measurement => measurement.Metadata.Key.Source.Equals("EVENT", StringComparison.OrdinalIgnoreCase));

                // Get map of measurement Guid values to alarm Guid values to lookup event details in the database
                foreach ((Guid measurementID, Guid alarmID, bool isEndOfEvent) in eventAlarmMeasurements.Select(measurement => (measurement.ID, measurement.AlarmID, isEndOfEvent: measurement.AdjustedValue == 0.0D)))
                    m_alarmEvents.Enqueue((measurementID, alarmID, isEndOfEvent));

                // Only one ProcessAlarmEvents pass runs at a time. Events queued while a pass is
                // running are left for a later pass.
                if (!m_alarmEvents.IsEmpty)
                    m_processAlarmEvents.RunAsync();
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Error, new InvalidOperationException($"Failed to queue alarm events: {ex.Message}", ex));
            }
        });
    }

    private void ProcessAlarmEvents()
    {
        List<(Guid MeasurementID, Guid AlarmID, bool IsEndOfEvent)> alarmEvents = [];

        // Drains the queue before opening a connection, so a pass that finds it already emptied by
        // another pass returns without touching the database.
        while (m_alarmEvents.TryDequeue(out (Guid MeasurementID, Guid AlarmID, bool IsEndOfEvent) currentAlarmEvent))
            alarmEvents.Add(currentAlarmEvent);

        if (alarmEvents.Count == 0)
            return;

        using AdoDataConnection connection = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> eventDetailsTable = new(connection);

        foreach ((Guid measurementID, Guid alarmID, bool isEndOfEvent) in alarmEvents)
        {
            // Lookup event details in the database based on alarm ID
            EventDetails? eventDetails = eventDetailsTable.QueryRecordWhere("EventGuid = {0}", alarmID);

            if (eventDetails is null)
            {
                OnStatusMessage(MessageLevel.Warning, $"Measurement with SignalID \"{measurementID}\" triggered alarm event \"{alarmID}\", but no matching event details were found in the database");
                continue;
            }

            // Publish event details to waveApps subscribers
            SendEventPublication(eventDetails, isEndOfEvent);
        }
    }

    /// <summary>
    /// Keeps the IN list non-empty so the SQL still parses when there are no keys. Two keys give
    /// "'xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx','yyyyyyyy-...'" in "D" format.
    /// </summary>
    private string GetInputSignalIDs() => InputMeasurementKeys is not null && InputMeasurementKeys.Length > 0 ? string.Join(',', InputMeasurementKeys.Select(key => $"'{key.SignalID:D}'")) : $"'{Guid.Empty:D}'";

    private string GetFilteredMetadataTables()
    {
        string signalIDs = GetInputSignalIDs();

        // Publishes only non-concentrator devices that own a selected measurement, the selected
        // measurements themselves, the phasors of those devices, and the schema version.
        return
        $"""
        SELECT UniqueID, OriginalSource, IsConcentrator, Acronym, Name, AccessID, ParentAcronym, CompanyAcronym, VendorAcronym, VendorDeviceName, Longitude, Latitude, InterconnectionName, ContactList, Enabled, UpdatedOn
          FROM DeviceDetail
          WHERE IsConcentrator = 0 AND EXISTS (
            SELECT 1
              FROM MeasurementDetail
              WHERE MeasurementDetail.DeviceAcronym = DeviceDetail.Acronym AND 
                    MeasurementDetail.SignalID IN ({signalIDs}));
        SELECT DeviceAcronym, ID, SignalID, PointTag, AlternateTag, SignalReference, SignalAcronym, PhasorSourceIndex, Description, Internal, Enabled, UpdatedOn
          FROM MeasurementDetail
          WHERE SignalID IN ({signalIDs});
        SELECT ID, DeviceAcronym, Label, Type, Phase, PrimaryVoltageID, SecondaryVoltageID, SourceIndex, BaseKV, UpdatedOn
          FROM PhasorDetail
          WHERE EXISTS (
            SELECT 1
              FROM MeasurementDetail
              WHERE MeasurementDetail.DeviceAcronym = PhasorDetail.DeviceAcronym AND
                    MeasurementDetail.SignalID IN ({signalIDs}));
        SELECT TOP 1 Version AS VersionNumber
          FROM VersionInfo AS SchemaVersion
        """;
    }

    private void SendEventPublication(EventDetails eventDetails, bool isEndOfEvent)
    {
        Guid signalID = eventDetails.MeasurementID;
        MeasurementKey measurementKey = LookUpBySignalID(signalID);

        // Events whose signal has no measurement key are logged and not published.
        if (measurementKey == Undefined)
        {
            OnStatusMessage(MessageLevel.Error, $"Cannot publish \"{eventDetails.Type}\" event for unmapped signal {signalID:D} (event ID {eventDetails.EventGuid:D})");
            return;
        }

        // Publish event details to waveApps subscribers
        long startTimeTicks = eventDetails.StartTime.Ticks;
        // An event still open has a null EndTime, which is sent as 0.
        long endTimeTicks = eventDetails.EndTime?.Ticks ?? 0;

        byte[] serializedEventDetails = JsonSerializer.SerializeToUtf8Bytes(new
        {
            EventID = eventDetails.EventGuid,
            Type = eventDetails.Type,
            StartTime = startTimeTicks,
            EndTime = endTimeTicks,
            Value = isEndOfEvent ? 0.0D : 1.0D,
            EventDetails = eventDetails.Details
        });

        BufferBlockMeasurement eventMeasurement = new(serializedEventDetails, 0, serializedEventDetails.Length)
        {
            Metadata = measurementKey.Metadata,
            Timestamp = isEndOfEvent ? endTimeTicks : startTimeTicks,
            RequireConfirmation = true
        };

        // Calls the base directly so the event measurement is not sent through this class's alarm
        // scan again.
        base.QueueMeasurementsForProcessing([eventMeasurement]);
        OnStatusMessage(MessageLevel.Info, $"Queued \"{eventDetails.Type}\" event for measurement with signal ID \"{signalID:D}\" and event ID \"{eventDetails.EventGuid:D}\" ({(isEndOfEvent ? "end" : "start")}) as a {serializedEventDetails.Length:N0}-byte BufferBlock");
    }

    #endregion
}
