/*
 * Stand-in for the hub hardware, written only from what the diagnostic tool sends and reads. One
 * runs in each device namespace that stubs/hublan.sh makes. It answers the tool's commands on UDP
 * port 55600 with its own interface's address, mask and MAC, and keeps a log of the requests it
 * receives, which a restart clears.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

internal class Program
{
    private static void Main(string[] args)
    {
        string version = args.Length > 0 ? args[0] : "2.1";

        // The first non-loopback interface with an IPv4 address is the device's own.
        var (address, physicalAddress) = NetworkInterface.GetAllNetworkInterfaces()
            .Where(_ => _.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses
                .Where(_ => _.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(_ => (_, ni.GetPhysicalAddress())))
            .First();
        string mac = string.Join(":", physicalAddress.GetAddressBytes().Select(_ => _.ToString("X2")));

        // The device's clock, as its log and its date-and-time reply show it.
        string Now() => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";

        var uptime = Stopwatch.StartNew();
        var log = new List<string> { $"{Now()} Device started, firmware {version}" };

        using var udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 55600));
        Console.WriteLine($"Hub stand-in {address.Address} listening on UDP port 55600");
        while (true)
        {
            var sender = new IPEndPoint(IPAddress.Any, 0);
            string command = Encoding.ASCII.GetString(udpClient.Receive(ref sender));
            log.Add($"{Now()} {command} from {sender}");

            // Unknown commands are only logged.
            string? reply = null;
            switch (command)
            {
                case "SEC_HUB -GETID":
                    reply = $"SecurityHUB [{version}]|MAC: {mac}|IP: {address.Address}|Subnet: {address.IPv4Mask}|Uptime: {(int)uptime.Elapsed.TotalSeconds} s";
                    break;
                case "SEC_HUB -GETLOGS":
                    reply = string.Join(Environment.NewLine, log);
                    break;
                case "SEC_HUB -GETDATETIME":
                    reply = Now();
                    break;
                case "SEC_HUB -RESET":
                    // The tool reads no reply; the restart clears the log and the uptime.
                    uptime.Restart();
                    log.Clear();
                    log.Add($"{Now()} Device restarted, firmware {version}");
                    break;
            }

            if (reply != null)
            {
                byte[] replyBytes = Encoding.UTF8.GetBytes(reply);
                udpClient.Send(replyBytes, replyBytes.Length, sender);
            }
        }
    }
}
