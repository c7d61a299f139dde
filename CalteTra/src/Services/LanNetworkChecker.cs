/*
 * Decides whether a request comes from a private IPv4 peer on the same subnet as the server
 * address it was sent to. Both the remote address and the request's host address are unwrapped
 * from IPv4-mapped IPv6 and limited to private ranges. They are then checked against each active
 * non-loopback interface's unicast address and mask, and the result is true only when the
 * interface owning the host address also covers the remote.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;

namespace CalteTra.Services;

public static class LanNetworkChecker
{
    public static bool IsSameLocalNetwork(HttpContext context, out string remoteAddress)
    {
        // Cleared first so every false return leaves an empty address; it is filled only once the
        // remote passes the private-range checks.
        remoteAddress = string.Empty;
        var remote = NormalizeIPv4(context.Connection.RemoteIpAddress);
        if (remote == null ||
            remote.AddressFamily != AddressFamily.InterNetwork ||
            IPAddress.IsLoopback(remote) ||
            !IsPrivateIPv4(remote))
        {
            return false;
        }
        remoteAddress = remote.ToString();

        var localHostText = context.Request.Host.Host;
        // A host name such as a DNS name fails to parse and is rejected; only literal IP hosts
        // continue.
        if (!IPAddress.TryParse(localHostText, out var localHost))
        {
            return false;
        }
        localHost = NormalizeIPv4(localHost);
        if (localHost == null || !IsPrivateIPv4(localHost))
        {
            return false;
        }

        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up ||
                iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (var unicast in iface.GetIPProperties().UnicastAddresses)
            {
                var candidate = NormalizeIPv4(unicast.Address);
                var mask = unicast.IPv4Mask;
                // The candidate must equal the requested host address, so sharing a subnet with
                // some other interface does not count.
                if (candidate == null || mask == null ||
                    candidate.AddressFamily != AddressFamily.InterNetwork ||
                    !candidate.Equals(localHost) ||
                    !SameSubnet(candidate, remote, mask))
                {
                    continue;
                }
                return true;
            }
        }
        return false;
    }

    private static IPAddress? NormalizeIPv4(IPAddress? address)
    {
        if (address == null)
        {
            return null;
        }
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    private static bool IsPrivateIPv4(IPAddress address)
    {
        var b = address.GetAddressBytes();
        if (b.Length != 4)
        {
            return false;
        }
        return b[0] == 10 ||
               (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168);
    }

    private static bool SameSubnet(IPAddress left, IPAddress right, IPAddress mask)
    {
        var leftBytes = left.GetAddressBytes();
        var rightBytes = right.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        if (leftBytes.Length != rightBytes.Length || leftBytes.Length != maskBytes.Length)
        {
            return false;
        }
        for (var i = 0; i < maskBytes.Length; i++)
        {
            if ((leftBytes[i] & maskBytes[i]) != (rightBytes[i] & maskBytes[i]))
            {
                return false;
            }
        }
        return true;
    }
}
