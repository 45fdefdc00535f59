/*
 * Runs end-to-end checks against the host started by TestHost. Raw HTTP SOAP calls to the example
 * calculator cover sums, session state, faults, and requests whose bytes arrive split or
 * pipelined. A proxy to the registry service and a UserServiceRegistry over its own file cover
 * registry changes and their rules. The WSDL generator is checked on the example and on types from
 * this test assembly, and a test service shows that closing a connection uninitialises its
 * service. Each test gets a new class instance, so TestHost.Start runs before every one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Welrano.Net.ServiceFramework;
using Xunit;

namespace Welrano.Net.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Request path for every calculator call; its first segment is the Example container that
        /// the registry test finds listed.
        /// </summary>
        private const string Calculator = "/Example/Example.Calculator/Example.ICalculator";

        public EngineTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void AddReturnsItsSumAndASessionID()
        {
            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                // A null session id sends the call without a session, and the response carries a
                // newly issued one, which must not be empty.
                string response = raw.Call(Calculator, null, "<Add xmlns=\"http://tempuri.org/\"><a>2</a><b>3</b></Add>");

                Assert.Contains("<AddResponse xmlns=\"http://tempuri.org/\"><AddResult>5</AddResult></AddResponse>", response);
                Assert.NotEqual("", RawHttp.SID(response));
            }
        }

        [Fact]
        public void RequestsAreAnsweredHoweverTheirBytesArrive()
        {
            byte[] add = RawHttp.Request(Calculator, RawHttp.Envelope(null, "<Add xmlns=\"http://tempuri.org/\"><a>40</a><b>2</b></Add>"));
            // Inside the request line's path, between the two final CRLFs, before the last byte.
            int[] cuts = { 30, Encoding.ASCII.GetString(add).IndexOf("\r\n\r\n") + 2, add.Length - 1 };

            // Each cut gets its own connection. The first part is sent, the 200 ms pause gives the
            // server time to read it alone, and then the rest follows. The server has to join the
            // parts before it can answer 40 + 2 = 42.
            foreach (int cut in cuts)
            {
                using (RawHttp raw = new RawHttp(TestHost.Port))
                {
                    raw.Socket.Send(add, 0, cut, SocketFlags.None);
                    Thread.Sleep(200);
                    raw.Socket.Send(add, cut, add.Length - cut, SocketFlags.None);
                    Assert.Contains("<AddResult>42</AddResult>", raw.ReadResponse());
                }
            }

            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                // A request with an empty body and the Add request go out in one send, so two
                // requests arrive back to back on one connection and two responses are read.
                raw.Socket.Send(RawHttp.Request(Calculator, "").Concat(add).ToArray());
                string[] responses = { raw.ReadResponse(), raw.ReadResponse() };
                // Only one of the two responses has to hold the sum; the reply to the empty
                // request is not checked.
                Assert.Contains(responses, r => r.Contains("<AddResult>42</AddResult>"));
            }
        }

        [Fact]
        public void AccumulateKeepsItsTotalInTheSessionOfTheConnection()
        {
            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                string first = raw.Call(Calculator, null, "<Accumulate xmlns=\"http://tempuri.org/\"><value>5</value></Accumulate>");
                // Passing the first response's session id makes the second call see the total of 5
                // left by the first, so 5 + 7 = 12, and the session id stays the same.
                string second = raw.Call(Calculator, RawHttp.SID(first), "<Accumulate xmlns=\"http://tempuri.org/\"><value>7</value></Accumulate>");

                Assert.Contains("<AccumulateResult>5</AccumulateResult>", first);
                Assert.Contains("<AccumulateResult>12</AccumulateResult>", second);
                Assert.Equal(RawHttp.SID(first), RawHttp.SID(second));
            }
        }

        [Fact]
        public void UnknownSessionAndDivisionByZeroComeBackAsFaults()
        {
            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                string unknown = raw.Call(Calculator, "no-such-session", "<Add xmlns=\"http://tempuri.org/\"><a>1</a><b>1</b></Add>");
                string divide = raw.Call(Calculator, null, "<Divide xmlns=\"http://tempuri.org/\"><a>1</a><b>0</b></Divide>");

                // An unknown session id gives a server fault rather than a new session. The
                // division fault carries the exception's message as its faultstring.
                Assert.Contains("<soap:Fault><faultcode>soap:Server</faultcode>", unknown);
                Assert.Contains("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Attempted to divide by zero.</faultstring></soap:Fault>", divide);
            }
        }

        [Fact]
        public void RegistryServiceListsCreatesAndDeletesContainersInTheFile()
        {
            // Reaches the registry service in the Welrano.Net.ServiceRegistry container, the name
            // the system registry lists, which works on ServiceRegistry.xml in the work folder.
            IServiceRegistry registry = TestHost.Proxy<IServiceRegistry>("Welrano.Net.ServiceRegistry", typeof(ServiceRegistryService).FullName);
            string file = Path.Combine(TestHost.WorkFolder, "ServiceRegistry.xml");

            Assert.Contains("Example", registry.GetAllServiceContainersInformation().Select(i => i.Name));

            ServiceContainerInformation info = new ServiceContainerInformation();
            info.Name = "Created";
            info.Type = ServiceContainerType.InProcess;
            info.Active = true;
            info.InitData = "<initData><assembly>Example.exe</assembly></initData>";
            registry.CreateServiceContainerInformation(info);

            Assert.Equal("<initData><assembly>Example.exe</assembly></initData>", registry.GetServiceContainerInformation("Created").InitData);
            // Creation is written through to the file at once, as a serviceContainer element named
            // Created.
            Assert.Contains("serviceContainer name=\"Created\"", File.ReadAllText(file));

            registry.DeleteServiceContainerInformation("Created", false);
            // Deleting removes the entry from the file as well, leaving no mention of the name.
            Assert.DoesNotContain("Created", File.ReadAllText(file));
            ((IServiceProxy)registry).Disconnect();
        }

        [Fact]
        public void WsdlOfTheExampleNamesItsOperationsAndTheSessionHeader()
        {
            // Single throws if the example assembly yields no description for Example.ICalculator,
            // or more than one.
            ServiceDescription sd = new WelranoNetWSDLGenerator().GenerateServiceDescriptions("Example.exe").Single(d => d.ServiceInterfaceTypeName == "Example.ICalculator");
            string wsdl = new StreamReader(sd.ServiceDescriptionStream).ReadToEnd();

            Assert.Contains("wsdl:operation name=\"Add\"", wsdl);
            Assert.Contains("wsdl:operation name=\"Accumulate\"", wsdl);
            Assert.Contains("wsdl:operation name=\"Divide\"", wsdl);
            // The session header type must appear in the WSDL next to the three operations.
            Assert.Contains("SIDHeader", wsdl);
        }

        [Fact]
        public void WsdlDescribesDecimalsAndTypesHoldingThemselvesAndKeepsToMarkedMethods()
        {
            ServiceDescription sd = new WelranoNetWSDLGenerator().GenerateServiceDescriptions(typeof(TreeNode).Assembly.Location).Single(d => d.ServiceInterfaceTypeName == typeof(ITreeService).FullName);
            string wsdl = new StreamReader(sd.ServiceDescriptionStream).ReadToEnd();

            Assert.Contains("<s:element name=\"TotalResult\" type=\"s:decimal\" />", wsdl);
            Assert.Contains("<s:element name=\"Value\" type=\"s:decimal\" />", wsdl);
            // Each complex type must be defined exactly once, including the types that hold
            // themselves.
            Assert.Single(Regex.Matches(wsdl, "<s:complexType name=\"TreeNode\">").Cast<Match>());
            Assert.Single(Regex.Matches(wsdl, "<s:complexType name=\"Folder\">").Cast<Match>());

            // The method attribute is found in a referenced assembly; no method of the example
            // carries it, so none is published.
            WelranoNetWSDLGenerator marked = new WelranoNetWSDLGenerator();
            marked.ServiceMethodAttributeTypeName = typeof(System.ObsoleteAttribute).FullName;
            // Only Obsolete-marked methods count, and the example has none, so generation throws
            // with a message saying no service interface methods were found.
            Exception none = Assert.ThrowsAny<Exception>(() => marked.GenerateServiceDescriptions("Example.exe"));
            Assert.Contains("No service interface methods found", none.Message);
        }

        [Fact]
        public void RegistryKeepsNamesUniqueAndItsEntriesAsTheyWereWhenAChangeFails()
        {
            string file = Path.Combine(TestHost.WorkFolder, "RegistryRules.xml");
            // Starts from a file with two containers, A and B, both of type T, and no container
            // types.
            File.WriteAllText(file, "<registry><welrano.net.serviceContainerType /><welrano.net.serviceContainer>" +
                "<serviceContainer name=\"A\" type=\"T\" active=\"True\"><initData /></serviceContainer>" +
                "<serviceContainer name=\"B\" type=\"T\" active=\"True\"><initData /></serviceContainer>" +
                "</welrano.net.serviceContainer></registry>");
            UserServiceRegistry registry = new UserServiceRegistry(file);

            // A type whose assembly is not Base64 is not kept, so it can be created again.
            ServiceContainerTypeInformation type = new ServiceContainerTypeInformation { Name = "T", Class = "C", Assembly = "not base64" };
            // The assembly must be Base64 text. The FormatException leaves no type T behind, which
            // the create just below relies on.
            Assert.Throws<FormatException>(() => registry.CreateServiceContainerTypeInformation(type));
            type.Assembly = null;
            registry.CreateServiceContainerTypeInformation(type);

            // A type keeps its name while its class changes; a failed rename changes nothing.
            registry.ModifyServiceContainerTypeInformation("T", new ServiceContainerTypeInformation { Name = "T", Class = "D" });
            Assert.Throws<FormatException>(() => registry.ModifyServiceContainerTypeInformation("T", new ServiceContainerTypeInformation { Name = "U", Class = "E", Assembly = "not base64" }));
            // The rename to U failed on its assembly, so T keeps the class D set by the successful
            // modify before it.
            Assert.Equal("D", registry.GetServiceContainerTypeInformation("T").Class);

            // A container takes no name that another one has.
            Assert.Throws<ApplicationException>(() => registry.ModifyServiceContainerInformation("A", new ServiceContainerInformation { Name = "B", Type = "T", InitData = "<initData />" }));
        }

        [Fact]
        public void ServiceIsUninitialisedWhenItsConnectionCloses()
        {
            // The counter is static and may already be above zero, so the test compares against
            // its value before the call.
            int before = TestService.Uninitialized;

            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                string response = raw.Call("/Tests/Welrano.Net.Tests.TestService/Welrano.Net.Tests.ITestService", null, "<Touch xmlns=\"http://tempuri.org/\"><type>EngineTestObject</type></Touch>");
                Assert.Contains("<TouchResponse", response);
                // While the connection is still open, the service has not been uninitialised.
                Assert.Equal(before, TestService.Uninitialized);
            }

            // Leaving the using block closes the connection; within the wait, the count must rise
            // by exactly one.
            Assert.True(TestHost.WaitFor(() => TestService.Uninitialized == before + 1, 10));
        }
    }
}
