using System;
using System.Threading;
using System.Xml;

using Welrano.Net.Control;
using Welrano.Net.ServiceFramework;

namespace Example
{
    /// <summary>
    /// The example's service interface.
    /// </summary>
    [ServiceInterface]
    public interface ICalculator
    {
        int Add(int a, int b);

        /// <summary>
        /// Adds the value to the running total that this service instance keeps.
        /// </summary>
        int Accumulate(int value);

        int Divide(int a, int b);
    }

    [ServiceInterfaceImpl]
    public class Calculator : ICalculator
    {
        private int _total;

        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Accumulate(int value)
        {
            _total += value;
            return _total;
        }

        public int Divide(int a, int b)
        {
            return a / b;
        }
    }

    /// <summary>
    /// The example's client: calls the calculator of a running engine and prints what the
    /// control center reports meanwhile.
    /// </summary>
    public class Program : IControlCenterServiceNotification
    {
        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            string port = args.Length > 1 ? args[1] : "8080";
            XmlDocument initData = new XmlDocument();
            initData.LoadXml("<proxy><address>" + address + "</address><port>" + port + "</port></proxy>");

            ControlCenter.Start();

            ICalculator calculator = (ICalculator)new ServiceProxyManager().GetClientProxyInstance(typeof(ICalculator), "Example", typeof(Calculator).FullName, initData.DocumentElement, "HTTP");
            ((IServiceProxy)calculator).Connect();

            Console.WriteLine("Add(2, 3) = {0}", calculator.Add(2, 3));
            Console.WriteLine("Accumulate(5) = {0}", calculator.Accumulate(5));
            Console.WriteLine("Accumulate(7) = {0}", calculator.Accumulate(7));

            try
            {
                calculator.Divide(1, 0);
            }
            catch (ServiceException e)
            {
                Console.WriteLine("Divide(1, 0) failed: {0}", e.Message);
            }

            IControlCenterService controlCenter = (IControlCenterService)new ServiceProxyManager().GetClientProxyInstance(typeof(IControlCenterService), "Welrano.Net.ControlCenter", typeof(ControlCenterService).FullName, initData.DocumentElement, "HTTP");
            ((IServiceProxy)controlCenter).Connect();

            Program listener = new Program();
            controlCenter.Register(listener);

            // The engine's sink batches changes that come within its notification interval.
            Thread.Sleep(1100);
            Console.WriteLine("Add(20, 22) = {0}", calculator.Add(20, 22));
            listener._notified.WaitOne(5000, false);

            controlCenter.Unregister(listener);
            ((IServiceProxy)controlCenter).Disconnect();
            ((IServiceProxy)calculator).Disconnect();

            return 0;
        }

        private ManualResetEvent _notified = new ManualResetEvent(false);

        public void OnControlledObjectAdd(string type, string id, string parentType, string parentId)
        {
            Console.WriteLine("Notification: added {0} [{1}]", type, id);
            _notified.Set();
        }

        public void OnControlledObjectSetProperty(ControlledObjectPropertySet[] arrChangedCOPropertySet)
        {
            foreach (ControlledObjectPropertySet cops in arrChangedCOPropertySet)
            {
                Console.WriteLine("Notification: {0} [{1}] {2} = {3}", cops.Type, cops.ID, cops.PropertyName, cops.PropertyValue);
            }
            _notified.Set();
        }

        public void OnControlledObjectDelete(string type, string id)
        {
            Console.WriteLine("Notification: deleted {0} [{1}]", type, id);
            _notified.Set();
        }
    }
}
