using System.Security.Principal;

namespace QI.App.UI;

public static class ElevationHelper
{
    /// <summary>True when the process's token holds the Administrators group, i.e. it runs elevated.</summary>
    public static bool IsRunningAsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
