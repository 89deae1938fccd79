/*
 * Contract for starting a Windows service with arguments and stopping it.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace MelviLin.service {
    internal interface IWindowsService {
        void StartService(string[] args);
        void StopService();
    }
}
