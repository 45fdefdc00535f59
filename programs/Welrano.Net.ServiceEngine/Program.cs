using System;
using System.Net;
using System.Threading;

using Welrano.Net.Control;
using Welrano.Net.LoggingFramework;
using Welrano.Net.Network;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.ServiceEngine
{
    /// <summary>
    /// The service engine: serves the registry's containers as SOAP over HTTP on the port (and
    /// address, 127.0.0.1 when not given) named on its command line, until Ctrl+C.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: mono Welrano.Net.ServiceEngine.exe <port> [address]");
                return 1;
            }

            IPEndPoint endPoint = new IPEndPoint(args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback, Convert.ToInt32(args[0]));
            ManualResetEvent stop = new ManualResetEvent(false);

            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };

            ControlCenter.Start();
            ProtocolMessageSinkFactory.Initialize();
            ServiceRegistryService.Start();

            NetworkService networkService = new NetworkService("HTTP");
            networkService.Start(endPoint);

            LoggerSink.Start(string.Format("Welrano.Net.ServiceEngine listening on {0}", endPoint));
            Console.WriteLine("Welrano.Net.ServiceEngine listening on {0}; Ctrl+C stops it.", endPoint);

            stop.WaitOne();

            networkService.Stop();

            // The open connections notice the stop within a read pass and close their service
            // instances; only then are the containers closed.
            Thread.Sleep(500);
            ServiceContainerFactory.Instance.CloseAllServiceContainers();
            ControlCenter.Stop();
            NetworkProcessingPools.Close();
            LoggerSink.Stop("Welrano.Net.ServiceEngine stopped");
            LoggerSink.Close();
            Console.WriteLine("Welrano.Net.ServiceEngine stopped.");

            return 0;
        }
    }
}
