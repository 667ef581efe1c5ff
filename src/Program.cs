/*
 * Runs a console session that picks a local IPv4 interface, broadcasts a discovery request over
 * UDP port 55600, and collects the replies into a shared list of Connector objects. Main's local
 * functions all read and write that list. Discovery fills it and marks the first entry selected,
 * SelectDevices moves the selection, and the three operations send a command to the selected entry
 * and print any reply. Discovery has to finish before the menu loop starts, because the menu is
 * shown only when the list is non-empty. Reply text is parsed by ConvertStringIntoConnectorObject,
 * and candidate interfaces come from GetActiveNetworkInterfaces.
 */
using QuameTec;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Shared by every local function below: discovery appends to it from its listener task,
        // and the menu and the commands read it afterwards.
        List<Connector> connectors = new List<Connector>();

        Console.WriteLine("SecurityHUB Diagnostic Tool 2.2");
        Console.WriteLine();

        // 1. Find active network interfaces
        List<(string ipAddress, string maskAddress, int prefixSize)> allInterfaces = GetActiveNetworkInterfaces();
        bool searchingFinished = false;
        string selectedIP = "";
        string selectedMask = "";

        // Without a usable interface there is nothing to bind or broadcast from, so the app ends
        // here.
        if (allInterfaces.Count == 0)
        {
            Console.WriteLine("Cannot found active network interfaces... App is closing");
            return;
        }

        // A single interface is taken without asking, and only its address is read here.
        if (allInterfaces.Count == 1)
        {
            selectedIP = allInterfaces[0].ipAddress;
        }
        else
        {
            Console.WriteLine($"Founded {allInterfaces.Count} network interfaces. Please selected one to scan for SecurityHub device.");
            for (int i = 0; i < allInterfaces.Count; i++)
            {
                Console.WriteLine($"{i + 1}. {allInterfaces[i].ipAddress}");
            }
            // Input is 1-based. For example, "2" with three interfaces picks index 1, while
            // non-numeric or out-of-range input ends the app.
            if (int.TryParse(Console.ReadLine(), out int selectedIdx) && selectedIdx > 0 && selectedIdx <= allInterfaces.Count)
            {
                selectedIP = allInterfaces[selectedIdx - 1].ipAddress;
                selectedMask = allInterfaces[selectedIdx - 1].maskAddress;
            }
            else
            {
                Console.WriteLine("Invalid selection... App is closing");
                return;
            }
        }
        Console.WriteLine($"Selected network interface: {selectedIP} ({selectedMask})");

        // Each pass runs both discovery calls, and each call listens for 10 seconds, which adds up
        // to the 20 seconds shown. The loop repeats only while nothing is found and the user
        // answers Y in either case. Any other answer, including null at end of input, stops the
        // search.
        while (!searchingFinished)
        {
            // 2. Search through network interface
            Console.WriteLine($"Searching for devices... (Takes 20 secs) at {DateTime.Now} ");

            // Search with returnAddress on selected IP - only if not cannot found device pg. another VLAN
            ReceiveResponsesAsync(usingIPAny: false);

            // Search again w/t returnAddress IP.Any
            ReceiveResponsesAsync(usingIPAny: true);

            // A device found in either pass ends the search at once.
            if (!connectors.Any())
            {
                Console.WriteLine("No SecurityHUB devices found in network. Try again? (Y/N)");
                var retry = Console.ReadLine();
                if (retry?.ToUpper() == "Y")
                {
                    continue;
                }
            }

            searchingFinished = true;
        }

        // 3. Print found devices
        if (connectors.Any())
        {
            bool doWork = true;
            do
            {
                Console.Clear();
                Console.WriteLine("SecurityHUB Diagnostic Tool");
                Console.WriteLine();
                Console.WriteLine("-------------");
                Console.WriteLine("- Device list");
                Console.WriteLine("-------------");
                Console.WriteLine();

                // Numbers start at 1, and SelectDevices subtracts one to get back to the list
                // index.
                int counter = 0;
                foreach (var connector in connectors)
                {
                    Console.WriteLine($"Nr {++counter}. {connector}");
                }

                Console.WriteLine();
                Console.WriteLine("-------------");
                Console.WriteLine("- Operations");
                Console.WriteLine("-------------");
                Console.WriteLine("1. Get logs from device");
                Console.WriteLine("2. Restart device");
                Console.WriteLine("3. Get date and time on device");
                // Option 4 changes meaning with the device count: it selects a device when there
                // are several and exits when there is one.
                bool isMoreThanOneConnector = connectors.Count > 1;
                if (isMoreThanOneConnector)
                {
                    Console.WriteLine("4. Select device");
                    Console.WriteLine("5. Exit");
                }
                else
                {
                    Console.WriteLine("4. Exit");
                }
                // Make selection

                string selection = Console.ReadLine();
                // Unrecognised input matches no case, so the loop clears the screen and redraws
                // the menu.
                switch (selection)
                {
                    case "1":
                        {
                            await GetLogsAsync();
                        }
                        break;
                    case "2":
                        {
                            // Restart does not wait for any reply from the device.
                            Restart();
                        }
                        break;
                    case "3":
                        {
                            await GetDateTimeAsync();
                        }
                        break;
                    case "4":
                        {
                            if (isMoreThanOneConnector)
                            {
                                SelectDevices();
                            }
                            else
                            {
                                doWork = false;
                            }
                        }
                        break;
                    // Option 5 ends the loop whatever the device count, and so does the end of input.
                    case "5":
                    case null:
                        {
                            doWork = false;
                        }
                        break;
                }

            } while (doWork);
        }

        Console.WriteLine("App closed. Press ENTER key to exit...");
        Console.ReadLine();

        // Runs one discovery pass synchronously despite its name. It binds a broadcast-enabled
        // UdpClient to port 55600 on either the selected address or IPAddress.Any, starts a
        // listener, broadcasts the ID request, and blocks until the listener stops. Errors are
        // printed and wait for ENTER, so a failed pass leaves the list as it was.
        void ReceiveResponsesAsync(bool usingIPAny = false)
        {
            try
            {
                IPAddress? parsedIp = null;
                if (usingIPAny)
                    parsedIp = IPAddress.Any;
                else
                {
                    // If parsing fails, only this pass is skipped; the IPAddress.Any pass still
                    // runs afterwards.
                    if (!IPAddress.TryParse(selectedIP, out parsedIp))
                    {
                        Console.WriteLine("Cannot parse IP: " + selectedIP);
                        return;
                    }
                }
                using var udpClient = new UdpClient
                {
                    EnableBroadcast = true,
                };
                // The request goes out from this bound port, so replies sent back to the sender's
                // port reach this socket. Disposing the client on leaving this block, also when Bind
                // or Send throws, frees the port so the next pass can bind it again.
                udpClient.Client.Bind(new IPEndPoint(parsedIp, 55600));

                // The token fires after 10 seconds, and that is how the listener loop ends: the
                // pending ReceiveAsync throws OperationCanceledException and the loop breaks. If Send
                // throws, the client is disposed early and the loop breaks on ObjectDisposedException.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var ct = cts.Token;
                // Loops on ReceiveAsync until cancellation or disposal. Any other exception is
                // printed, and receiving continues.
                var listenTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        try
                        {
                            var returnValue = await udpClient.ReceiveAsync(ct);
                            var ipEndpoint = returnValue.RemoteEndPoint;
                            var buffer = returnValue.Buffer;
                            if (buffer == null || buffer.Length == 0)
                                continue;

                            // Sprawdzamy czy z portu z którego nasłuchujemy nie dostaliśmy echa
                            if (Equals(ipEndpoint.Address, parsedIp))
                                continue;

                            // The reply is echoed to the console before parsing, so replies that
                            // fail to parse are still visible.
                            var receivedMessage = Encoding.UTF8.GetString(buffer);

                            Console.WriteLine($"Response from: {ipEndpoint}");
                            Console.WriteLine(receivedMessage ?? "");

                            Connector? conn = ConvertStringIntoConnectorObject(receivedMessage);
                            if (conn != null)
                            {
                                // An entry is added once per MAC and IP pair, so the same device
                                // answering in both passes yields a single entry. This list is
                                // modified from the listener task while Main is blocked in Wait.
                                if (!connectors.Any(_ => _.MAC == conn.MAC && _.IP == conn.IP))
                                    connectors.Add(conn);
                            }
                        }
                        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                }, ct);

                byte[] helloMessage = Encoding.ASCII.GetBytes("SEC_HUB -GETID");
                udpClient.Send(helloMessage, helloMessage.Length, new IPEndPoint(IPAddress.Broadcast, 55600));


                // Blocks the caller until the 10-second window closes.
                listenTask.Wait();

                // Marking the first entry gives the commands a target without a SelectDevices
                // call. A second pass marks the same first entry again.
                if (connectors.Count > 0)
                {
                    Connector? connector = connectors.FirstOrDefault();
                    if (connector != null)
                        connector.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
            }
        }

        void SelectDevices()
        {
            Console.WriteLine("Enter device number to select...");
            // Accepts 1 to Count as numbered in the device list; for example, "3" selects
            // connectors[2]. All flags are cleared first, so exactly one device ends up selected.
            if (int.TryParse(Console.ReadLine(), out int deviceNumberToSelect) && deviceNumberToSelect >= 1 && deviceNumberToSelect <= connectors.Count)
            {
                deviceNumberToSelect--;
                foreach (var connector in connectors)
                    connector.IsSelected = false;
                connectors[deviceNumberToSelect].IsSelected = true;

            }
            else
            {
                Console.WriteLine("Device number invalid !!!");
            }
        }

        // Sends GETLOGS to the selected device on port 55600 from an unbound client, which gets an
        // ephemeral local port on Send. It then waits up to 60 seconds for a single datagram on
        // that port, and only that first datagram is printed. Returns silently if nothing is
        // selected or the stored IP text does not parse.
        async Task GetLogsAsync()
        {
            Connector? sel = connectors.FirstOrDefault(_ => _.IsSelected);
            if (sel == null) return;

            if (!IPAddress.TryParse(sel.IP, out var addr))
                return;


            using var client = new UdpClient();
            var helloMessage = Encoding.ASCII.GetBytes("SEC_HUB -GETLOGS");
            client.Send(helloMessage, helloMessage.Length, new IPEndPoint(addr, 55600));
            Console.WriteLine("Request sended...waiting for logs");

            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var ct = cts.Token;
            try
            {
                var returnValue = await client.ReceiveAsync(ct);

                var ipEndpoint = returnValue.RemoteEndPoint;
                var buffer = returnValue.Buffer;
                if (buffer == null || buffer.Length == 0)
                {
                    Console.WriteLine("No logs...");
                    Console.WriteLine("");
                    Console.WriteLine("Press ENTER key to continue...");
                    Console.ReadLine();
                    return;
                }

                var receivedMessage = Encoding.UTF8.GetString(buffer);

                Console.WriteLine($"Logs form: {ipEndpoint} - {receivedMessage}");
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }
            catch (OperationCanceledException)
            {

                Console.WriteLine("Time is out... No logs");
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while getting logs: " + ex.ToString());
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }

        }

        // Sends RESET to the selected device, then waits for ENTER only. No reply is read, so
        // nothing confirms the device acted on it.
        void Restart()
        {
            Connector? sel = connectors.FirstOrDefault(_ => _.IsSelected);
            if (sel == null) return;

            if (!IPAddress.TryParse(sel.IP, out var addr))
                return;


            using var client = new UdpClient();
            var helloMessage = Encoding.ASCII.GetBytes("SEC_HUB -RESET");
            client.Send(helloMessage, helloMessage.Length, new IPEndPoint(addr, 55600));
            Console.WriteLine("Request sended...");
            Console.WriteLine("");
            Console.WriteLine("Press ENTER key to continue...");
            Console.ReadLine();
        }

        // Follows the same request-and-wait pattern as GetLogsAsync with the GETDATETIME command,
        // and prints the reply text as received without parsing it.
        async Task GetDateTimeAsync()
        {
            Connector? sel = connectors.FirstOrDefault(_ => _.IsSelected);
            if (sel == null) return;

            if (!IPAddress.TryParse(sel.IP, out var addr))
                return;

            using var client = new UdpClient();
            var helloMessage = Encoding.ASCII.GetBytes("SEC_HUB -GETDATETIME");
            client.Send(helloMessage, helloMessage.Length, new IPEndPoint(addr, 55600));
            Console.WriteLine("Request sended...waiting for date & time");

            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var ct = cts.Token;
            try
            {
                var returnValue = await client.ReceiveAsync(ct);

                var ipEndpoint = returnValue.RemoteEndPoint;
                var buffer = returnValue.Buffer;
                if (buffer == null || buffer.Length == 0)
                {
                    Console.WriteLine("No response...");
                    Console.WriteLine("");
                    Console.WriteLine("Press ENTER key to continue...");
                    Console.ReadLine();
                    return;
                }

                var receivedMessage = Encoding.UTF8.GetString(buffer);
                Console.WriteLine($"Date&time form: {ipEndpoint} - {receivedMessage}");
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Time is out... No respone");
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while getting datetime: " + ex.ToString());
                Console.WriteLine("");
                Console.WriteLine("Press ENTER key to continue...");
                Console.ReadLine();
            }

        }
    }

    static List<(string ipAddress, string maskAddress, int prefixSize)> GetActiveNetworkInterfaces()
    {
        List<(string ipAddress, string maskAddress, int prefixSize)> activeIpAdresses = new();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface netInterface in interfaces)
        {
            if (IsNetworkInterfaceTypeInterestIngFromUserPointOfView(netInterface.NetworkInterfaceType))
            {
                IPInterfaceProperties ipProps = netInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation unicastAddr in ipProps.UnicastAddresses)
                {
                    // Sprawdź czy to IPv4 i nie jest linkiem lokalnym
                    if (unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !unicastAddr.Address.IsIPv6LinkLocal &&
                        !unicastAddr.Address.ToString().StartsWith("169.254.") &&
                        !unicastAddr.Address.IsIPv6Multicast &&
                        !unicastAddr.Address.IsIPv6SiteLocal &&
                        !unicastAddr.Address.IsIPv6Teredo)
                    {
                        activeIpAdresses.Add(new(unicastAddr.Address.ToString(), unicastAddr.IPv4Mask.ToString(), unicastAddr.PrefixLength));
                    }
                }
            }
        }
        return activeIpAdresses;
    }

    /// <summary>
    /// Accepts only the Ethernet variants, Wi-Fi and tunnel types. Any other type, such as
    /// loopback, returns false, so its addresses are never offered.
    /// </summary>
    internal static bool IsNetworkInterfaceTypeInterestIngFromUserPointOfView(NetworkInterfaceType ni)
    {
        switch (ni)
        {
            case NetworkInterfaceType.Ethernet:
            case NetworkInterfaceType.Ethernet3Megabit:
            case NetworkInterfaceType.FastEthernetFx:
            case NetworkInterfaceType.FastEthernetT:
            case NetworkInterfaceType.GigabitEthernet:
            case NetworkInterfaceType.Wireless80211:
            case NetworkInterfaceType.Tunnel:
                return true;
        }

        return false;
    }

    internal static Connector? ConvertStringIntoConnectorObject(string? descString)
    {
        if (string.IsNullOrWhiteSpace(descString))
            return null;

        int convertorVersionPos = 0;
        int macPos = 1;
        int ipPos = 2;
        int maskPos = 3;

        string[] stringParts = descString.Split('|');
        // Any other field count returns null and the reply is ignored, including a reply with an
        // extra '|' inside a field.
        if (stringParts.Length != 5)
        {
            return null;
        }

        // Labels are removed wherever they occur, not only at the start. A field without its label
        // is kept as is after trimming.
        var convertor = new Connector()
        {
            Version = stringParts[convertorVersionPos].Replace("SecurityHUB [", "").Replace("]", "").Trim(),
            MAC = stringParts[macPos].Replace("MAC:", "").Trim(),
            IP = stringParts[ipPos].Replace("IP:", "").Trim(),
            Mask = stringParts[maskPos].Replace("Subnet:", "").Trim()
        };
        return convertor;
    }
}
