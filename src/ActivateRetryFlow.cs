using System;
using System.Threading.Tasks;
using DalvaLin.Desktop.Core;
using DalvaLin.Desktop.Rpc;

namespace DalvaLin.Desktop
{
    /// <summary>
    /// Decision flow for the shell's "Activate" handler. It holds no state: all real work is passed
    /// in as delegates. The flow refreshes auth, re-checks the entitlement, and then either re-runs
    /// the startup sequence with a forced respawn or re-emits the license-required status.
    /// A throwing refresh is handled the same way as a failed one, so it never escapes the flow.
    /// </summary>
    internal static class ActivateRetryFlow
    {
        /// <summary>
        /// Checkout page offered with the license-required status.
        /// </summary>
        public const string SubscribeUrl = "https://billing.vendor.example/start-checkout";

        /// <summary>
        /// Runs whenever the shell's Activate handler fires.
        /// </summary>
        /// <param name="runAuthRefresh">Runs the auth refresh.</param>
        /// <param name="hasEntitlement">Re-checks the entitlement after the refresh.</param>
        /// <param name="emitStatus">Emits a setup status to the UI.</param>
        /// <param name="startupSequence">
        /// The background startup entry, called with forceRespawn = true when the refresh yields a
        /// valid entitlement.
        /// </param>
        public static async Task RunAsync(
            Func<Task<CliAuthResult>> runAuthRefresh,
            Func<Task<bool>> hasEntitlement,
            Action<SetupStatus> emitStatus,
            Func<bool, Task> startupSequence)
        {
            Logging.Log("activateAndRetry: running ssg auth refresh");

            // Assigned on every path: the awaited result on success, or a failed result built from
            // the exception.
            CliAuthResult refresh;
            try
            {
                refresh = await runAuthRefresh().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A throwing refresh is treated like a failed one.
                Logging.Log($"activateAndRetry: auth refresh threw: {ex}");
                // The synthesized result carries the exception message as Error, so the
                // license-required text below can show it.
                refresh = new CliAuthResult(false, null, ex.Message);
            }

            if (!refresh.Ok)
            {
                // Still log and fall through to the authoritative entitlement re-check below —
                // a failed refresh shouldn't short-circuit detection of an entitlement that another
                // path already fixed.
                Logging.Log("activateAndRetry: auth refresh failed: " + refresh.Error);
            }

            // Runs whatever the refresh outcome; this check alone decides between retrying startup
            // and license-required.
            bool entitled = await hasEntitlement().ConfigureAwait(false);
            if (entitled)
            {
                // Valid entitlement after the refresh — retry startup with a forced respawn.
                Logging.Log("activateAndRetry: valid entitlement after refresh — retrying startup with forceRespawn");
                // True forces a respawn, so startup reruns from scratch instead of reusing
                // whatever the earlier attempt left behind.
                await startupSequence(true).ConfigureAwait(false);
                // Return here so a successful retry never also emits license-required.
                return;
            }

            // Not entitled after the refresh — re-emit license-required, with the refresh error when there was one.
            Logging.Log("activateAndRetry: refresh did not produce a valid entitlement — re-emitting license-required");
            // The message gets the refresh error in parentheses only when the refresh failed; an
            // Ok refresh with no entitlement gets the bare text.
            emitStatus(new SetupStatus
            {
                Status = "error",
                Stage = "license-required",
                Message = refresh.Ok
                    ? "Subscription not detected yet — if you just subscribed, wait a moment and try Activate again."
                    : "Subscription not detected yet — if you just subscribed, wait a moment and try Activate again. (" + refresh.Error + ")",
                SubscribeUrl = SubscribeUrl
            });
        }
    }
}
