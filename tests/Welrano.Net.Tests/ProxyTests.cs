/*
 * Calls the in-process Example calculator and the control center through HTTP client proxies made
 * by TestHost.Proxy. It checks results, session state held by the proxy, faults raised as
 * ServiceException, and a callback listener registered through a proxy. Each test disconnects
 * every proxy it made.
 */
using System.Threading;

using Example;
using Welrano.Net.Control;
using Welrano.Net.ServiceFramework;
using Xunit;

namespace Welrano.Net.Tests
{
    public class ProxyTests
    {
        public ProxyTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void ProxyCallsTheServiceKeepsItsSessionAndThrowsItsFaults()
        {
            ICalculator calculator = TestHost.Proxy<ICalculator>("Example", typeof(Calculator).FullName);

            Assert.Equal(5, calculator.Add(2, 3));
            Assert.Equal(5, calculator.Accumulate(5));
            // Both Accumulate calls go through the one proxy and its ServiceInstanceID, so the
            // total goes from 5 to 5 + 7 = 12.
            Assert.Equal(12, calculator.Accumulate(7));
            Assert.NotNull(((IServiceProxy)calculator).ServiceInstanceID);

            ServiceException fault = Assert.Throws<ServiceException>(() => calculator.Divide(1, 0));
            Assert.Equal("Attempted to divide by zero.", fault.Message);

            ((IServiceProxy)calculator).Disconnect();
        }

        [Fact]
        public void CallbackRegisteredWithTheControlCenterHearsTheEnginesProtocolObject()
        {
            ICalculator calculator = TestHost.Proxy<ICalculator>("Example", typeof(Calculator).FullName);
            IControlCenterService controlCenter = TestHost.Proxy<IControlCenterService>("Welrano.Net.ControlCenter", typeof(ControlCenterService).FullName);
            RecordingListener listener = new RecordingListener();

            controlCenter.Register(listener);
            Thread.Sleep(400);
            calculator.Add(1, 2);

            // The listener lives in this process and is reached by callback; up to 10 s are
            // allowed for the event.
            Assert.True(TestHost.WaitFor(() => listener.Has("set HTTPProtocolObject"), 10));

            controlCenter.Unregister(listener);
            ((IServiceProxy)controlCenter).Disconnect();
            ((IServiceProxy)calculator).Disconnect();
        }
    }
}
