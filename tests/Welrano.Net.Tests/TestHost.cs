/*
 * Builds the shared test environment and the raw client tools. Start copies the build output into
 * a fresh test-work folder and writes a registry of in-process and out-of-process containers. It
 * then makes that folder current and starts the control center, the sink factory and the registry
 * service in that order, then serves HTTP on a free loopback port. RawHttp speaks SOAP over a bare
 * socket one exchange at a time, and every RecordingSink adds message bodies to one shared list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Welrano.Net.Control;
using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;
using Welrano.Net.ServiceFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrano.Net.Tests
{
    /// <summary>
    /// Starts what the engine starts, once per test run, in a work folder holding a copy of the
    /// build output and a registry file written here; a NetworkService("HTTP") serves it.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// The current process id in the name keeps this run's child processes apart from those of
        /// any other run.
        /// </summary>
        public static readonly string ProcessName = "testcalc" + System.Diagnostics.Process.GetCurrentProcess().Id;
        public static int Port;
        public static string WorkFolder;

        private static NetworkService _service;

        public static void Start()
        {
            if (_service != null)
            {
                return;
            }

            // CodeBase is a URI, so Uri.LocalPath turns it into the file path of the test
            // assembly.
            string binFolder = Path.GetDirectoryName(new Uri(typeof(TestHost).Assembly.CodeBase).LocalPath);
            WorkFolder = Path.Combine(binFolder, "test-work");
            // Deleting first removes files of an earlier run, such as the Net_2_5 subfolder, so
            // the non-overwriting copy below meets an empty folder.
            if (Directory.Exists(WorkFolder))
            {
                Directory.Delete(WorkFolder, true);
            }
            Directory.CreateDirectory(WorkFolder);

            foreach (string file in Directory.GetFiles(binFolder))
            {
                File.Copy(file, Path.Combine(WorkFolder, Path.GetFileName(file)));
            }

            // Two container types are declared by class name, and four containers use them.
            // Example and Tests run in process; ExampleOutProcess and TestsOutProcess run out of
            // process and share one ProcessName. Tests gives the assembly's full path, while the
            // other entries give bare file names.
            File.WriteAllText(Path.Combine(WorkFolder, "ServiceRegistry.xml"),
                "<registry><welrano.net.serviceContainerType>" +
                "<serviceContainerType name=\"Welrano.Net.ServiceContainer.InProcess\"><type><class>Welrano.Net.ServiceFramework.ServiceContainerTypes.InProcessServiceContainer</class></type></serviceContainerType>" +
                "<serviceContainerType name=\"Welrano.Net.ServiceContainer.OutProcess\"><type><class>Welrano.Net.ServiceFramework.ServiceContainerTypes.OutProcessServiceContainer</class></type></serviceContainerType>" +
                "</welrano.net.serviceContainerType><welrano.net.serviceContainer>" +
                "<serviceContainer name=\"Example\" type=\"Welrano.Net.ServiceContainer.InProcess\" active=\"True\"><initData><assembly>Example.exe</assembly></initData></serviceContainer>" +
                "<serviceContainer name=\"Tests\" type=\"Welrano.Net.ServiceContainer.InProcess\" active=\"True\"><initData><assembly>" + typeof(TestHost).Assembly.Location + "</assembly></initData></serviceContainer>" +
                "<serviceContainer name=\"ExampleOutProcess\" type=\"Welrano.Net.ServiceContainer.OutProcess\" active=\"True\"><initData><processName>" + ProcessName + "</processName><assembly>Example.exe</assembly></initData></serviceContainer>" +
                "<serviceContainer name=\"TestsOutProcess\" type=\"Welrano.Net.ServiceContainer.OutProcess\" active=\"True\"><initData><processName>" + ProcessName + "</processName><assembly>Welrano.Net.Tests.dll</assembly></initData></serviceContainer>" +
                "</welrano.net.serviceContainer></registry>");

            // Relative file paths used afterwards resolve against the current directory, so it is
            // set before anything starts.
            Environment.CurrentDirectory = WorkFolder;

            ControlCenter.Start();
            ProtocolMessageSinkFactory.Initialize();
            ServiceRegistryService.Start();

            Port = FreePort();
            _service = new NetworkService("HTTP");
            _service.Start(new IPEndPoint(IPAddress.Loopback, Port));
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so
            // NetworkService can bind the returned port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static T Proxy<T>(string container, string service)
        {
            System.Xml.XmlDocument initData = new System.Xml.XmlDocument();
            // The proxy is pointed at loopback and this host's Port, so Start must have run first.
            initData.LoadXml("<proxy><address>127.0.0.1</address><port>" + Port + "</port></proxy>");
            // The proxy is connected here, so callers get a ready proxy and only need to
            // Disconnect at the end.
            object proxy = new ServiceProxyManager().GetClientProxyInstance(typeof(T), container, service, initData.DocumentElement, "HTTP");
            ((IServiceProxy)proxy).Connect();
            return (T)proxy;
        }

        /// <summary>
        /// Polls until the condition holds or the seconds pass.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // A condition that already holds returns at once. Otherwise it is rechecked every 50
            // ms, about 200 times in 10 s, and false comes back after the first failed check past
            // the deadline.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// A plain socket that speaks HTTP to a NetworkService.
    /// </summary>
    public class RawHttp : IDisposable
    {
        public Socket Socket;

        public RawHttp(int port)
        {
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// With a sid, a SOAP header carrying it precedes the body; with null, the envelope holds
        /// only the body.
        /// </summary>
        public static string Envelope(string sid, string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                (sid == null ? "" : "<soap:Header><SIDHeader xmlns=\"http://tempuri.org/\"><sid>" + sid + "</sid></SIDHeader></soap:Header>") +
                "<soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// Header lines sent with each request, each ending in CRLF.
        /// </summary>
        public string Headers = "";

        public void Send(string method, string path, string body)
        {
            // Content-Length counts UTF-8 bytes, not characters: "ü" is one character but two
            // bytes. Headers sits between the request line and Content-Length.
            byte[] b = Encoding.UTF8.GetBytes(body);
            Socket.Send(Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\n" + Headers + "Content-Length:" + b.Length + "\r\n\r\n"));
            Socket.Send(b);
        }

        /// <summary>
        /// The bytes of a POST request.
        /// </summary>
        public static byte[] Request(string path, string body)
        {
            return Encoding.UTF8.GetBytes("POST " + path + " HTTP/1.1\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
        }

        /// <summary>
        /// Posts a SOAP call and returns the response body.
        /// </summary>
        public string Call(string path, string sid, string body)
        {
            // Call waits for the response, so calls on one RawHttp run strictly one after another
            // over the same connection.
            Send("POST", path, Envelope(sid, body));
            return ReadResponse();
        }

        public string ReadResponse()
        {
            List<byte> head = new List<byte>();
            byte[] one = new byte[1];
            // The head is read one byte at a time so reading stops exactly at the blank line,
            // leaving the body in the socket.
            while (head.Count < 4 || Encoding.ASCII.GetString(head.GetRange(head.Count - 4, 4).ToArray()) != "\r\n\r\n")
            {
                // Poll takes microseconds, so 20,000,000 is 20 s. A Receive of 0 bytes means the
                // server closed the connection, which fails the test.
                Assert.True(Socket.Poll(20000000, SelectMode.SelectRead), "no response within 20 s");
                Assert.Equal(1, Socket.Receive(one));
                head.Add(one[0]);
            }
            // The regex matches Content-Length with or without a space after the colon.
            int length = Convert.ToInt32(Regex.Match(Encoding.ASCII.GetString(head.ToArray()), @"Content-Length:\s*(\d+)").Groups[1].Value);
            byte[] body = new byte[length];
            // Receive may return fewer bytes than asked, so it repeats until length bytes are in.
            for (int read = 0; read < length; )
            {
                read += Socket.Receive(body, read, length - read, SocketFlags.None);
            }
            return Encoding.UTF8.GetString(body);
        }

        public static string SID(string response)
        {
            return Regex.Match(response, "<sid>([^<]*)</sid>").Groups[1].Value;
        }

        public void Dispose()
        {
            // Closing the socket is what CloseConnection relies on to make the engine close its
            // side.
            Socket.Close();
        }
    }

    /// <summary>
    /// The protocol message sink of the test config: records the body of every HTTP message and
    /// takes those that ask for it.
    /// </summary>
    public class RecordingSinkFactory : IProtocolMessageSinkFactory
    {
        /// <summary>
        /// One static list collects bodies from every sink of every protocol object; writers lock
        /// on the list itself.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();

        public IProtocolMessageSink[] GetProtocolMessageSinks(IProtocol owningProtocolObject)
        {
            RecordingSink sink = new RecordingSink();
            sink.ProtocolObject = owningProtocolObject;
            return new IProtocolMessageSink[] { sink };
        }

        public string Name
        {
            get { return "recording"; }
        }
    }

    public class RecordingSink : IProtocolMessageSink
    {
        public bool HandleMessage(Message msg)
        {
            byte[] body = new byte[msg.BodyLength];
            using (MessageStream stream = new MessageStream(msg))
            {
                stream.Read(body, 0, body.Length);
            }
            string text = Encoding.UTF8.GetString(body);
            lock (RecordingSinkFactory.Seen)
            {
                RecordingSinkFactory.Seen.Add(text);
            }
            // Only bodies starting with "TAKE-ME" are taken; all others are recorded and passed on
            // with false.
            return text.StartsWith("TAKE-ME");
        }

        public void Close()
        {
        }

        public IProtocol ProtocolObject { get; set; }

        public string Name
        {
            get { return "recording"; }
        }
    }
}
