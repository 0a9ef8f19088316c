/*
 * Runs DataPublisher and DataSubscriber through Initialize twice on the same instance and checks
 * what each connection string leaves in DataSource, the publisher's MetadataTables and the
 * subscriber's Status. The second Initialize must reflect only the new string.
 */
using waveAppsDataTransfer;

namespace Tests;

// Publisher and subscriber Initialize as a host drives it, with the connection-string rules it rests on.
public class InitializeTests
{
    [Fact]
    public void PublisherKeepsToItsInputKeys()
    {
        DataPublisher publisher = new()
        {
            Name = "SUBSTATION",
            ConnectionString = "commandChannel={server=localhost:7260; interface=0.0.0.0}; InputMeasurementKeys=FILTER ActiveMeasurements WHERE SignalType='ALRM'",
            DataSource = TestData.DataSource()
        };

        publisher.Initialize();

        // After Initialize the publisher's DataSource holds only the rows its ALRM filter
        // selected, in table order, so the FREQ row can't reach the metadata filter either.
        Assert.Equal([TestData.SiteA.ToString(), TestData.SiteB.ToString(), TestData.Central.ToString()], TestData.SignalIDs(publisher.DataSource!));
        Assert.Contains($"SignalID IN ('{TestData.SiteA}','{TestData.SiteB}','{TestData.Central}')", publisher.MetadataTables);
        Assert.DoesNotContain(TestData.Frequency.ToString(), publisher.MetadataTables);

        // With no InputMeasurementKeys no rows remain, yet the metadata filter still keeps one
        // entry, the empty Guid.
        publisher.ConnectionString = "commandChannel={server=localhost:7260}";
        publisher.Initialize();

        Assert.Empty(TestData.SignalIDs(publisher.DataSource!));
        Assert.Contains($"SignalID IN ('{Guid.Empty}')", publisher.MetadataTables);
    }

    [Fact]
    public void SubscriberFallsBackToNameAndSummarizesOutputTypes()
    {
        DataSubscriber subscriber = new() { Name = "CENTRAL", DataSource = TestData.DataSource() };
        // Each pass either appends to this default string or goes back to it.
        string defaultConnectionString = subscriber.ConnectionString;

        // OutputMeasurements names one ALRM row by ID and the FREQ row by point tag, so Status
        // counts one of each type; line endings are normalized before the singular "signal" is
        // matched.
        subscriber.ConnectionString = defaultConnectionString + "; SubstationID=SUB1; OutputMeasurements={EVENT:1; SITE_A:FREQ}";
        subscriber.Initialize();

        Assert.Equal("SUB1", subscriber.SubstationID);
        Assert.Equal(-1.0D, subscriber.DataLossInterval);
        Assert.Contains("Substation ID: SUB1", subscriber.Status);
        Assert.Contains(" 1 ALRM signal\n", subscriber.Status.ReplaceLineEndings("\n"));
        Assert.Contains(" 1 FREQ signal\n", subscriber.Status.ReplaceLineEndings("\n"));

        // On the default string, SubstationID comes from Name, and Status counts the three ALRM
        // rows and no FREQ.
        subscriber.ConnectionString = defaultConnectionString;
        subscriber.Initialize();

        Assert.Equal("CENTRAL", subscriber.SubstationID);
        Assert.Contains(" 3 ALRM signals", subscriber.Status);
        Assert.DoesNotContain("FREQ", subscriber.Status);
    }
}
