// Stand-in for the Sign Service's own configuration library (VELTARA.Configuration), which
// cannot be had here: only the member the updater calls.
using System.Security.Principal;

namespace VELTARA.Configuration
{
    public static class VistaTools
    {
        /// <summary>True when the current process runs with the Administrators role (elevated).</summary>
        public static bool IsUserAnAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
