using System.Net;
using System.Security.Claims;

namespace AspNetCore.SecurityKey;

/// <summary>
/// Validates security keys and produces authenticated identities.
/// </summary>
public interface ISecurityKeyValidator
{
    /// <summary>
    /// Validates the specified key.
    /// </summary>
    /// <param name="value">The key value.</param>
    /// <param name="ipAddress">The remote IP address, when available.</param>
    /// <param name="cancellationToken">The request cancellation token.</param>
    /// <returns><see langword="true"/> when the key is authorized; otherwise, <see langword="false"/>.</returns>
    ValueTask<bool> Validate(string? value, IPAddress? ipAddress = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates an identity for a validated key.
    /// </summary>
    /// <param name="value">The key value.</param>
    /// <param name="ipAddress">The remote IP address, when available.</param>
    /// <param name="scheme">The authentication request scheme, when available.</param>
    /// <param name="cancellationToken">The request cancellation token.</param>
    /// <returns><see langword="null"/> when the key is not authorized; otherwise, an identity for the key.</returns>
    ValueTask<ClaimsIdentity?> Authenticate(string? value, IPAddress? ipAddress = default, string? scheme = default, CancellationToken cancellationToken = default);
}
