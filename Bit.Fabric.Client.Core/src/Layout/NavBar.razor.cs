/*
 * Expands the given URLs into one array: the URLs as passed, then every culture URL returned for
 * each.
 */
using Bit.BlazorUI;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Layout;

public partial class NavBar
{
    private static string[] AddressesOf(params string[] urls)
    {
        var listOfAddresses = new List<string>();

        listOfAddresses.AddRange(urls);
        // Culture URLs come after all the originals, in the order of the input URLs.
        listOfAddresses.AddRange(urls.SelectMany(CultureInfoManager.GetCultureUrls));

        return listOfAddresses.ToArray();
    }
}
