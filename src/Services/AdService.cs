/*
 * Fetches one advertisement for a slot from a remote API and reports ad events back, both as JSON
 * POSTs built from a VipLicenseState's base URL, VIP flag and hashed machine fingerprint.
 * LoadAsync posts to /api/ad/list and turns the first entry of data.ads into an AdInfo, falling
 * back to AdInfo.Empty whenever anything goes wrong. TrackAsync posts to /api/ad/event and
 * swallows every failure, and Track starts it without awaiting. The Read helpers return a fallback
 * instead of throwing when a field is missing or of another JSON type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

public sealed class AdService
{
    internal const string AppCode = "solranex_c_cleaner";
    private const string PackageName = "com.solranex.c.cleaner.pc";
    /// <summary>
    /// One client per service instance; the 4-second timeout ends a slow call with an exception,
    /// which both public paths catch.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// The camel-case policy only lowercases a leading capital, so the payloads' camelCase and
    /// snake_case names go out as written; dictionary keys in extra are not affected by it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Everything inside the try, including HTTP errors, timeouts, cancellation and malformed JSON,
    /// ends in AdInfo.Empty rather than an exception.
    /// </summary>
    public async Task<AdInfo> LoadAsync(VipLicenseState state, string slotCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(slotCode))
        {
            return AdInfo.Empty;
        }

        try
        {
            // The code and slot are sent under both camelCase and snake_case keys, and limit asks
            // for a single ad.
            var payload = new
            {
                appCode = AppCode,
                app_code = AppCode,
                slotCode = slotCode.Trim(),
                slot_code = slotCode.Trim(),
                appVersion = GetVersion(),
                machineFingerprintHash = HashForTelemetry(state.MachineFingerprint),
                isVip = state.IsVip,
                packageName = PackageName,
                limit = 1
            };
            // The HTTP status code is not inspected; whatever body comes back is judged only by
            // its success field.
            using var response = await PostAsync(state, "/api/ad/list", payload, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(body))
            {
                return AdInfo.Empty;
            }

            var root = JsonNode.Parse(body);
            // A missing success field or one that is not a JSON boolean, such as the string
            // "true", counts as failure.
            if (!ReadBool(root, "success"))
            {
                return AdInfo.Empty;
            }

            // Only the first ad is used; if ads is not an array, AsArray throws and the catch
            // returns Empty.
            var ad = root?["data"]?["ads"]?.AsArray().FirstOrDefault();
            if (ad == null)
            {
                return AdInfo.Empty;
            }

            // campaignId falls back to 0, slotCode to the trimmed requested slot, and the other
            // fields to an empty string.
            return new AdInfo(
                ReadLong(ad, "campaignId"),
                ReadString(ad, "slotCode", slotCode.Trim()),
                ReadString(ad, "title"),
                ReadString(ad, "description"),
                ReadString(ad, "imageUrl"),
                ReadString(ad, "targetUrl"));
        }
        catch
        {
            return AdInfo.Empty;
        }
    }

    /// <summary>
    /// Because TrackAsync catches everything in its body, the discarded task does not fault.
    /// </summary>
    public void Track(VipLicenseState state, AdInfo ad, string eventType)
    {
        _ = TrackAsync(state, ad, eventType);
    }

    public async Task TrackAsync(VipLicenseState state, AdInfo ad, string eventType, CancellationToken cancellationToken = default)
    {
        try
        {
            // Nothing is sent for an ad whose HasContent is false or for a blank event type.
            if (!ad.HasContent || string.IsNullOrWhiteSpace(eventType))
            {
                return;
            }

            // The event type is normalized, so " Click " is sent as "click".
            var payload = new
            {
                appCode = AppCode,
                app_code = AppCode,
                slotCode = ad.SlotCode,
                slot_code = ad.SlotCode,
                campaignId = ad.CampaignId,
                campaign_id = ad.CampaignId,
                eventType = eventType.Trim().ToLowerInvariant(),
                event_type = eventType.Trim().ToLowerInvariant(),
                appVersion = GetVersion(),
                machineFingerprintHash = HashForTelemetry(state.MachineFingerprint),
                isVip = state.IsVip,
                extra = new Dictionary<string, object> { ["packageName"] = PackageName }
            };
            // The response is disposed unread; the outcome of the call is ignored.
            using var response = await PostAsync(state, "/api/ad/event", payload, cancellationToken);
        }
        catch
        {
        }
    }

    private async Task<HttpResponseMessage> PostAsync(VipLicenseState state, string endpoint, object payload, CancellationToken cancellationToken)
    {
        // Trimming trailing slashes keeps a base URL ending in "/" from producing a double slash
        // before the endpoint.
        using var request = new HttpRequestMessage(HttpMethod.Post, state.ApiBaseUrl.TrimEnd('/') + endpoint);
        request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, cancellationToken);
    }

    private static string GetVersion()
    {
        // Prefers the informational version, then the assembly version, then the literal
        // "unknown".
        return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "unknown";
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes gives 64 hex characters; lowercased, the first 32 are kept. A
    /// blank value is replaced by the local machine fingerprint before hashing.
    /// </summary>
    private static string HashForTelemetry(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            value = MachineFingerprintService.GetFingerprint();
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Returns the fallback when the node is null, the property is missing or JSON null, or the
    /// value is not a string.
    /// </summary>
    internal static string ReadString(JsonNode? node, string name, string fallback = "")
    {
        try
        {
            return node?[name]?.GetValue<string>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A missing field, JSON null or a value that cannot be read as a long gives 0.
    /// </summary>
    private static long ReadLong(JsonNode? node, string name)
    {
        try
        {
            return node?[name]?.GetValue<long>() ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Only a real JSON true returns true; anything else, including read errors, gives false.
    /// </summary>
    internal static bool ReadBool(JsonNode? node, string name)
    {
        try
        {
            return node?[name]?.GetValue<bool>() ?? false;
        }
        catch
        {
            return false;
        }
    }
}
