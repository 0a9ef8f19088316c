/*
 * Reads the UI attributes on DataSubscriber and IBRCentralEvent, joins each AssemblyName and
 * ResourceName into a manifest resource name, and checks that the declaring type's assembly has a
 * non-empty stream under that name.
 */
using System.Reflection;
using Gemstone.Timeseries.Adapters;
using IBRCentralDataProxyAdapter;
using waveAppsDataTransfer;

namespace Tests;

// Each UI resource that an attribute names is embedded, under that name, and not empty.
public class UIResourceTests
{
    [Fact]
    public void ResourcesNamedByTheAttributesAreEmbedded()
    {
        (Assembly Assembly, string Name)[] resources =
        [
            .. typeof(DataSubscriber).GetCustomAttributes<UIAdapterProtocolAttribute>().Select(ui => (typeof(DataSubscriber).Assembly, ui.AssemblyName + ui.ResourceName)),
            .. typeof(IBRCentralEvent).GetCustomAttributes<UIResourceAttribute>().Select(ui => (typeof(IBRCentralEvent).Assembly, ui.AssemblyName + ui.ResourceName))
        ];

        // Four attributes in all, so losing one fails here before any lookup runs.
        Assert.Equal(4, resources.Length);

        foreach ((Assembly assembly, string name) in resources)
        {
            using Stream? resource = assembly.GetManifestResourceStream(name);
            Assert.True(resource is { Length: > 0 }, name);
        }
    }
}
