/*
 * Exercises core pieces in process through xUnit: task order and the Active flag in a one-thread
 * ThreadPool, and FIFO order in the lock-free Queue. It also checks file logging, and starts the
 * control center and logging with an empty configuration inside a separate AppDomain. Last, it
 * checks that add, set and delete changes reach control center listeners. xUnit builds a new
 * CoreTests instance for every test, so the constructor calls TestHost.Start before each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Welrano.Net.Control;
using Welrano.Net.DataStructures.LockFree;
using Welrano.Net.LoggingFramework;
using Welrano.Net.ThreadPoolTaskFramework;
using Xunit;

namespace Welrano.Net.Tests
{
    public class CoreTests
    {
        public CoreTests()
        {
            TestHost.Start();
        }

        /// <summary>
        /// Writes to the shared list under a lock on the list itself, because Execute and Done run
        /// on a pool worker thread while the test thread polls the same list.
        /// </summary>
        private class RecordingTask : GenericTask
        {
            public RecordingTask(object id, List<string> log) : base(id, log) {}

            public override void Execute(ThreadPool tp)
            {
                lock (UserObject) ((List<string>)UserObject).Add("execute " + Id);
            }

            public override void Done()
            {
                lock (UserObject) ((List<string>)UserObject).Add("done " + Id);
            }
        }

        [Fact]
        public void ThreadPoolRunsTasksInOrderAndSkipsInactiveOnes()
        {
            List<string> log = new List<string>();
            // With maxThreads 1, StartWorker never lets a second worker start, so tasks run one
            // after another in dispatch order. The exact sequence asserted below depends on that.
            ThreadPool pool = new ThreadPool(1, 1);
            RecordingTask inactive = new RecordingTask("skipped", log);
            // Run dequeues an inactive task and skips it without calling Execute or Done, so three
            // dispatches give four log entries, not six.
            inactive.Active = false;

            pool.Dispatch(new RecordingTask("first", log));
            pool.Dispatch(inactive);
            pool.Dispatch(new RecordingTask("second", log));

            Assert.True(TestHost.WaitFor(() => { lock (log) return log.Count == 4; }, 5));
            Assert.Equal(new[] { "execute first", "done first", "execute second", "done second" }, log.ToArray());
            pool.Close();
        }

        [Fact]
        public void LockFreeQueueGivesItemsBackInOrderAndReportsEmpty()
        {
            Queue queue = new Queue();
            bool empty = false;
            queue.Enqueue(1);
            queue.Enqueue(2);

            Assert.Equal(1, queue.Dequeue(ref empty));
            Assert.Equal(2, queue.Dequeue(ref empty));
            // empty stays false after two successful Dequeue calls; only the third call, finding
            // the queue drained, returns null and sets it.
            Assert.False(empty);
            Assert.Null(queue.Dequeue(ref empty));
            Assert.True(empty);
        }

        [Fact]
        public void FileLoggerFromConfigWritesErrorsAndLeavesOutTrace()
        {
            // The expected text puts the calling method's name in brackets before the formatted
            // message, where {0} with 42 becomes an error 42.
            LoggerSink.Log(System.Reflection.MethodBase.GetCurrentMethod(), LogMessageSeverity.Error, "an error {0}", 42);
            LoggerSink.GetLogger("tests").Trace("a trace line", null);

            string text;
            // FileShare.ReadWrite lets this reader open the file even while the logger may still
            // have it open for writing.
            using (FileStream fs = new FileStream(Path.Combine(TestHost.WorkFolder, "Welrano.Net.Tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                text = new StreamReader(fs).ReadToEnd();
            }

            Assert.Contains("[Error]", text);
            Assert.Contains("CoreTests.FileLoggerFromConfigWritesErrorsAndLeavesOutTrace] an error 42", text);
            Assert.DoesNotContain("a trace line", text);
        }

        /// <summary>
        /// Runs inside the second AppDomain. Being static, it lets DoCallBack invoke it there
        /// without marshalling a CoreTests instance. SetData carries the logger count back because
        /// that domain has its own statics.
        /// </summary>
        private static void StartWithoutLoggerAndControlCenterSections()
        {
            ControlCenter.Start();
            LoggerSink.Start("started without the sections");
            AppDomain.CurrentDomain.SetData("loggers", LoggerFactory.GetActiveLoggers().Length);
            ControlCenter.Stop();
        }

        [Fact]
        public void ControlCenterAndLoggingStartWithNoSinksAndNoLoggersWhenTheirSectionsAreMissing()
        {
            string config = Path.Combine(TestHost.WorkFolder, "NoSections.config");
            File.WriteAllText(config, "<configuration/>");
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = TestHost.WorkFolder;
            setup.ConfigurationFile = config;
            // The new domain reads only the empty configuration written above, so neither the
            // logger section nor the control center section exists there.
            AppDomain domain = AppDomain.CreateDomain("NoSections", null, setup);

            domain.DoCallBack(StartWithoutLoggerAndControlCenterSections);

            Assert.Equal(0, domain.GetData("loggers"));
            AppDomain.Unload(domain);
        }

        [Fact]
        public void ControlCenterDeliversAddSetAndDeleteToRegisteredListenersBatchingSets()
        {
            RecordingListener listener = new RecordingListener();
            ControlCenterService service = new ControlCenterService();
            service.Register(listener);

            ControlledObject co = new ControlledObject("CoreTestObject");
            ControlCenter.Instance.AddControlledObject(co);
            Thread.Sleep(400);
            co.SetProperty("p", "1", true);
            co.SetProperty("p", "2", true);
            co.SetProperty("p", "3", true);
            ControlCenter.Instance.Wait();

            // Changes within the interval wait as one entry holding the latest value.
            Assert.True(listener.Has("add CoreTestObject " + co.ID));
            // The three quick sets of p must have produced at most one set delivery so far.
            Assert.True(listener.Count("set CoreTestObject") <= 1);

            Thread.Sleep(400);
            co.SetProperty("q", "x", true);
            ControlCenter.Instance.Wait();
            // Only the latest value of p, 3, is delivered; the intermediate 2 was replaced while
            // it waited.
            Assert.True(listener.Has("set CoreTestObject " + co.ID + " p=3"));
            Assert.False(listener.Has("set CoreTestObject " + co.ID + " p=2"));
            // The change that makes the batch due goes out with it.
            Assert.True(listener.Has("set CoreTestObject " + co.ID + " q=x"));

            ControlCenter.Instance.DeleteControlledObject(co.Type, co.ID);
            ControlCenter.Instance.Wait();
            Assert.True(listener.Has("delete CoreTestObject " + co.ID));

            // Uninitialising a service takes its own listeners out, and no others.
            RecordingListener other = new RecordingListener();
            ControlCenterService otherService = new ControlCenterService();
            otherService.Register(other);
            service.Uninitialize();
            ControlledObject later = new ControlledObject("CoreTestObject");
            ControlCenter.Instance.AddControlledObject(later);
            ControlCenter.Instance.Wait();
            Assert.False(listener.Has("add CoreTestObject " + later.ID));
            Assert.True(other.Has("add CoreTestObject " + later.ID));

            // Unregisters the remaining listener so that it stops receiving changes.
            otherService.Unregister(other);
        }
    }
}
