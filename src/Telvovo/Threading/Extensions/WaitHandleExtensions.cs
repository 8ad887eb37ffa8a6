/*
 * Returns true only when handle signals, even if cancellation is signalled too; false on
 * cancellation or timeout.
 */
using System.Threading;

namespace Telvovo.Threading.Extensions
{
    public static class WaitHandleExtensions
    {
        public static bool Wait(this WaitHandle handle, WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            return WaitHandle.WaitAny(new[] { handle, cancellationRequired }, msTimeout) == 0;
        }
    }
}
