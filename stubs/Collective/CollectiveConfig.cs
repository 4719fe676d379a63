// Stand-in configuration: the users, identity providers and sites of the stand-in Controller
// and Gateways, read from a JSON file.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

public class CollectiveConfig
{
    public string ProfileName { get; set; } = "Collective";
    public int ClaimsTokenSeconds { get; set; } = 3600;
    public int EntitlementTokenSeconds { get; set; } = 3600;

    /// <summary>
    /// How long the on-boarding that a user's second factor earns lasts; a renewal after it asks
    /// for the second factor again.
    /// </summary>
    public int OnBoardingSeconds { get; set; } = 365 * 24 * 3600;
    public List<IdentityProviderConfig> IdentityProviders { get; set; } = [];
    public List<UserConfig> Users { get; set; } = [];
    public List<SiteConfig> Sites { get; set; } = [];
    public List<string> DnsServers { get; set; } = [];
    public List<string> DnsSearchDomains { get; set; } = [];
    public JsonObject? ClientSettings { get; set; }

    /// <summary>
    /// Minutes of user (and, when enabled, network) inactivity after which the client signs out.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }

    /// <summary>
    /// A DNS suffix that marks a trusted network, on which the client suspends.
    /// </summary>
    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// The on-demand claims the client gathers for its device claims: claimName, command (a kind
    /// the client knows, or runScript) and parameters.
    /// </summary>
    public JsonArray OnDemandClaims { get; set; } = [];

    /// <summary>
    /// Device scripts, files beside the config, that runScript claims name.
    /// </summary>
    public List<string> DeviceScripts { get; set; } = [];

    /// <summary>
    /// A client package, beside the config file, that the Controller offers as the client update.
    /// </summary>
    public string? ClientUpdatePackage { get; set; }

    public bool ForceClientUpdate { get; set; }
    public string? HelpUrl { get; set; }

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static CollectiveConfig Load(string path) => JsonSerializer.Deserialize<CollectiveConfig>(File.ReadAllText(path), Json)!;
}

public class IdentityProviderConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>
    /// Credentials to sign in with; Totp, Push, Radius or Fido2 for the one-time codes a Gateway asks
    /// for.
    /// </summary>
    public string Type { get; set; } = "Credentials";
}

public class UserConfig
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public List<string> Sites { get; set; } = [];
    public string? MessageOfTheDay { get; set; }

    /// <summary>
    /// With a certificate identity provider, the PIN of a smart card the stand-in issues the user.
    /// </summary>
    public string? CertificatePin { get; set; }

    /// <summary>
    /// A second factor at sign-in, Totp, Push, Radius or Fido2, until the device is on-boarded.
    /// </summary>
    public string? Mfa { get; set; }

    /// <summary>
    /// The code the RADIUS server takes for the user's latest challenge.
    /// </summary>
    public string? RadiusCode { get; set; }

    /// <summary>
    /// The PIN of the user's FIDO2 authenticator, which must come with the answer.
    /// </summary>
    public string? Fido2Pin { get; set; }

    /// <summary>
    /// Days until the password expires; the Controller warns at each sign-in.
    /// </summary>
    public int? PasswordExpiresInDays { get; set; }

    /// <summary>
    /// The profile configuration pushed to the user's client, as the client's ProfileSettingsContract
    /// holds it.
    /// </summary>
    public JsonObject? ProfileSettings { get; set; }
}

public class SiteConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public string AllocatedIpv4 { get; set; } = "10.200.0.2";
    public List<string> Routes { get; set; } = [];
    public List<GatewayConfig> Gateways { get; set; } = [];
    public List<EntitlementConfig> Entitlements { get; set; } = [];

    /// <summary>
    /// The apps the site's Gateways announce to a client after its login.
    /// </summary>
    public List<AppConfig> Apps { get; set; } = [];

    /// <summary>
    /// The site's Gateways refuse this many entitlement tokens as expired before they take one.
    /// </summary>
    public int RefuseEntitlementTokens { get; set; }
}

public class GatewayConfig
{
    public string Name { get; set; } = "";

    /// <summary>
    /// 0 picks a free port at start.
    /// </summary>
    public int Port { get; set; }

    public int Weight { get; set; } = 1;
}

public class AppConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public class EntitlementConfig
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public List<string> PolicyNames { get; set; } = [];

    /// <summary>
    /// What the Gateway asks for before it grants the entitlement: message, reason, otp, password,
    /// or oneOf (an OTP or the password), or claim (a device claim value it waits for); null for
    /// nothing.
    /// </summary>
    public string? Requires { get; set; }

    /// <summary>
    /// For claim: the device claim, and the value it must have.
    /// </summary>
    public string? Claim { get; set; }

    public string? Value { get; set; }

    /// <summary>
    /// The name of the identity provider of the OTP.
    /// </summary>
    public string? Provider { get; set; }

    public string? Message { get; set; }
}
