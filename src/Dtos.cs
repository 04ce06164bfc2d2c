/*
 * Plain data holders for the SDK. Parameter classes carry a caller's input for payments, refunds,
 * transaction listing and webhook subscription, and result classes hold response fields as typed
 * properties. Timestamps stay as strings with no parsing here. Several results also keep an
 * untyped Raw copy as a Dictionary or a JsonElement beside the typed fields. Collection properties
 * on list and webhook results start as empty instances, so reading them before any assignment
 * gives an empty collection rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalmeLia.Sdk
{
    // ---------------- Request params ----------------

    /// <summary>Parameters for creating a payment request.</summary>
    public class PaymentParams
    {
        /// <summary>
        /// Whole-number amount; unlike RefundParams.Amount it is not nullable, so an unset value
        /// reads as zero.
        /// </summary>
        public long Amount { get; set; }
        public string OrderId { get; set; }
        public string CallbackUrl { get; set; }
        public string Mobile { get; set; }
        public string Description { get; set; }
        public string CardNumber { get; set; }
        public string AffiliateCode { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Plain bool, so an unset flag reads as false.
        /// </summary>
        public bool DirectVerify { get; set; }
        public string ClientIp { get; set; }
        public string IdempotencyKey { get; set; }
    }

    public class RefundParams
    {
        public string Authority { get; set; }
        /// <summary>
        /// Nullable so that leaving the amount unset stays distinguishable from an explicit zero.
        /// </summary>
        public long? Amount { get; set; }
        public string Reason { get; set; }
        public string Description { get; set; }
        public string IdempotencyKey { get; set; }
    }

    public class ListTransactionsParams
    {
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        /// <summary>
        /// Both paging values are nullable, so null marks a value the caller did not supply.
        /// </summary>
        public int? Page { get; set; }
        public int? PerPage { get; set; }
        public string Status { get; set; }
    }

    public class SubscribeWebhookParams
    {
        public string Url { get; set; }
        public IList<string> Events { get; set; }
        public string Secret { get; set; }
        public string Description { get; set; }
    }

    // ---------------- Result DTOs ----------------

    public class Transaction
    {
        public string Authority { get; set; }
        public string GatewayUrl { get; set; }
        public string ExpiresAt { get; set; }
        public string RefId { get; set; }
        /// <summary>
        /// Nullable here, whereas Verification.Amount is a plain long that reads zero when not
        /// assigned.
        /// </summary>
        public long? Amount { get; set; }
        public string Status { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public bool Completed { get; set; }
        public int? StatusCode { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> Raw { get; set; }
    }

    public class Verification
    {
        public string RefId { get; set; }
        public string Authority { get; set; }
        public long Amount { get; set; }
        public string VerifiedAt { get; set; }
        public bool Verified { get; set; }
        public int? StatusCode { get; set; }
        public string Message { get; set; }
    }

    public class CancelResult
    {
        public string Authority { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// A JsonElement that is never assigned has ValueKind Undefined, so check ValueKind before
        /// reading it.
        /// </summary>
        public JsonElement Raw { get; set; }
    }

    public class Pagination
    {
        public int CurrentPage { get; set; }
        public int PerPage { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// All four paging values read zero when not assigned.
        /// </summary>
        public int LastPage { get; set; }
    }

    public class TransactionList
    {
        /// <summary>
        /// Initialized to an empty list and a zeroed Pagination, so a result with no rows still has
        /// both members.
        /// </summary>
        public List<Dictionary<string, object>> Transactions { get; set; } = new List<Dictionary<string, object>>();
        public Pagination Pagination { get; set; } = new Pagination();
    }

    public class HealthStatus
    {
        public bool Ok { get; set; }
        public string Status { get; set; }
        public string Timestamp { get; set; }
        public string Version { get; set; }
        public int HttpStatus { get; set; }
    }

    // ---------------- Webhook results ----------------

    public class WebhookSubscription
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public List<string> Events { get; set; } = new List<string>();
        public string Secret { get; set; }
        /// <summary>
        /// Nullable so an absent active flag stays distinct from false.
        /// </summary>
        public bool? IsActive { get; set; }
        public string CreatedAt { get; set; }
        public bool Created { get; set; }
        public Dictionary<string, object> Raw { get; set; }
    }

    public class UnsubscribeResult
    {
        public long WebhookId { get; set; }
        public bool Removed { get; set; }
        public string Message { get; set; }
    }

    public class WebhookEventsResult
    {
        public Dictionary<string, object> Events { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Names, Events and WebhookRequirements each start empty, so none is null before
        /// assignment.
        /// </summary>
        public List<string> Names { get; set; } = new List<string>();
        public Dictionary<string, object> WebhookRequirements { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Normalized webhook event. <see cref="Raw"/> keeps the verbatim JSON.
    /// </summary>
    public class WebhookEvent
    {
        public string Event { get; set; }
        public string Timestamp { get; set; }
        public long? TerminalId { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, while Raw, being a JsonElement, has ValueKind Undefined
        /// until assigned.
        /// </summary>
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        public JsonElement Raw { get; set; }
    }
}
