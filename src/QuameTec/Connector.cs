/*
 * Holds one discovered device's parsed version, MAC, IP and mask plus its selection flag, and
 * formats them as a device-list line.
 */
namespace QuameTec
{
    internal class Connector
    {
        public bool IsSelected { get; set; }
        public override string ToString()
        {
            return $"SecurityHUB ver.{Version} MAC: {MAC} IP:{IP}/{Mask} {(IsSelected ? "[SELECTED]" : string.Empty)}";
        }
        public string Version { get; set; } = "";
        public string MAC { get; set; } = "";
        public string IP { get; set; } = "";
        public string Mask { get; set; } = "";
    }
}
