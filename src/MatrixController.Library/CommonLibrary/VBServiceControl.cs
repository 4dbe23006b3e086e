/*
 * Wraps one ServiceController for a Windows service on the local or a remote machine, so callers
 * can read its status and start, stop or restart it. Each call refreshes the cached status first,
 * because ServiceController otherwise reports the value from its last refresh. Start and stop act
 * only from the matching settled state and return whether they acted. Restart chains a stop, a
 * bounded wait for Stopped, and a start.
 */
using System.ServiceProcess;

namespace MatrixController.Library.CommonLibrary
{
    public class VBServiceControl
    {
        private readonly ServiceController service;
        private const int RestartTimeout = 5000;

        public VBServiceControl(string serviceName, string computerIP)
        {
            // When IsMyIP reports the address as this machine, the local-machine constructor is
            // used instead of naming the machine.
            if (App_Util.Network.IsMyIP(computerIP))
                this.service = new ServiceController(serviceName);
            else
                this.service = new ServiceController(serviceName, computerIP);
        }

        public VBServiceControl(string serviceName)
        {
            this.service = new ServiceController(serviceName);
        }
        public ServiceControllerStatus ServiceStatus()
        {
            this.service.Refresh();
            return this.service.Status;
        }

        public bool StartService()
        {
            this.service.Refresh();
            if (this.service.Status == ServiceControllerStatus.Stopped)
            {
                this.service.Start();
                // Polls until the status leaves Stopped, so true means the start was requested and
                // the service has moved on, e.g. to StartPending, not necessarily to Running.
                while (this.service.Status == ServiceControllerStatus.Stopped)
                {
                    this.service.Refresh();
                }
                return true;
            }
            return false;
        }

        public bool StopService()
        {
            this.service.Refresh();
            if (this.service.Status == ServiceControllerStatus.Running)
            {
                this.service.Stop();
                while (this.service.Status == ServiceControllerStatus.Running)
                {
                    //wait and refresh 
                    this.service.Refresh();
                }
                return true;
            }
            return false;
        }

        public bool RestartService()
        {
            if (this.StopService())
            {
                // StopService can return while the service is still StopPending. This waits up to
                // RestartTimeout (5000 ms) and throws System.ServiceProcess.TimeoutException if
                // Stopped is not reached, so that StartService's Stopped check can succeed.
                this.service.WaitForStatus(ServiceControllerStatus.Stopped, System.TimeSpan.FromMilliseconds(RestartTimeout));
                return this.StartService();
            }
            else return false;
        }
    }
}
