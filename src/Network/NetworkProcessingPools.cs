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
    }
}
