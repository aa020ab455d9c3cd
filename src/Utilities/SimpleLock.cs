/*
 * Holds a try-once flag guarded by a private monitor. Lock and Unlock never wait; each flips the
 * flag and reports whether it changed.
 */
namespace Rendario.Applications.Perseus.Views.Utilities
{
    public class SimpleLock {
        private readonly object exclusiveAccess = new object();
        private bool locked;

        public bool Locked {
            get {
                lock (this.exclusiveAccess) {
                    return locked;
                }
            }
        }

        /// <summary>
        /// Returns true only for the caller that moves the flag from false to true. Every other
        /// caller gets false at once.
        /// </summary>
        public bool Lock() {
            lock (this.exclusiveAccess) {
                if (locked) {
                    return false;
                }
                this.locked = true;
                return true;
            }
        }

        public bool Unlock() {
            lock (this.exclusiveAccess) {
                if (!locked) {
                    return false;
                }
                this.locked = false;
                return true;
            }
        }
    }
}
