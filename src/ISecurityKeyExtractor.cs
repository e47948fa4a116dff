using System.Net;
using Microsoft.AspNetCore.Http;

namespace AspNetCore.SecurityKey;

/// <summary>
/// Extracts security keys and remote IP addresses from the current HTTP context.
/// </summary>
public interface ISecurityKeyExtractor
{
    /// <summary>
    /// Gets the security key from the current HTTP context.
    /// </summary>
    /// <param name="context">The current HTTP context.</param>
    /// <returns>The security key, or <see langword="null"/> when no key is present.</returns>
    string? GetKey(HttpContext context);

    /// <summary>
    /// Gets the remote IP address from the current HTTP context.
    /// </summary>
    /// <param name="context">The current HTTP context.</param>
    /// <returns>The remote IP address, or <see langword="null"/> when unavailable.</returns>
    IPAddress? GetRemoteAddress(HttpContext context);
}
