/*
 * Holds one compile-time base address string, visible within this assembly.
 */
namespace CPanCleaner.Services;

internal static class ApiEndpoint
{
    public const string BaseUrl = "https://auth.license-server.example";
}
