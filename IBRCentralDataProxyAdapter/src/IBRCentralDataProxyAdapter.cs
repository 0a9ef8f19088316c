using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IBRCentralDataProxyAdapter;

/// <summary>
/// Receives IBR nuisance trip field events from the sites and forwards them to the central
/// IBR nuisance trip engine process.
/// </summary>
public class IBRCentralDataProxyAdapter : WaveApps.PythonDataProxyBase
{
    // Event type of the IBR nuisance trip field event details
    private const string FieldEventType = "IBRNuisanceTripDetection";

    /// <summary>
    /// Gets or sets how close, in seconds, the start times of field IBR events must be to
    /// belong to the same disturbance, transfered as configuration to the Python process.
    /// </summary>
    [ConnectionStringParameter, DefaultValue(0.5D), Description("Defines how close, in seconds, the start times of field IBR events must be to belong to the same disturbance"), AmbientValue("grouping_window_s"), Label("Grouping Window (s)")]
    public double GroupingWindow { get; set; }

    /// <summary>
    /// Gets or sets how long, in seconds, a disturbance waits after its first field report
    /// before its first notification, so the other IBRs can report.
    /// </summary>
    [ConnectionStringParameter, DefaultValue(5.0D), Description("Defines how long, in seconds, a disturbance waits after its first field report before its first notification, so the other IBRs can report"), AmbientValue("first_notice_s"), Label("First Notice (s)")]
    public double FirstNotice { get; set; }

    /// <summary>
    /// Gets or sets the measurement for the central IBR event.
    /// </summary>
    [ConnectionStringParameter(IgnoreWhenParsing = true), Description("Defines the measurement for the central IBR event"), AmbientValue("event_signalid"), Label("Central Event Measurement")]
    public MeasurementKey? CentralEvent { get; set; }

    /// <summary>
    /// Gets or sets the IBR nuisance trip field event measurements of the sites.
    /// </summary>
    [ConnectionStringParameter(IgnoreWhenParsing = true), Description("Defines the IBR nuisance trip field event measurements of the sites"), Label("Field Event Measurements")]
    public MeasurementKey[]? FieldEvents { get; set; }

    /// <inheritdoc />
    public override void Initialize()
    {
        base.Initialize();

        // A missing setting leaves CentralEvent null, but a setting that parses to no key throws.
        if (Settings.TryGetValue(nameof(CentralEvent), out string? setting))
            CentralEvent = ParseInputMeasurementKeys(DataSource, false, setting).FirstOrDefault() ?? throw new InvalidOperationException($"{nameof(CentralEvent)} not defined");

        if (Settings.TryGetValue(nameof(FieldEvents), out setting))
            FieldEvents = ParseInputMeasurementKeys(DataSource, false, setting).ToArray();

        // Only the field events are inputs. Without them, the input list is empty.
        InputMeasurementKeys = FieldEvents ?? [];
    }

    /// <inheritdoc />
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        // Alarms with a value of zero or an empty AlarmID are dropped, since only a nonzero alarm
        // with an ID can be matched to stored details.
        List<AlarmMeasurement> fieldEvents = measurements.OfType<AlarmMeasurement>().Where(alarm => alarm.Value != 0.0D && alarm.AlarmID != Guid.Empty).ToList();

        // Returning here avoids opening a database connection when the batch holds no usable
        // alarm.
        if (fieldEvents.Count == 0)
            return;

        using AdoDataConnection connection = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> eventTable = new(connection);
        List<IMeasurement> transformed = [];

        foreach (AlarmMeasurement alarm in fieldEvents)
        {
            EventDetails? details = eventTable.QueryRecordWhere("EventGuid = {0}", alarm.AlarmID);

            // The type check keeps details stored for other event types from being forwarded as
            // field events.
            if (details is null || details.Type != FieldEventType || string.IsNullOrEmpty(details.Details))
            {
                OnStatusMessage(MessageLevel.Warning, $"No {FieldEventType} details found for event {alarm.AlarmID:D} on \"{alarm.Key}\", not sent to Python");
                continue;
            }

            JsonNode? detailsNode;

            try
            {
                // The JSON text "null" parses to a null node without throwing, so Details is then
                // sent as null.
                detailsNode = JsonNode.Parse(details.Details);
            }
            catch (JsonException ex)
            {
                OnStatusMessage(MessageLevel.Warning, $"{FieldEventType} details for event {alarm.AlarmID:D} on \"{alarm.Key}\" are not JSON, not sent to Python: {ex.Message}");
                continue;
            }

            // Site falls back to the measurement key text when the alarm has no tag name. EndTime
            // is sent as null while the event has no end.
            JsonObject eventData = new()
            {
                ["Site"] = string.IsNullOrEmpty(alarm.TagName) ? alarm.Key.ToString() : alarm.TagName,
                ["FieldEventID"] = details.EventGuid.ToString("D"),
                ["StartTime"] = ToUnixSeconds(details.StartTime),
                ["EndTime"] = details.EndTime.HasValue ? ToUnixSeconds(details.EndTime.Value) : null,
                ["Details"] = detailsNode
            };

            // The JSON goes in the buffer while keeping the alarm's metadata and time
            byte[] buffer = Encoding.UTF8.GetBytes(eventData.ToJsonString());

            transformed.Add(new BufferBlockMeasurement(buffer, 0, buffer.Length)
            {
                Metadata = alarm.Metadata,
                Timestamp = alarm.Timestamp,
                RequireConfirmation = true
            });
        }

        // The base queue is called only when at least one alarm was converted.
        if (transformed.Count > 0)
            base.QueueMeasurementsForProcessing(transformed);
    }

    /// <summary>
    /// Stored times are relabelled as UTC without conversion, so they must already be UTC. Example:
    /// 2000-01-01 00:00:00 gives 946684800.0 seconds.
    /// </summary>
    private static double ToUnixSeconds(DateTime time) => (DateTime.SpecifyKind(time, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalSeconds;
}
