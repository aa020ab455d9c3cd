/*
 * Checks that SimpleLock's Lock and Unlock return true only when they change the state, with
 * Locked following each change.
 */
using Rendario.Applications.Perseus.Views.Utilities;
using Xunit;

namespace Rendario.Applications.Perseus.Views.Tests.Utilities
{
    public class SimpleLockTests
    {
        [Fact]
        public void LockAndUnlockReportWhetherTheStateChanged()
        {
            var simpleLock = new SimpleLock();

            Assert.True(simpleLock.Lock());
            Assert.True(simpleLock.Locked);
            // The lock does not nest: after a refused second Lock, one Unlock is enough to leave
            // Locked false.
            Assert.False(simpleLock.Lock());
            Assert.True(simpleLock.Unlock());
            Assert.False(simpleLock.Locked);
            Assert.False(simpleLock.Unlock());
        }
    }
}
