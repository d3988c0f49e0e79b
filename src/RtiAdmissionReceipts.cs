/*
 * Holds trigger requests that wait for the host to admit them, keyed by trigger id with a
 * 30-second expiry, and runs each request's action only once admission is decided. Track registers
 * a request, Commit runs its callback at once or queues it on the request, and Resolve records the
 * host's verdict and fires the queued callback. Expiry and Clear mark requests rejected and drop
 * their callbacks. One lock guards the table and the requests' admission fields, and callbacks run
 * outside it.
 */
using System;
using System.Collections.Generic;

namespace RepoTwitchIntegration
{
    internal static class RtiAdmissionReceipts
    {
        private sealed class Receipt
        {
            internal DateTime Expires;
            internal TriggerRequest Request;
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Ordinal keys, so trigger ids that differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, Receipt> Pending = new Dictionary<string, Receipt>(StringComparer.Ordinal);

        internal static bool Track(TriggerRequest request)
        {
            lock (Sync)
            {
                // A request that is already tracked is not re-added, so its expiry is not
                // extended.
                if (request.AwaitingHostAdmission) return true;
                var expired = new List<string>();
                foreach (var pair in Pending) if (pair.Value.Expires <= DateTime.UtcNow) expired.Add(pair.Key);
                // Expired receipts become rejected (-1) and lose any queued callback, so a later
                // Commit or Resolve will not run it.
                foreach (var id in expired) { Pending[id].Request.HostAdmissionOutcome = -1; Pending[id].Request.AdmissionCallback = null; Pending.Remove(id); }
                // Checked after the purge: with 1024 live entries the request is refused and stays
                // untracked.
                if (Pending.Count >= 1024) return false;
                request.AwaitingHostAdmission = true;
                Pending[request.TriggerId] = new Receipt { Request = request, Expires = DateTime.UtcNow.AddSeconds(30) };
                return true;
            }
        }

        internal static void Commit(TriggerRequest request, Action callback)
        {
            bool execute;
            lock (Sync)
            {
                // An untracked request runs at once. A tracked one runs only with outcome 1,
                // queues its callback on outcome 0, and drops it on any other outcome.
                execute = !request.AwaitingHostAdmission || request.HostAdmissionOutcome == 1;
                if (!execute && request.HostAdmissionOutcome == 0) request.AdmissionCallback += callback;
            }
            if (execute) callback();
        }

        internal static bool HasPending(string kindPrefix, string viewer = null)
        {
            lock (Sync)
            {
                foreach (var receipt in Pending.Values)
                    if (receipt.Expires > DateTime.UtcNow && receipt.Request.TriggerKind.StartsWith(kindPrefix, StringComparison.OrdinalIgnoreCase) &&
                        (viewer == null || string.Equals(viewer, receipt.Request.User, StringComparison.OrdinalIgnoreCase))) return true;
                return false;
            }
        }

        internal static void Resolve(string id, bool accepted)
        {
            Action callback = null;
            lock (Sync)
            {
                // Unknown or already resolved ids are ignored, so a second Resolve for the same id
                // does nothing.
                if (!Pending.TryGetValue(id, out Receipt receipt) || receipt == null) return;
                Pending.Remove(id);
                receipt.Request.HostAdmissionOutcome = accepted ? 1 : -1;
                if (accepted) callback = receipt.Request.AdmissionCallback;
                receipt.Request.AdmissionCallback = null;
            }
            // Invoked after the lock is released, so other threads are not held while the callback
            // runs.
            callback?.Invoke();
        }

        internal static void Clear()
        {
            lock (Sync)
            {
                foreach (var receipt in Pending.Values) { receipt.Request.HostAdmissionOutcome = -1; receipt.Request.AdmissionCallback = null; }
                Pending.Clear();
            }
        }
    }
}
