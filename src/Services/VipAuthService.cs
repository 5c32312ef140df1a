using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CPanCleaner.Models;
using static CPanCleaner.Services.AdService;

namespace CPanCleaner.Services;

/// <summary>
/// Talks to the member server at the state's ApiBaseUrl: device login, activation, profile,
/// payment and the follow-unlock. Each call updates the shared state in place only from the
/// server's answer, saves it as JSON under %LOCALAPPDATA%\CPanCleaner and returns the server's
/// message. A refusal is a failed result; a network failure throws for the caller to map with
/// UserFacingMessage.
/// </summary>
public sealed class VipAuthService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly LogService _log;
    private readonly string _statePath;
    private readonly Func<string> _machineFingerprint;

    public VipAuthService(LogService log)
        : this(log, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CPanCleaner"), MachineFingerprintService.GetFingerprint)
    {
    }

    internal VipAuthService(LogService log, string settingsDirectory, Func<string> machineFingerprint)
    {
        _log = log;
        _statePath = Path.Combine(settingsDirectory, "vip-license.json");
        _machineFingerprint = machineFingerprint;
    }

    /// <summary>
    /// A missing or unreadable file gives a fresh state. The server address and the machine
    /// fingerprint are always taken from this program and machine, never from the file.
    /// </summary>
    public VipLicenseState Load()
    {
        VipLicenseState? state = null;
        try
        {
            if (File.Exists(_statePath))
            {
                state = JsonSerializer.Deserialize<VipLicenseState>(File.ReadAllText(_statePath), JsonOptions);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"读取会员状态失败: {ex.Message}");
        }

        state ??= new VipLicenseState();
        state.ApiBaseUrl = ApiEndpoint.BaseUrl;
        state.MachineFingerprint = _machineFingerprint();
        state.MachineName = Environment.MachineName;
        return state;
    }

    /// <summary>
    /// Signs this device in; the server answers with a token and the membership.
    /// </summary>
    public async Task<VipAuthResult> DeviceLoginAsync(VipLicenseState state, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/auth/device-login",
            new { appCode = AppCode, machineFingerprint = state.MachineFingerprint, machineName = state.MachineName },
            "设备已登录", "暂时无法识别此设备。请稍后重试，或联系售后。", cancellationToken);
        if (reply.Success)
        {
            state.Token = ReadString(reply.Data, "token");
            ApplyProfile(state, reply.Data);
        }
        else
        {
            ClearMembership(state);
        }
        return Finish(state, reply);
    }

    public async Task<VipAuthResult> ActivateAsync(VipLicenseState state, string code, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/auth/activate",
            new { appCode = AppCode, token = state.Token, machineFingerprint = state.MachineFingerprint, code },
            "激活成功", "激活失败，请检查激活码。", cancellationToken);
        if (reply.Success)
        {
            ApplyProfile(state, reply.Data);
        }
        return Finish(state, reply);
    }

    public async Task<VipAuthResult> RefreshProfileAsync(VipLicenseState state, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/auth/profile",
            new { appCode = AppCode, token = state.Token, machineFingerprint = state.MachineFingerprint },
            "会员状态已刷新", "暂时无法确认会员状态，请稍后重试。", cancellationToken);
        if (reply.Success)
        {
            ApplyProfile(state, reply.Data);
        }
        else
        {
            ClearMembership(state);
        }
        return Finish(state, reply);
    }

    /// <summary>
    /// Creates an order for the plan; its number and pay link are kept as the pending order.
    /// </summary>
    public async Task<VipPaymentResult> CreatePaymentAsync(VipLicenseState state, string planCode, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/pay/create",
            new { appCode = AppCode, token = state.Token, machineFingerprint = state.MachineFingerprint, planCode },
            "请使用支付宝扫码付款", "创建支付订单失败，请稍后重试。", cancellationToken);
        var orderNo = ReadString(reply.Data, "orderNo");
        var payUrl = ReadString(reply.Data, "payUrl");
        if (reply.Success)
        {
            state.LastOrderNo = orderNo;
            state.LastPayUrl = payUrl;
        }
        var result = Finish(state, reply);
        return reply.Success
            ? new VipPaymentResult(true, result.Message, orderNo, payUrl, ReadString(reply.Data, "qrCode"), false)
            : new VipPaymentResult(false, result.Message, string.Empty, string.Empty, string.Empty, false);
    }

    /// <summary>
    /// Asks about the pending order. A paid order is no longer pending.
    /// </summary>
    public async Task<VipPaymentResult> CheckPaymentAsync(VipLicenseState state, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/pay/check",
            new { appCode = AppCode, token = state.Token, machineFingerprint = state.MachineFingerprint, orderNo = state.LastOrderNo },
            "已查询支付状态", "无法确认支付结果，请稍后刷新。", cancellationToken);
        var orderNo = state.LastOrderNo;
        var paid = reply.Success && ReadBool(reply.Data, "paid");
        if (paid)
        {
            state.LastOrderNo = string.Empty;
            state.LastPayUrl = string.Empty;
        }
        var result = Finish(state, reply);
        return new VipPaymentResult(reply.Success, result.Message, orderNo, string.Empty, string.Empty, paid);
    }

    /// <summary>
    /// Sends the official account's passcode; the basic cleans are unlocked only if the server
    /// accepts it.
    /// </summary>
    public async Task<VipAuthResult> UnlockBasicCleanAsync(VipLicenseState state, string passcode, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(state, "/api/follow/unlock",
            new { appCode = AppCode, token = state.Token, machineFingerprint = state.MachineFingerprint, passcode },
            "口令验证成功", "口令不正确，请重新输入。", cancellationToken);
        if (reply.Success)
        {
            state.IsFollowUnlocked = true;
        }
        return Finish(state, reply);
    }

    private static void ApplyProfile(VipLicenseState state, JsonNode? data)
    {
        state.IsVip = ReadBool(data, "isVip");
        state.ExpiresAt = DateTimeOffset.TryParse(ReadString(data, "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var expiresAt)
            ? expiresAt.LocalDateTime
            : null;
        state.MemberLevel = ReadString(data, "memberLevel", "normal");
        state.LastVerifiedAt = DateTime.Now;
    }

    /// <summary>
    /// A refused login or refresh leaves no membership the server did not confirm.
    /// </summary>
    private static void ClearMembership(VipLicenseState state)
    {
        state.IsVip = false;
        state.ExpiresAt = null;
    }

    private VipAuthResult Finish(VipLicenseState state, ServerReply reply)
    {
        state.LastMessage = reply.Message;
        Save(state);
        return new VipAuthResult(reply.Success, reply.Message);
    }

    private void Save(VipLicenseState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"保存会员状态失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepted only with a success status and "success": true. The server's message is kept when
    /// it is Chinese user text; otherwise the accepted or refused fallback is used.
    /// </summary>
    private async Task<ServerReply> PostAsync(VipLicenseState state, string endpoint, object payload, string acceptedText, string refusedText, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, state.ApiBaseUrl.TrimEnd('/') + endpoint);
        request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonNode? root = null;
        try
        {
            root = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
        }
        catch (JsonException)
        {
        }

        var success = response.IsSuccessStatusCode && ReadBool(root, "success");
        var message = UserFacingMessage.FromText(ReadString(root, "message"), success ? acceptedText : refusedText);
        return new ServerReply(success, message, success ? root?["data"] : null);
    }

    private sealed record ServerReply(bool Success, string Message, JsonNode? Data);
}
