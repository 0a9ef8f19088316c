using Gemstone.Timeseries.Adapters;

namespace IBRCentralDataProxyAdapter;

/// <summary>
/// The details of a disturbance from the IBR centralization engine, with per IBR details.
/// </summary>
[EventType("IBRCentralEvent")]
[UIResource("IBRCentralDataProxyAdapter", ".UI.main.js"), UIResource("IBRCentralDataProxyAdapter", ".UI.chunk.js")]
public class IBRCentralEvent : IEventType
{
    /// <summary>
    /// Start time of the disturbance, in the Unix time epoch seconds.
    /// </summary>
    public double DisturbanceTime { get; set; }

    /// <summary>
    /// How close, in seconds, the start times of field IBR events must be to belong to the
    /// same disturbance, from when the disturbance was processed.
    /// </summary>
    public double GroupingWindow { get; set; }

    /// <summary>
    /// Count of IBRs of the disturbance.
    /// </summary>
    public int IBRCount { get; set; }

    /// <summary>
    /// Status counts of the disturbance. Should add up to the IBR count.
    /// </summary>
    public IBRStatusCounts StatusCounts { get; set; } = new();

    /// <summary>
    /// Trip compliance counts of the disturbance.
    /// </summary>
    public IBRComplianceCounts TripCompliance { get; set; } = new();

    /// <summary>
    /// Momentary cessation compliance counts of the disturbance.
    /// </summary>
    public IBRComplianceCounts MomentaryCessationCompliance { get; set; } = new();

    /// <summary>
    /// One record for each IBR of the disturbance.
    /// </summary>
    public IBRCentralSite[] IBRs { get; set; } = [];
}

/// <summary>
/// Counts of IBR statuses of an IBR central event.
/// </summary>
public class IBRStatusCounts
{
    /// <summary>
    /// IBRs with a trip status.
    /// </summary>
    public int Trip { get; set; }

    /// <summary>
    /// IBRs with a momentary cessation status.
    /// </summary>
    public int MomentaryCessation { get; set; }

    /// <summary>
    /// IBRs with a ride through status.
    /// </summary>
    public int RideThrough { get; set; }

    /// <summary>
    /// IBRs with an unknown status.
    /// </summary>
    public int Unknown { get; set; }
}

/// <summary>
/// IBR compliance counts of one type of compliance determination, of an IBR central event.
/// </summary>
public class IBRComplianceCounts
{
    /// <summary>
    /// IBRs with a compliant status.
    /// </summary>
    public int Compliant { get; set; }

    /// <summary>
    /// IBRs with a non-compliant status.
    /// </summary>
    public int NonCompliant { get; set; }

    /// <summary>
    /// IBRs with an inconclusive status.
    /// </summary>
    public int Inconclusive { get; set; }
}

/// <summary>
/// Record of one IBR of an IBR central event, from one of the field IBR nuisance trip events.
/// </summary>
public class IBRCentralSite
{
    /// <summary>
    /// Site name of the IBR, from the field event tag of the report.
    /// </summary>
    public string Site { get; set; } = string.Empty;

    /// <summary>
    /// Event ID of the field IBR nuisance trip event that was used for this record.
    /// </summary>
    public string FieldEventID { get; set; } = string.Empty;

    /// <summary>
    /// Start time of the field IBR nuisance trip event, in the Unix time epoch seconds.
    /// </summary>
    public double StartTime { get; set; }

    /// <summary>
    /// IBR status, one of Trip, MomentaryCessation, RideThrough, or Unknown.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Compliance, one of Compliant, NonCompliant, or Inconclusive.
    /// </summary>
    public string Compliance { get; set; } = string.Empty;

    /// <summary>
    /// IBR status as reported by the field IBR nuisance trip event.
    /// </summary>
    public string IBRStatus { get; set; } = string.Empty;

    /// <summary>
    /// Compliance determination as reported by the field IBR nuisance trip event.
    /// </summary>
    public string ComplianceDetermination { get; set; } = string.Empty;

    /// <summary>
    /// Standard of the compliance determination.
    /// </summary>
    public string Standard { get; set; } = string.Empty;

    /// <summary>
    /// Site latitude, if known, or <c>null</c> if site location is unknown.
    /// </summary>
    public double? Latitude { get; set; }

    /// <summary>
    /// Site longitude, if known, or <c>null</c> if site location is unknown.
    /// </summary>
    public double? Longitude { get; set; }
}
