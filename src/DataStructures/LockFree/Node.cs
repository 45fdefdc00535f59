namespace Welrano.Net.DataStructures.LockFree {
    /// <summary>
    /// The instance of this class acts as nodes of a lock free queue.
    /// </summary>
    public class Node {
        /// <summary>
        /// Fields are public so Queue can pass NextNode by ref to Interlocked.CompareExchange.
        /// </summary>
        public object Data;
        public Node NextNode;

        /// <summary>
        /// Constructor to create an instance of Node class
        /// </summary>
        public Node() {
            Init(null);
        }
        
        /// <summary>
        /// Overloaded constructor to create an instance of Node class
        /// </summary>
        /// <param name="data">Data which will be stored within this node</param>
        public Node(object data) {
            Init(data);
        }
        
        /// <summary>
        /// Method which initializes the class
        /// </summary>
        /// <param name="data">Data which will be stored within this node</param>
        private void Init(object data) {
            Data = data;
            NextNode = null;
        }
    }
}
