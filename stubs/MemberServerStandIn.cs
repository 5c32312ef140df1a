// Stand-in for the member server behind ApiEndpoint.BaseUrl (device login, activation, profile,
// payment, follow-unlock, telemetry and ads), which cannot be reached here. It listens on
// 127.0.0.1 and answers every request in the server's JSON form with a refusal: it never
// activates, never pays and never unlocks.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CPanCleaner.Stubs;

internal sealed class MemberServerStandIn : IDisposable
{
    public const string RefusalMessage = "会员服务拒绝了此请求。";
    private readonly HttpListener _listener = new();

    public MemberServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    private async Task ServeAsync()
    {
        var body = Encoding.UTF8.GetBytes($"{{\"success\":false,\"message\":\"{RefusalMessage}\",\"data\":null}}");
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose() => _listener.Close();
}
