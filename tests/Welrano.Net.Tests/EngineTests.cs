using System.IO;
using System.Linq;
using System.Threading;

using Welrano.Net.ServiceFramework;
using Xunit;

namespace Welrano.Net.Tests
{
    public class EngineTests
    {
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
                string response = raw.Call(Calculator, null, "<Add xmlns=\"http://tempuri.org/\"><a>2</a><b>3</b></Add>");

                Assert.Contains("<AddResponse xmlns=\"http://tempuri.org/\"><AddResult>5</AddResult></AddResponse>", response);
                Assert.NotEqual("", RawHttp.SID(response));
            }
        }

        [Fact]
        public void AccumulateKeepsItsTotalInTheSessionOfTheConnection()
        {
            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                string first = raw.Call(Calculator, null, "<Accumulate xmlns=\"http://tempuri.org/\"><value>5</value></Accumulate>");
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

                Assert.Contains("<soap:Fault><faultcode>soap:Server</faultcode>", unknown);
                Assert.Contains("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Attempted to divide by zero.</faultstring></soap:Fault>", divide);
            }
        }

        [Fact]
        public void RegistryServiceListsCreatesAndDeletesContainersInTheFile()
        {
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
            Assert.Contains("serviceContainer name=\"Created\"", File.ReadAllText(file));

            registry.DeleteServiceContainerInformation("Created", false);
            Assert.DoesNotContain("Created", File.ReadAllText(file));
            ((IServiceProxy)registry).Disconnect();
        }

        [Fact]
        public void WsdlOfTheExampleNamesItsOperationsAndTheSessionHeader()
        {
            ServiceDescription sd = new WelranoNetWSDLGenerator().GenerateServiceDescriptions("Example.exe").Single(d => d.ServiceInterfaceTypeName == "Example.ICalculator");
            string wsdl = new StreamReader(sd.ServiceDescriptionStream).ReadToEnd();

            Assert.Contains("wsdl:operation name=\"Add\"", wsdl);
            Assert.Contains("wsdl:operation name=\"Accumulate\"", wsdl);
            Assert.Contains("wsdl:operation name=\"Divide\"", wsdl);
            Assert.Contains("SIDHeader", wsdl);
        }

        [Fact]
        public void ServiceIsUninitialisedWhenItsConnectionCloses()
        {
            int before = TestService.Uninitialized;

            using (RawHttp raw = new RawHttp(TestHost.Port))
            {
                string response = raw.Call("/Tests/Welrano.Net.Tests.TestService/Welrano.Net.Tests.ITestService", null, "<Touch xmlns=\"http://tempuri.org/\"><type>EngineTestObject</type></Touch>");
                Assert.Contains("<TouchResponse", response);
                Assert.Equal(before, TestService.Uninitialized);
            }

            Assert.True(TestHost.WaitFor(() => TestService.Uninitialized == before + 1, 10));
        }
    }
}
