using System.Threading;

using Welrano.Net.ThreadPoolTaskFramework;

namespace Welrano.Net.Control
{
    /// <summary>
    /// Tells the sinks that a controlled object (the user object) was added.
    /// </summary>
    internal class AddControlledObjectTask : GenericTask
    {
        public AddControlledObjectTask(object id, object obj) : base(id, obj) {}

        public override void Execute(ThreadPool tp)
        {
            ControlCenter.Instance.AddObject(UserObject as ControlledObject);
        }
    }

    /// <summary>
    /// Tells the sinks that the object of the given type (the id) and ID (the user object) was
    /// deleted.
    /// </summary>
    internal class DeleteControlledObjectTask : GenericTask
    {
        public DeleteControlledObjectTask(string type, string id) : base(type, id) {}

        public override void Execute(ThreadPool tp)
        {
            ControlCenter.Instance.DeleteObject(Id as string, UserObject as string);
        }
    }

    /// <summary>
    /// Tells the sinks that a property of a controlled object changed.
    /// </summary>
    internal class SetControlledObjectPropertyTask : GenericTask
    {
        private string _name;
        private object _value;

        public SetControlledObjectPropertyTask(string type, string id, string name, object value) : base(type, id)
        {
            _name = name;
            _value = value;
        }

        public override void Execute(ThreadPool tp)
        {
            ControlCenter.Instance.SetObjectProperty(Id as string, UserObject as string, _name, _value);
        }
    }

    /// <summary>
    /// Runs after every task dispatched before it (the control center's pool has one thread), so
    /// Wait returns once those have been delivered.
    /// </summary>
    internal class WaitControlCenterTask : GenericTask
    {
        private ManualResetEvent _done = new ManualResetEvent(false);

        public WaitControlCenterTask(object id, object obj) : base(id, obj) {}

        public override void Execute(ThreadPool tp)
        {
            _done.Set();
        }

        public bool Wait(int milliseconds)
        {
            return _done.WaitOne(milliseconds, false);
        }
    }
}
