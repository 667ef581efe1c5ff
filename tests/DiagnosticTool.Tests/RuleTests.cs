/*
 * The rules that discovery rests on: how a device's reply becomes a device-list entry, and which
 * interface kinds are offered. These call the program's methods directly and send nothing.
 */
using QuameTec;
using System.Net.NetworkInformation;

/// <summary>
/// Each test calls a static method of Program and compares its result with fixed values, and each
/// InlineData row of a theory runs as its own case.
/// </summary>
public class RuleTests
{
    [Fact]
    public void FiveFieldReplyBecomesADeviceListLine()
    {
        Connector? connector = Program.ConvertStringIntoConnectorObject("SecurityHUB [2.1]|MAC: 02:00:00:00:00:02|IP: 10.55.0.2|Subnet: 255.255.255.0|x");

        Assert.NotNull(connector);
        Assert.Equal(("2.1", "02:00:00:00:00:02", "10.55.0.2", "255.255.255.0"), (connector.Version, connector.MAC, connector.IP, connector.Mask));
        // The unselected string ends in a space where "[SELECTED]" goes, which is why JobTests
        // trims line ends before matching.
        Assert.Equal("SecurityHUB ver.2.1 MAC: 02:00:00:00:00:02 IP:10.55.0.2/255.255.255.0 ", connector.ToString());
        connector.IsSelected = true;
        Assert.Equal("SecurityHUB ver.2.1 MAC: 02:00:00:00:00:02 IP:10.55.0.2/255.255.255.0 [SELECTED]", connector.ToString());
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("SEC_HUB -GETID")]
    [InlineData("SecurityHUB [2.1]|MAC: 02:00:00:00:00:02|IP: 10.55.0.2|Subnet: 255.255.255.0|x|y")]
    public void BlankRepliesAndOtherFieldCountsAreIgnored(string reply)
    {
        Assert.Null(Program.ConvertStringIntoConnectorObject(reply));
    }

    [Theory]
    [InlineData(NetworkInterfaceType.Ethernet, true)]
    [InlineData(NetworkInterfaceType.Wireless80211, true)]
    [InlineData(NetworkInterfaceType.Tunnel, true)]
    [InlineData(NetworkInterfaceType.Loopback, false)]
    public void EthernetWiFiAndTunnelInterfacesAreOffered(NetworkInterfaceType type, bool offered)
    {
        Assert.Equal(offered, Program.IsNetworkInterfaceTypeInterestIngFromUserPointOfView(type));
    }
}
