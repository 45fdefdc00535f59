namespace Welrano.Net.DataStructures.LockFree {
    using System.Threading;

    /// <summary>
    /// Class which implements the queue data structure in a lock free
    /// manner.
    /// This queue uses an unbounded queue as its base data structure.
    /// Hence, there is no limit on the amount of items which can be 
    /// stored in this queue. 
    /// The use of lock has been avoided to attain a more efficient and
    /// faster responsive queue.
    /// This queue is quite suitable to be used in scalable multi-processor
    /// environment.
    /// The algorithm is based on "Simple, Fast and practical non-blocking
    /// and blocking concurrent queue algorithm" by Michael and Scott.
    /// </summary>
    public class Queue {
        /// <summary>
        /// Head always points to a dummy node; the first real item is head.NextNode. Volatile
        /// ensures reads see the latest values written by other threads.
        /// </summary>
        private volatile Node _head;
        private volatile Node _tail;
        private long _count;

        /// <summary>
        /// Constructor to create an instance of Queue class
        /// </summary>
        public Queue() {
            Init(0);
        }

        /// <summary>
        /// Overloaded Constructor to create an instance of Queue class
        /// </summary>
        /// <param name="nodeCount">The node count in the queue</param>
        public Queue(int nodeCount) {
            Init(nodeCount);
        }

        #region Enqueue method
        /// <summary>
        /// Method which attempts to add items to the queue.
        /// This method uses the CAS (CompareExchange) methods in a 
        /// loop to update the underlying data structure. 
        /// This queue uses an unbounded queue as its base data structure.
        /// Hence, there is no limit on the amount of items which can be 
        /// stored in the queue.
        /// Many threads can concurrently try to store items in this queue.
        /// </summary>
        /// <param name="data">The item to be stored in the queue</param>
        public void Enqueue(object data) {
            Node tail = null;
            Node next = null;
            // Create a new node to be enqueued.
            Node node = new Node(data);
            node.Data = data;
            while(true) {
                tail = _tail;
                next = tail.NextNode;
                
                // Re-reads _tail to confirm the snapshot is still current before acting on it.
                if(tail == _tail) {
                    if(next == null) {
                        // The tail is the last node.
                        // Try to link the created node after the tail node
                        if(Interlocked.CompareExchange(ref tail.NextNode, node, next) == next) {
                            break;
                        }
                    }
                    else {
                        // The tail node is lagging behind.
                        // Advance the tail node to the next node
                        Interlocked.CompareExchange(ref _tail, next, tail);
                    }
                }
            }
            // Failure here is harmless: another thread has already moved the tail forward.
            Interlocked.CompareExchange(ref _tail, node, tail);

            // The count changes after the link, so Count can briefly lag behind the contents.
            Interlocked.Increment(ref _count);
        }
        #endregion

        #region Dequeue method
        /// <summary>
        /// Method which attempts to remove items from the queue.
        /// This method uses the CAS (CompareExchange) methods in a 
        /// loop to update the underlying data structure. 
        /// This queue uses an unbounded queue as its base data structure.
        /// Hence, there is no limit on the amount of items which can be 
        /// stored in the queue.
        /// Many threads can concurrently try to remove items from this queue.
        /// </summary>
        /// <param name="empty">Set to true when the queue is empty</param>
        public object Dequeue(ref bool empty) {
            object retVal = null;
            Node head = null;
            Node tail = null;
            Node next = null;
            while(true) {
                head = _head;
                tail = _tail;
                next = head.NextNode;
                if(head == _head) {
                    // Head equal to tail with a non-null next means an enqueue linked a node but
                    // has not moved the tail yet; the tail is advanced before retrying.
                    if(head == tail) {
                        if(next == null) {
                            empty = true;
                            return null;
                        }
                        // Update the tail, is done so due to dsicrepancy
                        // between the head and tail.
                        Interlocked.CompareExchange(ref _tail, next, tail);
                    }
                    else {
                        // Data is read before the compare-and-swap, because after it succeeds
                        // another dequeuer may clear next.Data.
                        retVal = next.Data;
                        if(Interlocked.CompareExchange(ref _head, next, head) == head) {
                            break;
                        }
                    }
                }
            }

            // Decrement count
            Interlocked.Decrement(ref _count);
            // The old head is now unlinked and next becomes the new dummy, so only next is kept.
            head.Data = null;           // Remove item for garbage collection
            return retVal;
        }
        #endregion
        
        #region Clear method
        /// <summary>
        /// Method to clear all items from the queue
        /// </summary>
        public void Clear() {
            Init(0);
        }

        /// <summary>
        /// Method to clear all items from the queue
        /// </summary>
        /// <param name="nodeCount">The initial node count for the initialized queue</param>
        public void Clear(int nodeCount) {
            Init(nodeCount);
        }
        #endregion
        
        #region Count property
        /// <summary>
        /// Property which returns the count of items in the queue.
        /// This method would not always return the exact count of 
        /// the number of items in the queue. 
        /// Since all method are executing in an asynchronous (multi-threaded
        /// environment, it is possible that the return value is outdated by the
        /// time it is actually required
        /// </summary>
        public long Count {
            get {
                return _count;
            }
        }
        #endregion
        
        #region Private methods
        /// <summary>
        /// Method to initialize the queue
        /// </summary>
        /// <param name="nodeCount">The initial node count for the initialized queue</param>
        private void Init(int nodeCount) {
            // Swaps in a fresh dummy node without synchronization. It is not safe to call while
            // other threads are using the queue, and nodeCount is not used.
            _count = 0;
            _head = _tail = new Node();
        }
        #endregion        
    }
}
