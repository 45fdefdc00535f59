/*
 * Runs calls through TestHost's HTTP service into service containers hosted by a separate child
 * process. It checks results, session state, SOAP faults, the child's lifetime, startup under a
 * foreign culture, and change events reaching the parent. ChildRuns finds the child by scanning
 * /proc command lines for the container executable together with this run's ProcessName, so these
 * checks depend on /proc. Tests that open a socket close it through CloseConnection before calling
 * CloseAllServiceContainers, so the connection's service instance is closed before its containers.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

using Welrano.Net.Control;
using Welrano.Net.ServiceFramework;
using Welrano.Net.ServiceFramework.ServiceContainerTypes;
using Xunit;

namespace Welrano.Net.Tests
{
    public class OutProcessTests
    {
        /// <summary>
        /// The path segments are container, service class and interface. ExampleOutProcess is the
        /// registry entry TestHost writes with the out-of-process container type.
        /// </summary>
        private const string Calculator = "/ExampleOutProcess/Example.Calculator/Example.ICalculator";

        public OutProcessTests()
        {
            // Start returns at once after its first call, so every test instance shares one host,
            // port and work folder.
            TestHost.Start();
        }

        private static bool ChildRuns()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                // A process can exit between listing and reading, and other users' entries may be
                // unreadable; both cases are skipped rather than ending the scan.
                try
                {
                    string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    // Requiring this run's ProcessName keeps children left by other test runs from
                    // matching.
                    if (cmdline.Contains("Welrano.Net.ServiceContainer.OutProcess.exe") && cmdline.Contains(TestHost.ProcessName))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                catch (System.UnauthorizedAccessException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the connection and waits until the engine has closed its side, which closes the
        /// connection's service instance in its container.
        /// </summary>
        private static void CloseConnection(RawHttp raw)
        {
            // The engine's open connections show up as HTTPProtocolObject entries. Waiting for the
            // count to drop below its value before Dispose shows that the engine saw the close.
            // The wait's result is not checked, so after 10 s the method returns either way.
            int open = ControlCenter.Instance.GetObjects("HTTPProtocolObject").Count;
            raw.Dispose();
            TestHost.WaitFor(() => ControlCenter.Instance.GetObjects("HTTPProtocolObject").Count < open, 10);
        }

        [Fact]
        public void ChildProcessServesCallsKeepsSessionsAndEndsWithItsContainers()
        {
            RawHttp raw = new RawHttp(TestHost.Port);
            raw.Headers = "Host: 127.0.0.1:" + TestHost.Port + "\r\n";
            {
                string add = raw.Call(Calculator, null, "<Add xmlns=\"http://tempuri.org/\"><a>2</a><b>3</b></Add>");
                Assert.Contains("<AddResult>5</AddResult>", add);
                // The child must be running once a call through the out-process container has been
                // answered.
                Assert.True(ChildRuns());

                string first = raw.Call(Calculator, null, "<Accumulate xmlns=\"http://tempuri.org/\"><value>5</value></Accumulate>");
                // Passing the sid from the first response keeps the second call in the same
                // session, so the total goes from 5 to 5 + 7 = 12.
                string second = raw.Call(Calculator, RawHttp.SID(first), "<Accumulate xmlns=\"http://tempuri.org/\"><value>7</value></Accumulate>");
                Assert.Contains("<AccumulateResult>5</AccumulateResult>", first);
                Assert.Contains("<AccumulateResult>12</AccumulateResult>", second);

                string divide = raw.Call(Calculator, null, "<Divide xmlns=\"http://tempuri.org/\"><a>9</a><b>0</b></Divide>");
                Assert.Contains("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Attempted to divide by zero.</faultstring></soap:Fault>", divide);

                // A second container in the same child process gets its answers too.
                string touch = raw.Call("/TestsOutProcess/Welrano.Net.Tests.TestService/Welrano.Net.Tests.ITestService", null, "<Touch xmlns=\"http://tempuri.org/\"><type>SecondContainerObject</type></Touch>");
                Assert.Contains("<TouchResponse", touch);
            }
            CloseConnection(raw);

            ServiceContainerFactory.Instance.CloseAllServiceContainers();
            // Closing the containers must end the shared child within 15 s.
            Assert.True(TestHost.WaitFor(() => !ChildRuns(), 15));
        }

        [Fact]
        public void ChildOfARuntimeVersionStartsInItsFolderWhateverTheHostsCulture()
        {
            // The subfolder gets a copy of every top-level file of the work folder, overwriting
            // copies left by an earlier run of this test, before a container asking for
            // dotNetVersion 2.5 is initialized.
            string folder = Path.Combine(TestHost.WorkFolder, "Net_2_5");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(TestHost.WorkFolder))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            XmlDocument initData = new XmlDocument();
            initData.LoadXml("<initData><processName>versioned" + TestHost.ProcessName + "</processName><dotNetVersion>2.5</dotNetVersion></initData>");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so switching the thread culture tests that
            // handling "2.5" does not depend on the host's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            OutProcessServiceContainer container = new OutProcessServiceContainer();

            // Record.Exception catches any failure, so the culture is restored before the
            // assertion can throw.
            System.Exception failure = Record.Exception(() => container.Initialize("Versioned", initData.DocumentElement));
            Thread.CurrentThread.CurrentCulture = culture;

            Assert.Null(failure);
            container.Close();
        }

        [Fact]
        public void ChangeInTheChildReachesListenerOfTheParentsControlCenter()
        {
            RecordingListener listener = new RecordingListener();
            // The listener is registered on a ControlCenterService in the parent, so the add event
            // must travel from the child's control center to this process.
            ControlCenterService service = new ControlCenterService();
            service.Register(listener);

            RawHttp raw = new RawHttp(TestHost.Port);
            {
                string response = raw.Call("/TestsOutProcess/Welrano.Net.Tests.TestService/Welrano.Net.Tests.ITestService", null, "<Touch xmlns=\"http://tempuri.org/\"><type>ChildTestObject</type></Touch>");
                Assert.Contains("<TouchResponse", response);
            }
            CloseConnection(raw);

            // The event arrives asynchronously, hence the poll of up to 15 s after the connection
            // is closed.
            Assert.True(TestHost.WaitFor(() => listener.Has("add ChildTestObject"), 15));

            // Unregistering stops this listener from collecting events of later tests.
            service.Unregister(listener);
            ServiceContainerFactory.Instance.CloseAllServiceContainers();
        }
    }
}
