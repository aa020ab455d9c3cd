// Stand-in for the outside application library's background job (Rendario.Applications.Common):
// Run starts RunInternal on its own thread and returns; the job reports progress, honours a
// cancel request through Cancelled, keeps the exception it ended with and raises Finished.
using System;
using System.Threading;

namespace Rendario.Applications.Common
{
    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        public BackgroundProcessProgressChangedEventArgs(float progressPercentage)
        {
            this.ProgressPercentage = progressPercentage;
        }

        public float ProgressPercentage { get; private set; }
    }

    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
    }

    public abstract class BackgroundProcess
    {
        private readonly bool isBackground;
        private volatile bool cancelled;

        /// <summary>
        /// With isBackground set, the job's thread does not keep the program alive.
        /// </summary>
        protected BackgroundProcess(bool isBackground)
        {
            this.isBackground = isBackground;
        }

        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        public bool Cancelled
        {
            get { return this.cancelled; }
        }

        public Exception Exception { get; protected set; }

        public void Run()
        {
            Thread thread = new Thread(this.Execute) { IsBackground = this.isBackground, Name = this.GetType().Name };
            thread.Start();
        }

        public void Cancel()
        {
            this.cancelled = true;
        }

        protected abstract void RunInternal();

        protected void OnProgressChanged(float progressPercentage)
        {
            EventHandler<BackgroundProcessProgressChangedEventArgs> handler = this.ProgressChanged;
            if (handler != null)
            {
                handler(this, new BackgroundProcessProgressChangedEventArgs(progressPercentage));
            }
        }

        private void Execute()
        {
            try
            {
                this.RunInternal();
            }
            catch (Exception exception)
            {
                this.Exception = exception;
            }
            EventHandler<BackgroundProcessFinishedEventArgs> handler = this.Finished;
            if (handler != null)
            {
                handler(this, new BackgroundProcessFinishedEventArgs());
            }
        }
    }
}
