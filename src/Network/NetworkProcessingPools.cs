namespace Welrano.Net.Network
{
    /// <summary>
    /// The thread pools that every channel of this process shares, one per I/O stage.
    /// </summary>
    public class NetworkProcessingPools
    {
        #region Public Members
        public static readonly ThreadPool DataReadThreadPool = new ThreadPool(32, 2);
        public static readonly ThreadPool DataWriteThreadPool = new ThreadPool(16, 1);
        public static readonly ThreadPool IOReadinessThreadPool = new ThreadPool(16, 1);
        public static readonly ThreadPool MessageProcessingThreadPool = new ThreadPool(32, 2);
        #endregion

        #region Public Methods
        /// <summary>
        /// Stops the pools' workers, so a process can exit while a readiness wait still blocks.
        /// </summary>
        public static void Close()
        {
            DataReadThreadPool.Close();
            DataWriteThreadPool.Close();
            IOReadinessThreadPool.Close();
            MessageProcessingThreadPool.Close();
        }
        #endregion
    }
}
