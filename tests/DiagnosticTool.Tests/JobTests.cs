/*
 * One test a job of the tool, each running its own entry point with scripted console input against
 * the two stand-in devices that `bash stubs/hublan.sh test` starts (hubdev1 behind port hubp1 of
 * the bridge hubbr, hubdev2 behind hubp2). Main broadcasts on UDP port 55600, so every run first
 * checks that it is inside the tool's namespace, where 10.55.0.1 is the only non-loopback address.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

// Main binds port 55600 and the console is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private static readonly string NL = Environment.NewLine;

    [Fact]
    public void OneInterfaceIsTakenAndBothDevicesAreListedOnce()
    {
        string output = RunMain("5");

        Assert.DoesNotContain("network interfaces. Please selected one", output);
        Assert.Contains("Selected network interface: 10.55.0.1", output);
        // Each device answers both passes but is listed once, and the first entry is selected.
        Assert.Equal(2, Count(output, "Response from: 10.55.0.2:55600"));
        Assert.Equal(2, Count(output, "Response from: 10.55.0.3:55600"));
        string[] list = DeviceLists(output).Single();
        Assert.Equal(2, list.Length);
        Assert.Single(list, _ => _.Contains("IP:10.55.0.2/255.255.255.0"));
        Assert.Single(list, _ => _.Contains("IP:10.55.0.3/255.255.255.0"));
        Assert.EndsWith("[SELECTED]", list[0]);
        Assert.DoesNotContain("[SELECTED]", list[1]);
        Assert.EndsWith($"4. Select device{NL}5. Exit{NL}App closed. Press ENTER key to exit...{NL}", output);
    }

    [Fact]
    public void SeveralInterfacesAreNumberedAndBadInputCloses()
    {
        AssertInsideToolNamespace();
        Ip("addr add 10.56.0.1/24 dev hubbr");
        try
        {
            string output = RunMainUnchecked("3");

            Assert.Contains($"Founded 2 network interfaces. Please selected one to scan for SecurityHub device.{NL}1. 10.55.0.1{NL}2. 10.56.0.1{NL}Invalid selection... App is closing", output);
            Assert.DoesNotContain("Searching for devices", output);
        }
        finally
        {
            Ip("addr del 10.56.0.1/24 dev hubbr");
        }
    }

    [Fact]
    public void NoAnswerOffersARetryAndNoEndsTheSearch()
    {
        string output = Unplugged(["hubp1", "hubp2"], () => RunMain("Y", "N"));

        Assert.Equal(2, Count(output, "Searching for devices... (Takes 20 secs)"));
        Assert.Equal(2, Count(output, "No SecurityHUB devices found in network. Try again? (Y/N)"));
        Assert.DoesNotContain("- Device list", output);
        Assert.Contains("App closed.", output);
    }

    [Fact]
    public void GetLogsShowsTheSelectedDevicesLog()
    {
        string output = RunMain("1", "", "5");

        Match logs = Logs(output).Single();
        Assert.Equal(SelectedIP(DeviceLists(output).Last()), logs.Groups[1].Value);
        Assert.Contains("SEC_HUB -GETID from 10.55.0.1:55600", logs.Groups[2].Value);
    }

    [Fact]
    public void RestartClearsTheDevicesLog()
    {
        string output = RunMain("2", "", "1", "", "5");

        string log = Logs(output).Single().Groups[2].Value;
        Assert.Contains("Device restarted", log);
        Assert.DoesNotContain("SEC_HUB -GETID", log);
    }

    [Fact]
    public void GetDateAndTimeAnswersWithTheDevicesClock()
    {
        string output = RunMain("3", "", "5");

        Match reply = Regex.Match(output, @"Date&time form: \S+:55600 - (.+)");
        DateTime deviceTime = DateTime.Parse(reply.Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(deviceTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void SelectDeviceMovesTheSelectionAndTheCommands()
    {
        string output = RunMain("4", "9", "4", "2", "1", "", "5");

        Assert.Contains("Device number invalid !!!", output);
        List<string[]> lists = DeviceLists(output);
        Assert.EndsWith("[SELECTED]", lists[1][0]);
        Assert.DoesNotContain("[SELECTED]", lists.Last()[0]);
        Assert.EndsWith("[SELECTED]", lists.Last()[1]);
        Assert.Equal(SelectedIP(lists.Last()), Logs(output).Single().Groups[1].Value);
    }

    [Fact]
    public void ExitClosesTheAppAndIsOption4WithOneDevice()
    {
        string output = Unplugged(["hubp2"], () => RunMain("4"));

        Assert.Single(DeviceLists(output).Single());
        Assert.DoesNotContain("Select device", output);
        Assert.EndsWith($"3. Get date and time on device{NL}4. Exit{NL}App closed. Press ENTER key to exit...{NL}", output);
        // The end of input leaves the menu too.
        Assert.EndsWith($"5. Exit{NL}App closed. Press ENTER key to exit...{NL}", RunMain());
    }

    private static string RunMain(params string[] input)
    {
        AssertInsideToolNamespace();
        return RunMainUnchecked(input);
    }

    private static void AssertInsideToolNamespace()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(_ => _.GetIPProperties().UnicastAddresses)
            .Select(_ => _.Address)
            .Where(_ => _.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(_));
        Assert.Equal([IPAddress.Parse("10.55.0.1")], addresses);
    }

    private static string RunMainUnchecked(params string[] input)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(string.Join(NL, input) + NL));
        Console.SetOut(output);
        var main = Task.Run(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));
        Assert.True(main.Wait(TimeSpan.FromMinutes(2)), "Main did not return");
        return output.ToString();
    }

    // Takes the given stand-ins off the bridge while the run lasts.
    private static string Unplugged(string[] ports, Func<string> run)
    {
        foreach (string port in ports)
            Ip($"link set {port} down");
        try
        {
            return run();
        }
        finally
        {
            foreach (string port in ports)
                Ip($"link set {port} up");
        }
    }

    private static void Ip(string arguments)
    {
        using var ip = Process.Start("ip", arguments);
        ip.WaitForExit();
        Assert.Equal(0, ip.ExitCode);
    }

    private static int Count(string output, string text) => output.Split(text).Length - 1;

    // The "Nr" lines of each drawing of the device list, in order.
    private static List<string[]> DeviceLists(string output) =>
        output.Split("- Device list").Skip(1)
            .Select(_ => _.Split(NL).Where(line => line.StartsWith("Nr ")).Select(line => line.TrimEnd()).ToArray())
            .ToList();

    private static string SelectedIP(string[] list) =>
        Regex.Match(list.Single(_ => _.EndsWith("[SELECTED]")), @"IP:([\d.]+)/").Groups[1].Value;

    // Each reply to Get logs: group 1 is the sender's address, group 2 the log.
    private static MatchCollection Logs(string output) =>
        Regex.Matches(output, @$"Logs form: ([\d.]+):55600 - (.*?){NL}Press ENTER", RegexOptions.Singleline);
}
