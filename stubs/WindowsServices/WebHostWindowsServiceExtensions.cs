// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices (not served): RunAsService runs the host in the foreground.
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        /// <summary>
        /// Called on Windows only; there is no service control manager here, so the host simply runs
        /// until it is shut down.
        /// </summary>
        public static void RunAsService(this IWebHost host)
        {
            host.Run();
        }
    }
}
