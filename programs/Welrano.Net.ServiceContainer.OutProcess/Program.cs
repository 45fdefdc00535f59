using System;

using Welrano.Net.Control;
using Welrano.Net.LoggingFramework;
using Welrano.Net.Network;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.ServiceContainer.OutProcess
{
    /// <summary>
    /// The child host of out-process service containers: serves the engine over the IPC name
    /// given on its command line and exits when the engine closes it.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: mono Welrano.Net.ServiceContainer.OutProcess.exe <ipc name>");
                return 1;
            }

            ControlCenter.Start();
            ProtocolMessageSinkFactory.Initialize();
            ServiceRegistryService.Start();

            IPCService service = new IPCService("IPCHTTP");
            IPCService.CurrentService = service;
            service.Start(args[0]);
            LoggerSink.Start(string.Format("Welrano.Net.ServiceContainer.OutProcess serving [{0}]", args[0]));

            service.WaitOnStop(-1);

            ServiceContainerFactory.Instance.CloseAllServiceContainers();
            ControlCenter.Stop();
            NetworkProcessingPools.Close();
            LoggerSink.Stop("Welrano.Net.ServiceContainer.OutProcess stopped");
            LoggerSink.Close();

            return 0;
        }
    }
}
