// Stand-in for the payment gateway's API v2 (and its payer page); not the service itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using TalmeLia.Sdk;

namespace TalmeLia.StandIn
{
    internal sealed class Payment
    {
        public long Id { get; set; }
        public string Authority { get; set; }
        public long Amount { get; set; }
        public string OrderId { get; set; }
        public string CallbackUrl { get; set; }
        public string Mobile { get; set; }
        public string Description { get; set; }
        public string GatewayUrl { get; set; }
        public string Status { get; set; } = "PENDING";
        public string RefId { get; set; }
        public string VerifiedAt { get; set; }
        public long Refunded { get; set; }
        public DateTime Created { get; set; }
        public string UpdatedAt { get; set; }

        public bool Paid => Status == "PAID" || Status == "VERIFIED";
    }

    internal sealed class Gateway
    {
        /// <summary>Numeric code of the flat signature error.</summary>
        private const int SignatureErrorCode = -61;

        private static readonly Dictionary<string, string> EventDescriptions = new Dictionary<string, string>
        {
            { "payment.created", "پرداخت ایجاد شد." },
            { "payment.completed", "پرداخت با موفقیت انجام شد." },
            { "payment.failed", "پرداخت ناموفق بود." },
            { "payment.cancelled", "پرداخت لغو شد." },
            { "payment.reversed", "پرداخت برگشت خورد." },
            { "verification.completed", "تأیید پرداخت انجام شد." },
            { "verification.failed", "تأیید پرداخت ناموفق بود." },
            { "refund.created", "درخواست بازپرداخت ثبت شد." },
            { "refund.completed", "بازپرداخت انجام شد." },
            { "settlement.created", "تسویه ایجاد شد." },
            { "settlement.completed", "تسویه انجام شد." },
            { "settlement.failed", "تسویه ناموفق بود." }
        };

        private readonly object _lock = new object();
        private readonly string _signatureKey;
        private readonly List<Payment> _payments = new List<Payment>();
        private readonly Dictionary<string, Payment> _paymentKeys = new Dictionary<string, Payment>();
        private readonly List<Dictionary<string, object>> _refunds = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _refundKeys = new Dictionary<string, Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _webhooks = new List<Dictionary<string, object>>();
        private long _nextWebhookId = 1;

        internal Gateway(string signatureKey)
        {
            _signatureKey = signatureKey ?? string.Empty;
        }

        /// <summary>A payment by authority or by its numeric id, for the installments plug-in.</summary>
        internal Payment Find(string authority, long? id)
        {
            lock (_lock)
                return _payments.FirstOrDefault(p => authority != null ? p.Authority == authority : p.Id == id);
        }

        internal void Map(WebApplication app)
        {
            app.Use(async (ctx, next) =>
            {
                if (!ctx.Request.Path.StartsWithSegments("/v2"))
                {
                    await next().ConfigureAwait(false);
                    return;
                }
                // Only the presence of a bearer token is checked, so any value passes, including
                // one that Connect never issued; the real gateway rejects a token it does not
                // know.
                if (StandIn.Bearer(ctx) == null)
                {
                    await Error(401, "UNAUTHORIZED", "توکن دسترسی ارسال نشده است.", "authentication").ExecuteAsync(ctx).ConfigureAwait(false);
                    return;
                }
                byte[] body = await StandIn.BodyBytes(ctx).ConfigureAwait(false);
                if (_signatureKey.Length > 0 && !SignatureValid(ctx, body))
                {
                    string version = ctx.Request.Headers["X-Signature-Version"].ToString();
                    await Results.Json(new Dictionary<string, object>
                    {
                        { "code", SignatureErrorCode },
                        { "message", "امضای درخواست معتبر نیست." },
                        { "status", 401 },
                        { "signature_version", version == "2" ? 2 : 1 },
                        { "min_signature_version", 1 }
                    }, statusCode: 401).ExecuteAsync(ctx).ConfigureAwait(false);
                    return;
                }
                await next().ConfigureAwait(false);
            });

            app.MapGet("/health", () => Results.Json(new { status = "ok", timestamp = StandIn.Now(), version = "2" }));

            app.MapPost("/v2/payments", (Delegate)CreatePayment);
            app.MapGet("/v2/payments/{authority}", (string authority) => WithPayment(authority, p =>
                p.Paid ? Envelope(new { transaction = Tx(p) }) : Envelope(new { transaction = Tx(p) }, 200, StatusCodeOf(p), false, NotYet(p))));
            app.MapMethods("/v2/payments/{authority}/cancel", new[] { "POST", "PUT" }, (string authority) => WithPayment(authority, p =>
            {
                if (p.Status != "PENDING")
                    return Error(409, "PAYMENT_NOT_PENDING", "فقط پرداخت در انتظار قابل لغو است.", "conflict");
                p.Status = "CANCELLED";
                p.UpdatedAt = StandIn.Now();
                return Envelope(new { transaction = Tx(p) });
            }));
            // The payer page is a single POST here. A pending payment becomes PAID at once and the
            // payer is sent back with Status=OK, so no card details are asked for and no payment
            // can fail on this page, unlike the real payer page.
            app.MapPost("/startpay/{authority}", (string authority) => WithPayment(authority, p =>
            {
                if (p.Status != "PENDING")
                    return Error(409, "PAYMENT_NOT_PENDING", "این پرداخت قابل پرداخت نیست.", "conflict");
                p.Status = "PAID";
                p.UpdatedAt = StandIn.Now();
                string sep = p.CallbackUrl.Contains('?') ? "&" : "?";
                return Results.Redirect(p.CallbackUrl + sep + "Authority=" + Uri.EscapeDataString(p.Authority) + "&Status=OK");
            }));

            app.MapPost("/v2/verifications", (Delegate)(async (HttpContext ctx) =>
            {
                JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
                long? amount = StandIn.Long(b, "amount");
                return WithPayment(StandIn.Str(b, "authority") ?? string.Empty, p =>
                {
                    if (!p.Paid)
                        return Error(422, "PAYMENT_NOT_PAID", "این پرداخت انجام نشده است.", "verification");
                    if (amount != p.Amount)
                        return Error(422, "AMOUNT_MISMATCH", "مبلغ با مبلغ پرداخت یکسان نیست.", "verification");
                    Verify(p);
                    return Envelope(new { verification = Verification(p) });
                });
            }));
            app.MapGet("/v2/verifications/{authority}", (string authority) => WithPayment(authority, p =>
                p.Status == "VERIFIED" ? Envelope(new { verification = Verification(p) })
                    : Envelope(new { verification = Verification(p) }, 200, StatusCodeOf(p), false, NotYet(p))));
            app.MapPost("/v2/verifications/{authority}/retry", (string authority) => WithPayment(authority, p =>
            {
                if (!p.Paid)
                    return Envelope(new { }, 422, StatusCodeOf(p), false, NotYet(p));
                Verify(p);
                return Envelope(new { verification = Verification(p) });
            }));

            app.MapGet("/v2/transactions", (HttpContext ctx) => ListTransactions(ctx.Request.Query));
            app.MapGet("/v2/transactions/{authority}", (string authority) => WithPayment(authority, p => Envelope(new { transaction = Tx(p) })));

            app.MapGet("/v2/reports/daily", (HttpContext ctx) => Report(ctx.Request.Query["date"].ToString(), "yyyy-MM-dd", "date"));
            app.MapGet("/v2/reports/monthly", (HttpContext ctx) => Report(ctx.Request.Query["month"].ToString(), "yyyy-MM", "month"));

            app.MapPost("/v2/webhooks/subscribe", (Delegate)Subscribe);
            app.MapPost("/v2/webhooks/unsubscribe", (Delegate)(async (HttpContext ctx) =>
            {
                long? id = StandIn.Long(await StandIn.Json(ctx).ConfigureAwait(false), "webhook_id");
                lock (_lock)
                {
                    if (_webhooks.RemoveAll(w => (long)w["id"] == id) == 0)
                        return Error(404, "WEBHOOK_NOT_FOUND", "وب‌هوک یافت نشد.", "not_found");
                }
                return Envelope(new { webhook_id = id }, message: "وب‌هوک حذف شد.");
            }));
            app.MapGet("/v2/webhooks/events", () => Envelope(new
            {
                events = EventDescriptions,
                webhook_requirements = new Dictionary<string, object>
                {
                    { "method", "POST" },
                    { "content_type", "application/json" },
                    { "headers", new[] { "X-Webhook-Id", "X-Webhook-Timestamp", "X-Webhook-Signature", "X-Webhook-Event" } },
                    { "signature", "HMAC-SHA256(secret, v2|timestamp|event_id|data)" },
                    { "success_status", "2xx" }
                }
            }));

            app.MapPost("/v2/refunds", (Delegate)CreateRefund);
            app.MapPost("/v2/refunds/{id}/process", (long id) =>
            {
                lock (_lock)
                {
                    Dictionary<string, object> r = _refunds.FirstOrDefault(x => (long)x["id"] == id);
                    if (r == null)
                        return Error(404, "REFUND_NOT_FOUND", "بازپرداخت یافت نشد.", "not_found");
                    r["status"] = "COMPLETED";
                    r["updated_at"] = StandIn.Now();
                    return Envelope(r, message: "بازپرداخت انجام شد.");
                }
            });
        }

        // ------------------------------------------------------------ answers

        private static IResult Envelope(object data, int http = 200, int statusCode = 200, bool success = true, string message = "عملیات با موفقیت انجام شد.")
            => Results.Json(new Dictionary<string, object>
            {
                { "success", success },
                { "status_code", statusCode },
                { "message", message },
                { "data", data },
                { "meta", new { request_id = Guid.NewGuid().ToString() } }
            }, statusCode: http);

        private static IResult Error(int http, string code, string message, string type, string field = null)
            => Results.Json(new Dictionary<string, object>
            {
                { "success", false },
                { "status_code", http },
                { "message", message },
                { "error", new { code, message, type, details = field == null ? new Dictionary<string, object>() : new Dictionary<string, object> { { "field", field } } } },
                { "meta", new { request_id = Guid.NewGuid().ToString() } }
            }, statusCode: http);

        private static IResult Invalid(string field, string message) => Error(400, "VALIDATION_ERROR", message, "validation", field);

        /// <summary>The gateway's own status_code for a payment that is not (yet) in the asked state.</summary>
        private static int StatusCodeOf(Payment p)
        {
            switch (p.Status)
            {
                case "PENDING": return 101;
                case "CANCELLED": return 102;
                case "PAID": return 103;
                default: return 200;
            }
        }

        private static string NotYet(Payment p) => "پرداخت در وضعیت " + p.Status + " است.";

        private IResult WithPayment(string authority, Func<Payment, IResult> action)
        {
            lock (_lock)
            {
                Payment p = _payments.FirstOrDefault(x => x.Authority == authority);
                return p == null ? Error(404, "PAYMENT_NOT_FOUND", "پرداختی با این authority یافت نشد.", "not_found") : action(p);
            }
        }

        private static Dictionary<string, object> Tx(Payment p) => new Dictionary<string, object>
        {
            { "id", p.Id },
            { "authority", p.Authority },
            { "amount", p.Amount },
            { "order_id", p.OrderId },
            { "callback_url", p.CallbackUrl },
            { "mobile", p.Mobile },
            { "description", p.Description },
            { "gateway_url", p.GatewayUrl },
            { "status", p.Status },
            { "ref_id", p.RefId },
            { "created_at", StandIn.Iso(p.Created) },
            { "updated_at", p.UpdatedAt }
        };

        private static Dictionary<string, object> Verification(Payment p) => new Dictionary<string, object>
        {
            { "authority", p.Authority },
            { "amount", p.Amount },
            { "status", p.Status },
            { "ref_id", p.RefId },
            { "verified_at", p.VerifiedAt }
        };

        /// <summary>Marks a paid payment verified; verifying again keeps the first ref_id and time.</summary>
        private static void Verify(Payment p)
        {
            if (p.Status == "VERIFIED") return;
            p.Status = "VERIFIED";
            p.RefId = RandomNumberGenerator.GetInt32(100000000, int.MaxValue).ToString(CultureInfo.InvariantCulture);
            p.VerifiedAt = StandIn.Now();
            p.UpdatedAt = p.VerifiedAt;
        }

        // ------------------------------------------------------------ handlers

        private async Task<IResult> CreatePayment(HttpContext ctx)
        {
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            long amount = StandIn.Long(b, "amount") ?? 0;
            if (amount <= 0) return Invalid("amount", "مبلغ باید بزرگ‌تر از صفر باشد.");
            if (string.IsNullOrEmpty(StandIn.Str(b, "order_id"))) return Invalid("order_id", "پارامتر «order_id» الزامی است.");
            if (string.IsNullOrEmpty(StandIn.Str(b, "callback_url"))) return Invalid("callback_url", "پارامتر «callback_url» الزامی است.");
            string key = ctx.Request.Headers["Idempotency-Key"].ToString();
            lock (_lock)
            {
                if (key.Length > 0 && _paymentKeys.TryGetValue(key, out Payment seen))
                    return Envelope(new { transaction = Tx(seen) });
                string authority = "A" + StandIn.RandomHex(16).ToUpperInvariant();
                var p = new Payment
                {
                    Id = _payments.Count + 1,
                    Authority = authority,
                    Amount = amount,
                    OrderId = StandIn.Str(b, "order_id"),
                    CallbackUrl = StandIn.Str(b, "callback_url"),
                    Mobile = StandIn.Str(b, "mobile"),
                    Description = StandIn.Str(b, "description"),
                    GatewayUrl = StandIn.BaseUrl(ctx) + "/startpay/" + authority,
                    Created = DateTime.UtcNow,
                    UpdatedAt = StandIn.Now()
                };
                _payments.Add(p);
                if (key.Length > 0) _paymentKeys[key] = p;
                return Envelope(new { transaction = Tx(p) }, 201);
            }
        }

        private IResult ListTransactions(IQueryCollection q)
        {
            if (!TryDate(q["from_date"].ToString(), "yyyy-MM-dd", out DateTime from)) return Invalid("from_date", "تاریخ «from_date» باید به شکل YYYY-MM-DD باشد.");
            if (!TryDate(q["to_date"].ToString(), "yyyy-MM-dd", out DateTime to)) return Invalid("to_date", "تاریخ «to_date» باید به شکل YYYY-MM-DD باشد.");
            int page = int.TryParse(q["page"].ToString(), out int pg) && pg > 0 ? pg : 1;
            int perPage = int.TryParse(q["per_page"].ToString(), out int pp) && pp > 0 ? Math.Min(pp, 100) : 10;
            string status = q["status"].ToString();
            lock (_lock)
            {
                List<Payment> found = _payments.Where(p => p.Created.Date >= from && p.Created.Date <= to
                    && (status.Length == 0 || string.Equals(p.Status, status, StringComparison.OrdinalIgnoreCase))).ToList();
                return Envelope(new
                {
                    transactions = found.Skip((page - 1) * perPage).Take(perPage).Select(Tx).ToList(),
                    pagination = new { current_page = page, per_page = perPage, total = found.Count, last_page = Math.Max(1, (found.Count + perPage - 1) / perPage) }
                });
            }
        }

        private IResult Report(string value, string format, string field)
        {
            if (!TryDate(value, format, out DateTime start))
                return Invalid(field, "پارامتر «" + field + "» باید به شکل " + format.ToUpperInvariant() + " باشد.");
            DateTime end = format.Length == 7 ? start.AddMonths(1) : start.AddDays(1);
            lock (_lock)
            {
                List<Payment> all = _payments.Where(p => p.Created >= start && p.Created < end).ToList();
                List<Payment> paid = all.Where(p => p.Paid).ToList();
                return Envelope(new Dictionary<string, object>
                {
                    { field, value },
                    { "total_count", all.Count },
                    { "total_amount", all.Sum(p => p.Amount) },
                    { "paid_count", paid.Count },
                    { "paid_amount", paid.Sum(p => p.Amount) }
                });
            }
        }

        private static bool TryDate(string value, string format, out DateTime date)
            => DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);

        private async Task<IResult> Subscribe(HttpContext ctx)
        {
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            string url = StandIn.Str(b, "url");
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || (u.Scheme != "http" && u.Scheme != "https"))
                return Invalid("url", "آدرس وب‌هوک معتبر نیست.");
            var events = new List<string>();
            if (b.TryGetProperty("events", out JsonElement ev) && ev.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in ev.EnumerateArray())
                    events.Add(e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText());
            if (events.Count == 0 || events.Any(e => !EventDescriptions.ContainsKey(e)))
                return Invalid("events", "فهرست رویدادها خالی است یا رویداد ناشناخته دارد.");
            lock (_lock)
            {
                Dictionary<string, object> w = _webhooks.FirstOrDefault(x => (string)x["url"] == url);
                bool created = w == null;
                if (created)
                {
                    w = new Dictionary<string, object> { { "id", _nextWebhookId++ }, { "url", url }, { "created_at", StandIn.Now() }, { "is_active", true } };
                    _webhooks.Add(w);
                }
                w["events"] = events.Distinct().ToList();
                w["secret"] = StandIn.Str(b, "secret") ?? (created ? StandIn.RandomHex(32) : w["secret"]);
                w["description"] = StandIn.Str(b, "description");
                return Envelope(new { webhook = w }, created ? 201 : 200, created ? 201 : 200);
            }
        }

        private async Task<IResult> CreateRefund(HttpContext ctx)
        {
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            string reason = StandIn.Str(b, "reason");
            if (string.IsNullOrEmpty(reason)) return Invalid("reason", "پارامتر «reason» الزامی است.");
            string key = ctx.Request.Headers["Idempotency-Key"].ToString();
            long? asked = StandIn.Long(b, "amount");
            lock (_lock)
            {
                if (key.Length > 0 && _refundKeys.TryGetValue(key, out Dictionary<string, object> seen))
                    return Envelope(new { refund = seen });
            }
            return WithPayment(StandIn.Str(b, "authority") ?? string.Empty, p =>
            {
                if (p.Status != "VERIFIED")
                    return Error(422, "PAYMENT_NOT_VERIFIED", "فقط پرداخت تأییدشده قابل بازپرداخت است.", "refund");
                long left = p.Amount - p.Refunded;
                long amount = asked ?? left;
                if (amount <= 0 || amount > left)
                    return Error(422, "REFUND_AMOUNT_INVALID", "مبلغ بازپرداخت باید مثبت و حداکثر برابر مبلغ باقی‌مانده باشد.", "refund", "amount");
                p.Refunded += amount;
                var r = new Dictionary<string, object>
                {
                    { "id", (long)_refunds.Count + 1 },
                    { "authority", p.Authority },
                    { "amount", amount },
                    { "reason", reason },
                    { "description", StandIn.Str(b, "description") },
                    { "status", "PENDING" },
                    { "created_at", StandIn.Now() }
                };
                _refunds.Add(r);
                if (key.Length > 0) _refundKeys[key] = r;
                return Envelope(new { refund = r }, 201);
            });
        }

        // ------------------------------------------------------------ signing

        /// <summary>
        /// Checks the request's signature with the SDK's reference implementation, over the exact
        /// method, path, query and body bytes that arrived.
        /// </summary>
        private bool SignatureValid(HttpContext ctx, byte[] body)
        {
            string sig = ctx.Request.Headers["X-Signature"].ToString();
            string ts = ctx.Request.Headers["X-Timestamp"].ToString();
            string nonce = ctx.Request.Headers["X-Nonce"].ToString();
            bool v2 = ctx.Request.Headers["X-Signature-Version"].ToString() == "2";
            if (sig.Length == 0 || ts.Length == 0 || (v2 && nonce.Length == 0)) return false;
            string target = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            string expected = v2
                ? RequestSignature.Sign(_signatureKey, ctx.Request.Method, path, q < 0 ? string.Empty : target.Substring(q + 1), ts, nonce, body)
                : RequestSignature.SignRequestV1(_signatureKey, ctx.Request.Method, path, Encoding.UTF8.GetString(body),
                    ctx.Request.Query.ToDictionary(kv => kv.Key, kv => (object)kv.Value.ToString()), ts);
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig.Trim().ToLowerInvariant()));
        }
    }
}
