/*
 * Reports app events to the server's telemetry endpoint as JSON and sends a one-time first-open
 * event. Track and TrackFirstOpenIfNeeded start the async work without awaiting it. TrackAsync
 * builds the payload from the license state, posts it and returns whether the server answered with
 * success. TrackFirstOpenAsync sends only while no marker file exists and writes that file after a
 * successful send. Failures are logged and become false or a silent return.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

/// <summary>
/// Sends start-up and usage events to the member server. Every call is fire-and-forget and
/// swallows its failures, like AdService.Track, so callers never see an exception.
/// </summary>
public sealed class ClientTelemetryService
{
    /// <summary>
    /// One client serves every send from this instance; the 4-second timeout makes a slow or
    /// unreachable server end the send as a caught exception.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly LogService _log;
    private readonly string _firstOpenMarkerPath;

    /// <summary>
    /// The marker file lives in LocalApplicationData\CPanCleaner, next to the app's other local
    /// data.
    /// </summary>
    public ClientTelemetryService(LogService log)
        : this(log, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CPanCleaner"))
    {
    }

    /// <summary>
    /// Taking the directory as a parameter lets the marker be placed somewhere other than the
    /// default folder.
    /// </summary>
    internal ClientTelemetryService(LogService log, string settingsDirectory)
    {
        _log = log;
        _firstOpenMarkerPath = Path.Combine(settingsDirectory, "first-open.flag");
    }

    public void Track(VipLicenseState state, string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        // The task is discarded; TrackAsync catches everything inside its try, so nothing reaches
        // the caller.
        _ = TrackAsync(state, eventName, metadata);
    }

    /// <summary>
    /// Sends "first_open" once per install: the marker file is written only after the server has
    /// accepted the event, so a start without network tries again next time.
    /// </summary>
    public void TrackFirstOpenIfNeeded(VipLicenseState state, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        _ = TrackFirstOpenAsync(state, metadata);
    }

    public async Task<bool> TrackAsync(VipLicenseState state, string eventName, IReadOnlyDictionary<string, object?>? metadata = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null or blank event name returns false before any request is made.
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return false;
            }

            // A missing assembly version is sent as "unknown", and null metadata is sent as an
            // empty object.
            var payload = new
            {
                appCode = AdService.AppCode,
                eventName = eventName.Trim(),
                appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                machineFingerprint = state.MachineFingerprint,
                isVip = state.IsVip,
                metadata = metadata ?? new Dictionary<string, object?>()
            };
            // Trimming the trailing slash keeps a base URL that ends in '/' from producing a
            // double slash before "api".
            using var request = new HttpRequestMessage(HttpMethod.Post, state.ApiBaseUrl.TrimEnd('/') + "/api/telemetry/event");
            request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // True needs both a 2xx status and a JSON body whose "success" is true. A missing
            // field yields false. A non-JSON body or a non-boolean value throws, and the catch
            // turns that into false.
            return response.IsSuccessStatusCode && JsonNode.Parse(body)?["success"]?.GetValue<bool>() == true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            _log.Info($"使用统计未发送: {ex.GetType().Name}");
            return false;
        }
    }

    internal async Task TrackFirstOpenAsync(VipLicenseState state, IReadOnlyDictionary<string, object?>? metadata)
    {
        try
        {
            // The || short-circuits, so no request is sent once the marker exists, and a failed
            // send leaves the marker unwritten.
            if (File.Exists(_firstOpenMarkerPath) || !await TrackAsync(state, "first_open", metadata))
            {
                return;
            }

            // The directory may not exist on first start; Combine always gave the path a parent,
            // hence the '!'.
            Directory.CreateDirectory(Path.GetDirectoryName(_firstOpenMarkerPath)!);
            // Only the file's existence is checked later; the timestamp written is informational.
            File.WriteAllText(_firstOpenMarkerPath, DateTime.Now.ToString("O"));
        }
        catch (Exception ex)
        {
            // If the send succeeded but this write failed, first_open is sent again on the next
            // start.
            _log.Info($"首次启动标记未写入: {ex.GetType().Name}");
        }
    }
}
