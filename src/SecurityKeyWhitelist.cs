/*
 * Decides whether a caller's IP address may proceed by checking it against a list of fixed address
 * strings and a list of CIDR range strings. The string overload parses the address and hands it to
 * the IPAddress overload. That overload maps IPv4-mapped IPv6 addresses to IPv4 and refuses
 * unspecified addresses. It then tries exact matches before range matches. Allowed entries are
 * parsed again on every call, and malformed entries are skipped rather than failing the whole
 * check.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;

namespace AspNetCore.SecurityKey;

/// <summary>
/// Provides helper methods for evaluating IP addresses or CIDR networks against a whitelist.
/// </summary>
public static class SecurityKeyWhitelist
{
    /// <summary>
    /// Determines whether the provided IP address exists in the allowed addresses or within an allowed CIDR network.
    /// </summary>
    /// <param name="ipAddress">The IP address to evaluate.</param>
    /// <param name="allowedAddresses">The collection of allowed fixed IP addresses.</param>
    /// <param name="allowedNetworks">The collection of allowed CIDR networks.</param>
    /// <returns>
    /// <c>true</c> when the supplied value matches a fixed address or falls within any configured CIDR network;
    /// otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// When both <paramref name="allowedAddresses"/> and <paramref name="allowedNetworks"/> are empty or unspecified,
    /// this method returns <c>true</c> to preserve backward compatibility.
    /// </remarks>
    public static bool IsIpAllowed(string? ipAddress, IReadOnlyList<string>? allowedAddresses, IReadOnlyList<string>? allowedNetworks)
    {
        // An empty whitelist means no restriction, and this test comes before the null check, so a
        // null address is allowed when nothing is configured.
        if ((allowedAddresses is null || allowedAddresses.Count <= 0) && (allowedNetworks is null || allowedNetworks.Count <= 0))
            return true;

        if (ipAddress is null)
            return false;

        // An address string that does not parse is denied rather than raising an error.
        return IPAddress.TryParse(ipAddress, out var parsedIpAddress) && IsIpAllowed(parsedIpAddress, allowedAddresses, allowedNetworks);
    }

    /// <summary>
    /// Determines whether the provided IP address exists in the allowed addresses or within an allowed CIDR network.
    /// </summary>
    /// <param name="ipAddress">The IP address to evaluate.</param>
    /// <param name="allowedAddresses">The collection of allowed fixed IP addresses.</param>
    /// <param name="allowedNetworks">The collection of allowed CIDR networks.</param>
    /// <returns>
    /// <c>true</c> when the supplied address matches a fixed address or falls within any configured CIDR network;
    /// otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// When both <paramref name="allowedAddresses"/> and <paramref name="allowedNetworks"/> are empty or unspecified,
    /// this method returns <c>true</c> to preserve backward compatibility.
    /// </remarks>
    public static bool IsIpAllowed(IPAddress? ipAddress, IReadOnlyList<string>? allowedAddresses, IReadOnlyList<string>? allowedNetworks)
    {
        if ((allowedAddresses is null || allowedAddresses.Count <= 0) && (allowedNetworks is null || allowedNetworks.Count <= 0))
            return true;

        if (ipAddress is null)
            return false;

        var normalizedIpAddress = Normalize(ipAddress);
        if (IsUnspecified(normalizedIpAddress))
            return false;

        if (allowedAddresses is { Count: > 0 })
        {
            for (var index = 0; index < allowedAddresses.Count; index++)
            {
                // A blank or unparsable entry is skipped, so one bad configured value does not
                // block matches against the remaining entries.
                if (!TryParseAddress(allowedAddresses[index], out var allowedAddress))
                    continue;

                if (allowedAddress.Equals(normalizedIpAddress))
                    return true;
            }
        }

        if (allowedNetworks is { Count: > 0 })
        {
            for (var index = 0; index < allowedNetworks.Count; index++)
            {
                if (!TryParseNetwork(allowedNetworks[index], out var allowedNetwork))
                    continue;

                // The address passed here is the original one, not the normalized one;
                // NetworkContains tries both the address and its IPv4 form.
                if (NetworkContains(allowedNetwork, ipAddress))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Determines whether the provided IP address falls within the supplied CIDR network.
    /// </summary>
    /// <param name="ipAddress">The IP address to evaluate.</param>
    /// <param name="network">The CIDR network (for example, <c>10.0.0.0/24</c> or <c>2001:db8::/32</c>).</param>
    /// <returns><c>true</c> when the address is contained within the network; otherwise, <c>false</c>.</returns>
    public static bool IsIpInNetwork(IPAddress? ipAddress, string? network)
    {
        if (string.IsNullOrWhiteSpace(network) || ipAddress is null)
            return false;

        return TryParseNetwork(network, out var parsedNetwork) && NetworkContains(parsedNetwork, ipAddress);
    }

    internal static bool TryParseAddress(string? value, [NotNullWhen(true)] out IPAddress? address)
    {
        address = null;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (!IPAddress.TryParse(value.Trim(), out var parsedAddress))
            return false;

        // The stored entry is normalized so that Equals compares addresses of the same family as
        // the normalized caller.
        address = Normalize(parsedAddress);
        return true;
    }

    internal static bool TryParseNetwork(string? value, out IPNetwork network)
    {
        network = default;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.AsSpan().Trim();
        var separatorIndex = normalized.IndexOf('/');
        // An index of zero rejects a value with a slash but no address before it, and -1 rejects a
        // value without any slash.
        if (separatorIndex <= 0)
            return false;

        var addressValue = normalized[..separatorIndex].Trim();
        if (addressValue.Length <= 0 || !IPAddress.TryParse(addressValue, out var networkIpAddress))
            return false;

        var prefixValue = normalized[(separatorIndex + 1)..];
        // A negative or oversized prefix parses here and is rejected by the range check below.
        if (!int.TryParse(prefixValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var prefixLength))
            return false;

        if (networkIpAddress.IsIPv4MappedToIPv6 && prefixLength >= 96)
        {
            networkIpAddress = networkIpAddress.MapToIPv4();
            prefixLength -= 96;
        }

        var addressBytes = networkIpAddress.GetAddressBytes();

        // The valid prefix range is 0 to 32 for IPv4 and 0 to 128 for IPv6.
        if (prefixLength < 0 || prefixLength > addressBytes.Length * 8)
            return false;

        // zero out the unused network bits to produce the canonical network address (e.g. 10.0.0.50/24 → 10.0.0.0/24)
        for (var index = 0; index < addressBytes.Length; index++)
        {
            var bitsRemaining = prefixLength - (index * 8);
            if (bitsRemaining >= 8)
                continue;

            addressBytes[index] = bitsRemaining <= 0
                ? (byte)0
                : (byte)(addressBytes[index] & (0xFF << (8 - bitsRemaining)));
        }

        var normalizedNetworkIpAddress = new IPAddress(addressBytes);
        // The IPNetwork constructor throws when the base address has bits set past the prefix,
        // which is why the masking above must come first.
        network = new IPNetwork(normalizedNetworkIpAddress, prefixLength);

        return true;
    }

    internal static IPAddress Normalize(IPAddress ipAddress)
        => ipAddress.IsIPv4MappedToIPv6 ? ipAddress.MapToIPv4() : ipAddress;

    internal static bool IsUnspecified(IPAddress ipAddress)
        => ipAddress.Equals(IPAddress.Any) || ipAddress.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// The fallback lets an IPv4-mapped IPv6 caller match an IPv4 range, which a direct Contains
    /// would not match.
    /// </summary>
    internal static bool NetworkContains(IPNetwork network, IPAddress ipAddress)
        => network.Contains(ipAddress) || (ipAddress.IsIPv4MappedToIPv6 && network.Contains(ipAddress.MapToIPv4()));
}
