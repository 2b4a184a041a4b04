/*
 * Hands one ServeToMeService instance to the Windows service runtime.
 */
using System.ServiceProcess;

namespace ServeToMe_Service
{
    internal static class Program
    {
        private static void Main()
            => ServiceBase.Run(new ServiceBase[] { new ServeToMeService() });
    }
}
