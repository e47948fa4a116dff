namespace AspNetCore.SecurityKey;

/// <summary>
/// Default values related to security key authentication handler and middleware.
/// </summary>
public static class SecurityKeyAuthenticationDefaults
{
    /// <summary>The default authentication scheme name.</summary>
    public const string AuthenticationScheme = "SecurityKey";
}
