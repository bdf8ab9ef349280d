/*
 * Plain data shapes that the JSON answers of the PayOS admin endpoints are read into: key and
 * webhook status with its stale orders, the webhook confirmation result, a single message, and
 * reconcile counts. They hold values only and have no behaviour.
 */
using System;

namespace JaldaTec.Market
{
    /// <summary>JSON answer of <c>/api/payos/status</c>.</summary>
    public sealed class PayOsStatus
    {
        public bool ClientIdSet { get; set; }
        public string? ClientIdFrom { get; set; }
        public bool ApiKeySet { get; set; }
        public string? ApiKeyFrom { get; set; }
        public bool ChecksumKeySet { get; set; }
        public string? CheckSumKeyFrom { get; set; }
        public string? KeyCheck { get; set; }
        public string? WebhookUrl { get; set; }
        public bool WebhookEverCalled { get; set; }
        public string? WebhookLastSeen { get; set; }
        public int StaleOrderCount { get; set; }
        /// <summary>
        /// Starts as an empty array, so a loop over it needs no null check when the answer leaves
        /// it out. StaleOrderCount is a separate number and is not taken from this array's length.
        /// </summary>
        public StaleOrder[] StaleOrders { get; set; } = Array.Empty<StaleOrder>();
    }

    /// <summary>An order still waiting for its payment.</summary>
    public sealed class StaleOrder
    {
        public long OrderCode { get; set; }
        public long Amount { get; set; }
        public string? Status { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>JSON answer of <c>/api/payos/confirm-webhook</c>.</summary>
    public sealed class WebhookResult
    {
        public bool Ok { get; set; }
        public string? Url { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>JSON answer carrying one message, e.g. <c>/api/payos/config</c>.</summary>
    public sealed class AdminMessage
    {
        public string? Message { get; set; }
    }

    /// <summary>JSON answer of <c>/api/payos/reconcile</c>.</summary>
    public sealed class ReconcileResult
    {
        /// <summary>
        /// Nothing here ties the three counts together, so RecoveredCount and Failed need not add
        /// up to CheckedCount.
        /// </summary>
        public string? Message { get; set; }
        public int CheckedCount { get; set; }
        public int RecoveredCount { get; set; }
        public int Failed { get; set; }
    }
}
