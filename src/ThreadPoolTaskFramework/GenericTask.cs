namespace Welrano.Net.ThreadPoolTaskFramework
{
    /// <summary>
    /// Base of the tasks that a ThreadPool runs: an id, the user object the task works on, and
    /// the Active switch (on at first).
    /// </summary>
    public abstract class GenericTask : ITask
    {
        #region Private Members
        private object _id;
        private object _userObject;
        private volatile bool _active = true;
        #endregion

        #region Constructors
        public GenericTask(object id, object obj)
        {
            _id = id;
            _userObject = obj;
        }
        #endregion

        #region ITask Members
        public abstract void Execute(ThreadPool tp);

        public virtual void Done()
        {
        }

        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                _active = value;
            }
        }
        #endregion

        #region Properties
        public object Id
        {
            get
            {
                return _id;
            }
        }

        public object UserObject
        {
            get
            {
                return _userObject;
            }
        }
        #endregion
    }
}
