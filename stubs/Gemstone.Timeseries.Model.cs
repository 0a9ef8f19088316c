// Stand-in for Gemstone.Timeseries.Model, which no registry serves: the stored event record.
namespace Gemstone.Timeseries.Model;

public class EventDetails
{
    public int ID { get; set; }
    public Guid EventGuid { get; set; }
    public string Type { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Guid MeasurementID { get; set; }
    public string Details { get; set; } = string.Empty;
}
