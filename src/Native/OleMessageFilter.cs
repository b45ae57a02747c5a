/*
 * Installs a COM message filter on the calling thread. Calls a server rejects with "retry later"
 * are retried every 200 ms until about 20 s have passed, and then cancelled. Every incoming call
 * is accepted. Register installs one filter per process and Revoke removes it.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// Implementirao IOleMessageFilter koji automatski retry-uje
    /// RPC_E_CALL_REJECTED umesto da javi gresku.
    /// </summary>
    public class OleMessageFilter : IOleMessageFilter
    {
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        /// <summary>
        /// Returning a value of 100 or more tells COM to wait that many milliseconds and then
        /// retry.
        /// </summary>
        private const int RetryDelayMs = 200;
        /// <summary>
        /// Compared with dwTickCount, which counts milliseconds since the call began.
        /// </summary>
        private const int MaxWaitMs = 20000;

        /// <summary>
        /// Tells COM to cancel the call, and the caller receives an error.
        /// </summary>
        private const int CancelCall = -1;

        // Singleton - registruje se jednom za ceo proces
        private static OleMessageFilter registered;

        /// <summary>
        /// Per-thread registration; the previous filter comes back in oldFilter and is discarded by
        /// both callers.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
        private static extern int CoRegisterMessageFilter(
            IOleMessageFilter newFilter,
            out IOleMessageFilter oldFilter);

        /// <summary>
        /// Only the first successful call registers, and the filter covers just the calling thread.
        /// An exception leaves registered null, so a later call tries again.
        /// </summary>
        public static void Register()
        {
            if (registered != null) return;
            try
            {
                OleMessageFilter filter = new OleMessageFilter();
                IOleMessageFilter old;
                CoRegisterMessageFilter(filter, out old);
                registered = filter;
            }
            catch
            {
                // Ne moze da se registruje - nije kriticno
            }
        }

        /// <summary>
        /// Passing null removes the thread's filter. registered is cleared even if that fails, so
        /// Register can install a filter again.
        /// </summary>
        public static void Revoke()
        {
            if (registered == null) return;
            try
            {
                IOleMessageFilter old;
                CoRegisterMessageFilter(null, out old);
            }
            catch { }
            registered = null;
        }

        // IOleMessageFilter implementacija
        int IOleMessageFilter.HandleInComingCall(
            int dwCallType, IntPtr hTaskCaller,
            int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Uvek prihvata poziv
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(
            IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // For example, a busy rejection at 5000 ms returns 200, while one at 20001 ms returns
            // -1 and the call is cancelled.
            if (dwRejectType == SERVERCALL_RETRYLATER)
            {
                // Prekoracen max timeout?
                if (dwTickCount > MaxWaitMs)
                    return CancelCall;

                // Retry posle kratke pauze
                return RetryDelayMs;
            }

            // Ostali tipovi odbijanja -> cancel
            return CancelCall;
        }

        int IOleMessageFilter.MessagePending(
            IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Reported whenever messages arrive while an outgoing call is waiting.
            return 2; // PENDINGMSG_WAITDEFPROCESS
        }
    }
}
