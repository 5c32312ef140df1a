/*
 * Reports whether the current Windows identity belongs to the built-in Administrators role.
 */
using System.Security.Principal;

namespace CPanCleaner.Services;

/// <summary>
/// 管理员权限检测服务。
/// </summary>
public static class AdminService
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
