/*
 * Windows service shell that takes its name from ServerController and passes start and stop on to
 * its static handlers.
 */
using System.ServiceProcess;
using ServeToMe_Server;

namespace ServeToMe_Service
{
    /// <summary>
    /// An empty category makes Visual Studio open this file as code rather than in the designer.
    /// </summary>
    [System.ComponentModel.DesignerCategory("")]
    public class ServeToMeService : ServiceBase
    {
        public ServeToMeService()
            => ServiceName = ServerController.ServeToMeServiceName;

        protected override void OnStart(string[] args)
            => ServerController.OnStart();

        protected override void OnStop()
            => ServerController.OnStop();
    }
}
