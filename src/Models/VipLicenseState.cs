/*
 * Holds the membership and login state with its expiry, account, token, machine identity and last
 * order and message, shaped for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace CPanCleaner.Models;

public sealed class VipLicenseState
{
    public bool IsVip { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public DateTime? LastVerifiedAt { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of serialized output and input, so a deserialized object keeps the
    /// initializer's value.
    /// </summary>
    [JsonIgnore]
    public string ApiBaseUrl { get; set; } = "https://auth.license-server.example";

    public string Username { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public string MemberLevel { get; set; } = "normal";

    public string MachineFingerprint { get; set; } = string.Empty;

    public string MachineName { get; set; } = Environment.MachineName;

    public string LastMessage { get; set; } = string.Empty;

    public string LastOrderNo { get; set; } = string.Empty;

    public string LastPayUrl { get; set; } = string.Empty;

    /// <summary>
    /// Set only when the member server accepts the official account's passcode.
    /// </summary>
    public bool IsFollowUnlocked { get; set; }

    /// <summary>
    /// Computed from Token alone: any non-blank token counts as logged in, whatever IsVip or
    /// ExpiresAt say.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token);
}
