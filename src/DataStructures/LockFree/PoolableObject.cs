namespace Welrano.Net.DataStructures.LockFree
{
    using System;

    /// <summary>
    /// An abstract factory to create objects of the inheriting type.
    /// </summary>
    public abstract class PoolableObjectFactory
    {
        /// <summary>
        /// Create an object of the inheriting class
        /// </summary>
        /// <returns>An new object of the inheriting type</returns>
        public abstract PoolableObject CreatePoolableObject();
    }

    /// <summary>
    /// Provides an interface to PoolableObject functionality.
    /// </summary>
    public class PoolableObject
    {
        /// <summary>
        /// Reference to next poolble object
        /// </summary>
        internal volatile PoolableObject LinkedObject;

        /// <summary>
        /// Counts how many times the object has been freed. It wraps back to 0 on reaching
        /// Int64.MaxValue instead of overflowing.
        /// </summary>
        internal long _freeCount;
        
        /// <summary>
        /// Constructor for PoolableObject
        /// </summary>
        public PoolableObject()
        {
            // Initialize is virtual and runs from this base constructor, so an override runs
            // before any derived constructor body and must not rely on fields that body sets.
            Initialize();
        }

        /// <summary>
        /// Performs initialization that needs to be done when this object is allocated
        /// </summary>
        public virtual void Initialize()
        {
            LinkedObject = null;
        }

        /// <summary>
        /// Performs uninitialization taks that need to be done when this object is freed
        /// </summary>
        public virtual void UnInitialize()
        {
            LinkedObject = null;
            // Example: at Int64.MaxValue - 1 the increment gives Int64.MaxValue, which is reset to
            // 0.
            if (((_freeCount += 1) == Int64.MaxValue))
            {
                _freeCount = 0;
            }
        }
    }
}
