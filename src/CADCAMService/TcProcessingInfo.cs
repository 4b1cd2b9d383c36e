using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    /// <summary>
    /// Wraps necessary information about processings (e. g. TDF data generation).
    /// </summary>
    public class TcProcessingInfo: IDisposable
    {
        /// <summary>
        /// Gets the running task.
        /// </summary>
        /// <value>
        /// The running task.
        /// </value>
        public Task RunningTask { get; private set; }

        /// <summary>
        /// Gets the cancellation token source.
        /// </summary>
        /// <value>
        /// The cancellation token source.
        /// </value>
        public CancellationTokenSource CancellationTokenSource { get; private set; }

        /// <summary>
        /// Gets the order identifier.
        /// </summary>
        /// <value>
        /// The order identifier.
        /// </value>
        public Guid OrderId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcProcessingInfo" /> class.
        /// </summary>
        /// <param name="runningTask">The running task.</param>
        /// <param name="cancellationTokenSource">The cancellation token source.</param>
        /// <param name="orderId">The order identifier.</param>
        public TcProcessingInfo(Task runningTask, CancellationTokenSource cancellationTokenSource, Guid orderId)
        {
            // No argument is checked, so any of them may be null. Dispose handles a null token
            // source.
            this.RunningTask = runningTask;
            this.CancellationTokenSource = cancellationTokenSource;
            this.OrderId = orderId;
        }

        #region IDisposable implementation
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // This class owns the token source and disposes it here. The running task is not
            // disposed, so callers should cancel it or let it finish before this point.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // The token source is disposed only on the managed path. There is no finalizer, so an
            // instance that is never disposed leaves the source to the garbage collector.
            if (disposing && this.CancellationTokenSource != null)
            {
                this.CancellationTokenSource.Dispose();
            }
        }
        #endregion
    }
}
