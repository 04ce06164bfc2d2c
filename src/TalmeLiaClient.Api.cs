/*
 * Implements the public gateway operations on top of the shared RequestAsync core. Each method
 * checks its arguments, builds a body or query dictionary, sends it under /v2/ and maps the
 * envelope's data object into SDK result types. The SoftMode chosen per call decides whether a 2xx
 * reply with success false, or a non-2xx envelope, comes back as a result or is raised as
 * TalmeLiaException. Payment and refund creation attach an Idempotency-Key, and verification uses
 * a key derived from the authority. VerifyForOrderAsync wraps VerifyAsync with authority checks,
 * and among the methods that send requests only HealthAsync bypasses the core and calls Transport
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalmeLia.Sdk
{
    public partial class TalmeLiaClient
    {
        // ------------------------------------------------------------ payments

        /// <summary>POST /v2/payments. Optional request signing is handled in the core.</summary>
        public async Task<Transaction> CreatePaymentAsync(PaymentParams p)
        {
            // A null params object or a zero or negative amount is rejected before any request;
            // amount, order_id and callback_url are the only required fields.
            if (p == null || p.Amount <= 0)
                throw new TalmeLiaException("پارامتر «amount» الزامی است.", ErrorKind.InvalidInput);
            if (string.IsNullOrEmpty(p.OrderId))
                throw new TalmeLiaException("پارامتر «order_id» الزامی است.", ErrorKind.InvalidInput);
            if (string.IsNullOrEmpty(p.CallbackUrl))
                throw new TalmeLiaException("پارامتر «callback_url» الزامی است.", ErrorKind.InvalidInput);

            // Required fields go in first; the optional strings below are added only when
            // non-empty, so empty values never appear as keys in the body.
            var body = new Dictionary<string, object>
            {
                { "amount", p.Amount },
                { "order_id", p.OrderId },
                { "callback_url", p.CallbackUrl }
            };

            AddIfPresent(body, "mobile", p.Mobile);
            AddIfPresent(body, "description", p.Description);
            AddIfPresent(body, "card_number", p.CardNumber);
            AddIfPresent(body, "affiliate_code", p.AffiliateCode);
            AddIfPresent(body, "action", p.Action);
            AddIfPresent(body, "client_ip", p.ClientIp);
            // direct_verify is sent only when true; false is expressed by leaving the key out.
            if (p.DirectVerify)
                body["direct_verify"] = true;

            // A caller-supplied key lets a retried create reuse the same Idempotency-Key; without
            // one a fresh GUID is made per call, so two separate calls never share a key.
            string key = string.IsNullOrEmpty(p.IdempotencyKey) ? NewUuid() : p.IdempotencyKey;
            // SoftMode.No makes any reply with success false throw, so reaching the next line
            // means the gateway accepted the payment.
            ApiResult r = await RequestAsync("POST", "payments", body, key, null, SoftMode.No).ConfigureAwait(false);
            JsonElement tx = JsonUtil.Nested(r.Data, "transaction");
            return ParseTransaction(tx);
        }

        /// <summary>Payment redirect URL for the configured base.</summary>
        public string PaymentUrl(string authority) => _baseUrl + "/startpay/" + Uri.EscapeDataString(authority);

        public async Task<Transaction> GetPaymentAsync(string authority)
        {
            Require(authority, "authority");
            // SoftMode.Yes returns a 2xx reply even when success is false, so the caller can read
            // the payment state; non-2xx replies still throw.
            ApiResult r = await RequestAsync("GET", "payments/" + Uri.EscapeDataString(authority), null, null, null, SoftMode.Yes).ConfigureAwait(false);
            Transaction tx = ParseTransaction(JsonUtil.Nested(r.Data, "transaction"));
            // Completed follows the envelope rather than the HTTP code: it is true only when
            // success is true and the body's status_code is 200.
            tx.Completed = r.Ok200;
            tx.StatusCode = r.StatusCode;
            tx.Message = r.Message;
            return tx;
        }

        /// <summary>
        /// Cancel a PENDING payment. PUT on sandbox, POST on production.
        /// </summary>
        public async Task<CancelResult> CancelPaymentAsync(string authority, bool force = false)
        {
            Require(authority, "authority");
            // The verb depends on Sandbox, which the constructor takes from options or infers from
            // the base URL host.
            string method = Sandbox ? "PUT" : "POST";
            // Without force the request has no body at all; with force the body is {"force":
            // true}.
            Dictionary<string, object> body = force ? new Dictionary<string, object> { { "force", true } } : null;
            ApiResult r = await RequestAsync(method, "payments/" + Uri.EscapeDataString(authority) + "/cancel", body, null, null, SoftMode.No).ConfigureAwait(false);
            // Falls back to the caller's authority when the reply carries none; Cancelled is
            // always true because SoftMode.No has already thrown on any unsuccessful reply.
            string returnedAuthority = JsonUtil.Str(JsonUtil.Nested(r.Data, "transaction"), "authority");
            return new CancelResult
            {
                Authority = string.IsNullOrEmpty(returnedAuthority) ? authority : returnedAuthority,
                Cancelled = true,
                Raw = r.Json
            };
        }

        public async Task<Verification> VerifyAsync(string authority, long amount)
        {
            Require(authority, "authority");
            var body = new Dictionary<string, object>
            {
                { "authority", authority },
                { "amount", amount }
            };

            // The idempotency key is derived from the authority, so repeated verify calls for one
            // payment share it, e.g. authority A1 gives "verify-A1".
            ApiResult r = await RequestAsync("POST", "verifications", body, "verify-" + authority, null, SoftMode.No).ConfigureAwait(false);

            JsonElement v = JsonUtil.Nested(r.Data, "verification");
            // A missing amount yields null, which also counts as a mismatch below.
            double? returned = JsonUtil.Num(v, "amount");
            // The gateway's amount must equal the requested one; for example, requested 50000 and
            // returned 49000 throws AMOUNT_MISMATCH with expected 50000 and received 49000.
            if (returned != amount)
            {
                var err = TalmeLiaException.Sdk("AMOUNT_MISMATCH",
                    "مبلغ تأییدشده با مبلغ سفارش یکسان نیست؛ سفارش را تحویل ندهید.", r.Status);
                err.StatusCode = r.StatusCode;
                err.Details["expected"] = amount;
                JsonElement rv;
                // received holds the returned JSON value converted to an object, or null when the
                // field is absent.
                err.Details["received"] = JsonUtil.TryProp(v, "amount", out rv) ? JsonUtil.ToObject(rv) : null;
                err.Body = r.Json;
                throw err;
            }

            Verification ver = ParseVerification(v);
            // Verified is set without a further check because every failure path above has already
            // thrown.
            ver.Verified = true;
            ver.StatusCode = r.StatusCode;
            ver.Message = r.Message;
            return ver;
        }

        public async Task<Verification> VerifyAsync(string authority, string amount)
        {
            // Null becomes empty and fails the parse; surrounding spaces are trimmed and the
            // invariant integer parse rejects separators and decimals, so " 50000 " verifies 50000
            // while "50,000" or "50000.0" throw.
            string trimmed = (amount ?? string.Empty).Trim();
            long n;
            if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                throw TalmeLiaException.Validation("پارامتر «amount» باید عدد صحیح (ریال) باشد.", "amount");
            return await VerifyAsync(authority, n).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the callback authority against the stored one,
        /// then delegates to <see cref="VerifyAsync(string, long)"/>.
        /// </summary>
        public async Task<Verification> VerifyForOrderAsync(string storedAuthority, string callbackAuthority, long storedAmount)
        {
            Require(storedAuthority, "storedAuthority");
            // Only the callback value is trimmed; the stored authority is compared exactly as
            // given.
            string cb = (callbackAuthority ?? string.Empty).Trim();
            // An empty callback authority fails outright; otherwise the values are compared with
            // WebhookSignature.ConstantTimeEquals.
            if (cb.Length == 0 || !WebhookSignature.ConstantTimeEquals(cb, storedAuthority))
            {
                var err = TalmeLiaException.Sdk("AUTHORITY_MISMATCH",
                    "authority بازگشتی با authority سفارش ذخیره‌شده یکسان نیست.", 0);
                err.Details["expected"] = storedAuthority;
                err.Details["received"] = cb;
                throw err;
            }

            // Verification always uses the stored authority and amount, never the callback values.
            Verification v = await VerifyAsync(storedAuthority, storedAmount).ConfigureAwait(false);
            // A second, ordinal check confirms the gateway verified the same authority; a reply
            // without an authority also fails here.
            if (!string.Equals(v.Authority, storedAuthority, StringComparison.Ordinal))
            {
                var err = TalmeLiaException.Sdk("AUTHORITY_MISMATCH",
                    "authority پاسخ تأیید با authority سفارش یکسان نیست.", 0);
                err.Details["expected"] = storedAuthority;
                err.Details["received"] = v.Authority;
                throw err;
            }

            return v;
        }

        public async Task<Verification> GetVerificationAsync(string authority)
        {
            Require(authority, "authority");
            // As in GetPaymentAsync, SoftMode.Yes returns a 2xx reply with success false, and
            // Verified is true only when success is true and status_code is 200.
            ApiResult r = await RequestAsync("GET", "verifications/" + Uri.EscapeDataString(authority), null, null, null, SoftMode.Yes).ConfigureAwait(false);
            Verification v = ParseVerification(JsonUtil.Nested(r.Data, "verification"));
            v.Verified = r.Ok200;
            v.StatusCode = r.StatusCode;
            v.Message = r.Message;
            return v;
        }

        public async Task<Verification> RetryVerificationAsync(string authority)
        {
            Require(authority, "authority");
            // SoftMode.Any also returns non-2xx envelopes that have success false, no error key, a
            // status_code and a data object, so a failed retry can be inspected instead of thrown.
            ApiResult r = await RequestAsync("POST", "verifications/" + Uri.EscapeDataString(authority) + "/retry", null, null, null, SoftMode.Any).ConfigureAwait(false);
            JsonElement v;
            // When the reply has no verification object, an empty object is parsed instead, giving
            // null strings and an Amount of 0.
            Verification ver = ParseVerification(JsonUtil.TryProp(r.Data, "verification", out v) && v.ValueKind == JsonValueKind.Object
                ? v
                : JsonUtil.EmptyObject);
            ver.Verified = r.Ok200;
            ver.StatusCode = r.StatusCode;
            ver.Message = r.Message;
            return ver;
        }

        // --------------------------------------------------------- transactions

        public async Task<TransactionList> ListTransactionsAsync(ListTransactionsParams p)
        {
            // A null params object is reported as a missing from_date, the first required field.
            if (p == null)
                throw TalmeLiaException.Validation("پارامتر «from_date» الزامی است.", "from_date");
            Require(p.FromDate, "from_date");
            Require(p.ToDate, "to_date");

            // page defaults to 1 and per_page to 10; RequestAsync turns these values into
            // invariant strings.
            var q = new Dictionary<string, object>
            {
                { "from_date", p.FromDate },
                { "to_date", p.ToDate },
                { "page", p.Page ?? 1 },
                { "per_page", p.PerPage ?? 10 }
            };
            // The status filter is sent only when non-empty.
            if (!string.IsNullOrEmpty(p.Status))
                q["status"] = p.Status;

            ApiResult r = await RequestAsync("GET", "transactions", null, null, q, SoftMode.No).ConfigureAwait(false);
            JsonElement data = r.Data;

            var list = new TransactionList();
            JsonElement txs;
            // Only array entries that are JSON objects are kept, each as a dictionary; other
            // elements are skipped silently.
            if (JsonUtil.TryProp(data, "transactions", out txs) && txs.ValueKind == JsonValueKind.Array)
                foreach (JsonElement t in txs.EnumerateArray())
                    if (t.ValueKind == JsonValueKind.Object)
                        list.Transactions.Add(JsonUtil.ToDict(t));

            JsonElement pg;
            // Pagination is set only when the reply has a pagination object, and any numeric field
            // missing inside it becomes 0; otherwise it stays as TransactionList created it.
            if (JsonUtil.TryProp(data, "pagination", out pg) && pg.ValueKind == JsonValueKind.Object)
            {
                list.Pagination = new Pagination
                {
                    CurrentPage = JsonUtil.Int(pg, "current_page") ?? 0,
                    PerPage = JsonUtil.Int(pg, "per_page") ?? 0,
                    Total = JsonUtil.Int(pg, "total") ?? 0,
                    LastPage = JsonUtil.Int(pg, "last_page") ?? 0
                };
            }

            return list;
        }

        public async Task<Dictionary<string, object>> GetTransactionAsync(string authority)
        {
            Require(authority, "authority");
            // Unlike GetPaymentAsync this uses SoftMode.No, so any unsuccessful reply throws; the
            // transaction object comes back as a plain dictionary.
            ApiResult r = await RequestAsync("GET", "transactions/" + Uri.EscapeDataString(authority), null, null, null, SoftMode.No).ConfigureAwait(false);
            return JsonUtil.ToDict(JsonUtil.Nested(r.Data, "transaction"));
        }

        // -------------------------------------------------------------- reports

        public async Task<Dictionary<string, object>> DailyReportAsync(string date)
        {
            // The date string is only checked for being non-blank; its format is left to the
            // gateway, and the whole data object is returned as a dictionary.
            Require(date, "date");
            var q = new Dictionary<string, object> { { "date", date } };
            ApiResult r = await RequestAsync("GET", "reports/daily", null, null, q, SoftMode.No).ConfigureAwait(false);
            return JsonUtil.ToDict(r.Data);
        }

        public async Task<Dictionary<string, object>> MonthlyReportAsync(string month)
        {
            // Like DailyReportAsync, month is only checked for being non-blank.
            Require(month, "month");
            var q = new Dictionary<string, object> { { "month", month } };
            ApiResult r = await RequestAsync("GET", "reports/monthly", null, null, q, SoftMode.No).ConfigureAwait(false);
            return JsonUtil.ToDict(r.Data);
        }

        // --------------------------------------------------------------- health

        public async Task<HealthStatus> HealthAsync()
        {
            // The health endpoint sits at the base URL root, outside /v2/, and this method adds no
            // Authorization header.
            using (var request = new HttpRequestMessage(HttpMethod.Get,
                _baseUrl + "/health"))
            {
                Transport.AddStandardHeaders(request);
                HttpResult r = await Transport.SendAsync(_http, request, _timeout).ConfigureAwait(false);
                // A 503 with a JSON object body still yields a HealthStatus with Ok false; Ok
                // needs both HTTP 200 and status "ok", so a 200 with status "degraded" is also not
                // Ok. Any other status or a non-object body throws.
                if ((r.Status == 200 || r.Status == 503) && r.IsObject)
                {
                    string status = JsonUtil.Str(r.Json, "status");
                    return new HealthStatus
                    {
                        Ok = r.Status == 200 && status == "ok",
                        Status = status,
                        Timestamp = JsonUtil.Str(r.Json, "timestamp"),
                        Version = JsonUtil.Str(r.Json, "version"),
                        HttpStatus = r.Status
                    };
                }

                throw r.ToError();
            }
        }

        // ------------------------------------------------------------- webhooks

        public async Task<WebhookSubscription> SubscribeWebhookAsync(SubscribeWebhookParams p)
        {
            // A null params object is reported as a missing url.
            if (p == null)
                throw TalmeLiaException.Validation("پارامتر «url» الزامی است.", "url");
            Require(p.Url, "url");
            // events must contain at least one entry; the values are not checked against
            // WebhookEvents.
            if (p.Events == null || p.Events.Count == 0)
                throw TalmeLiaException.Validation("پارامتر «events» باید فهرستی ناخالی باشد.", "events");

            // Events is copied into a new list, so the request body does not hold the caller's
            // list.
            var body = new Dictionary<string, object>
            {
                { "url", p.Url },
                { "events", new List<string>(p.Events) }
            };
            // secret and description are sent only when non-empty.
            AddIfPresent(body, "secret", p.Secret);
            AddIfPresent(body, "description", p.Description);

            ApiResult r = await RequestAsync("POST", "webhooks/subscribe", body, null, null, SoftMode.No).ConfigureAwait(false);
            JsonElement w = JsonUtil.Nested(r.Data, "webhook");
            // Created is true only for HTTP 201; any other 2xx status leaves it false.
            var sub = new WebhookSubscription
            {
                Id = JsonUtil.Str(w, "id"),
                Url = JsonUtil.Str(w, "url"),
                Secret = JsonUtil.Str(w, "secret"),
                IsActive = JsonUtil.Bool(w, "is_active"),
                CreatedAt = JsonUtil.Str(w, "created_at"),
                Created = r.Status == 201,
                Raw = JsonUtil.ToDict(w)
            };
            JsonElement evs;
            // Each event element is converted with StrOf, whatever its JSON kind.
            if (JsonUtil.TryProp(w, "events", out evs) && evs.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in evs.EnumerateArray())
                    sub.Events.Add(JsonUtil.StrOf(e));
            return sub;
        }

        public async Task<UnsubscribeResult> UnsubscribeWebhookAsync(long webhookId)
        {
            // The long is formatted with the invariant culture and passed through the same
            // PositiveInt check as the string overload, so -5 becomes "-5" and fails the digit
            // test, and 0 fails the lower bound.
            return await UnsubscribeCoreAsync(PositiveInt(webhookId.ToString(CultureInfo.InvariantCulture), "webhook_id")).ConfigureAwait(false);
        }

        // string overload: same bounds semantics as the numeric overload.
        public async Task<UnsubscribeResult> UnsubscribeWebhookAsync(string webhookId)
        {
            // PositiveInt accepts only ASCII digits after trimming, e.g. " 42 " gives 42 while
            // "+42", "4.2" or "0" throw.
            return await UnsubscribeCoreAsync(PositiveInt(webhookId, "webhook_id")).ConfigureAwait(false);
        }

        private async Task<UnsubscribeResult> UnsubscribeCoreAsync(long id)
        {
            // The id is sent as a JSON number; Removed is always true because SoftMode.No has
            // already thrown on any unsuccessful reply.
            var body = new Dictionary<string, object> { { "webhook_id", id } };
            ApiResult r = await RequestAsync("POST", "webhooks/unsubscribe", body, null, null, SoftMode.No).ConfigureAwait(false);
            return new UnsubscribeResult
            {
                WebhookId = id,
                Removed = true,
                Message = r.Message
            };
        }

        public async Task<WebhookEventsResult> WebhookEventsAsync()
        {
            ApiResult r = await RequestAsync("GET", "webhooks/events", null, null, null, SoftMode.No).ConfigureAwait(false);
            JsonElement d = r.Data;
            var result = new WebhookEventsResult();
            JsonElement events;
            // The events object is kept both as a dictionary and as its list of key names, in the
            // order the reply lists them.
            if (JsonUtil.TryProp(d, "events", out events) && events.ValueKind == JsonValueKind.Object)
            {
                result.Events = JsonUtil.ToDict(events);
                foreach (JsonProperty kv in events.EnumerateObject())
                    result.Names.Add(kv.Name);
            }
            JsonElement wr;
            // webhook_requirements is copied only when it is a JSON object.
            if (JsonUtil.TryProp(d, "webhook_requirements", out wr) && wr.ValueKind == JsonValueKind.Object)
                result.WebhookRequirements = JsonUtil.ToDict(wr);
            return result;
        }

        // --------------------------------------------------------------- refund

        public async Task<Dictionary<string, object>> RefundAsync(RefundParams p)
        {
            // authority and reason are required; amount and description are optional.
            if (p == null || string.IsNullOrEmpty(p.Authority))
                throw new TalmeLiaException("پارامتر «authority» الزامی است.", ErrorKind.InvalidInput);
            if (string.IsNullOrEmpty(p.Reason))
                throw new TalmeLiaException("پارامتر «reason» الزامی است.", ErrorKind.InvalidInput);

            var body = new Dictionary<string, object>
            {
                { "authority", p.Authority },
                { "reason", p.Reason }
            };
            // amount is sent only when it has a value, so a null Amount leaves the key out.
            if (p.Amount != null) body["amount"] = p.Amount.Value;
            AddIfPresent(body, "description", p.Description);

            // Same idempotency rule as CreatePaymentAsync: the caller's key, or a new GUID per
            // call.
            string key = string.IsNullOrEmpty(p.IdempotencyKey) ? NewUuid() : p.IdempotencyKey;
            ApiResult r = await RequestAsync("POST", "refunds", body, key, null, SoftMode.No).ConfigureAwait(false);
            return JsonUtil.ToDict(JsonUtil.Nested(r.Data, "refund"));
        }

        public async Task<Dictionary<string, object>> ProcessRefundAsync(long refundId)
        {
            // The same invariant formatting and PositiveInt bounds as the webhook unsubscribe
            // overloads apply here.
            return await ProcessRefundCoreAsync(PositiveInt(refundId.ToString(CultureInfo.InvariantCulture), "refund_id")).ConfigureAwait(false);
        }

        // string overload: same bounds semantics as the numeric overload.
        public async Task<Dictionary<string, object>> ProcessRefundAsync(string refundId)
        {
            return await ProcessRefundCoreAsync(PositiveInt(refundId, "refund_id")).ConfigureAwait(false);
        }

        private async Task<Dictionary<string, object>> ProcessRefundCoreAsync(long id)
        {
            // SoftMode.Yes returns a 2xx reply with success false instead of throwing; non-2xx
            // replies still throw.
            ApiResult r = await RequestAsync("POST", "refunds/" + id.ToString(CultureInfo.InvariantCulture) + "/process", null, null, null, SoftMode.Yes).ConfigureAwait(false);
            var data = JsonUtil.ToDict(r.Data);
            // Three keys are added on top of the reply data and overwrite any keys with the same
            // names: processed from the success flag, pending when the HTTP status is 202, and the
            // envelope message.
            data["processed"] = r.Success;
            data["pending"] = r.Status == 202;
            data["message"] = r.Message;
            return data;
        }
    }
}
