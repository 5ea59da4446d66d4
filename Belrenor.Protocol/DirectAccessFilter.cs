using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Belrenor.Protocol;

/// <summary>
/// Rules for the addresses allowed to open a direct-access session.
/// </summary>
public static class DirectAccessFilter
{
    /// <summary>
    /// True for one IPv4 address in dotted-quad form, one IPv6 address, or a CIDR range of either
    /// (prefix 0-32 for IPv4, 0-128 for IPv6).
    /// </summary>
    public static bool IsValidRule(string rule)
    {
        var slash = rule.IndexOf('/');
        var address = slash < 0 ? rule : rule[..slash];
        if (!IPAddress.TryParse(address, out var ip))
        {
            return false;
        }

        var isIPv4 = ip.AddressFamily == AddressFamily.InterNetwork;
        // IPAddress.TryParse also takes partial forms such as "192.168.1" as another address.
        if (isIPv4 && address.Split('.').Length != 4)
        {
            return false;
        }

        return slash < 0 ||
            (int.TryParse(rule[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) &&
             prefix <= (isIPv4 ? 32 : 128));
    }
}
