/*
 * Holds the client's configuration and the shared request core that the API methods go through.
 * The constructor fixes token, signing key, timeout, signature version, base URL and sandbox flag
 * once. RequestAsync then builds the /v2/ URL from normalized query values and adds Bearer,
 * idempotency and optional signature headers. It sends the request through Transport and turns the
 * JSON envelope into an ApiResult or a TalmeLiaException according to SoftMode. The static helpers
 * check arguments and map JSON objects into Transaction and Verification results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalmeLia.Sdk
{
    /// <summary>
    /// Client for the payment gateway API v2, Bearer token auth.
    /// Every operation is a <c>Task</c>.
    /// </summary>
    public partial class TalmeLiaClient
    {
        public const string ProductionBase = "https://ipg.talmelia.com";
        public const string SandboxBase = "https://sandbox.talmelia.com";
        public const string SdkVersion = "1.1.0";

        /// <summary>All webhook events.</summary>
        public static readonly IReadOnlyList<string> WebhookEvents = new List<string>
        {
            "payment.created", "payment.completed", "payment.failed", "payment.cancelled", "payment.reversed",
            "verification.completed", "verification.failed",
            "refund.created", "refund.completed",
            "settlement.created", "settlement.completed", "settlement.failed"
        }.AsReadOnly();

        private readonly HttpClient _http;
        private readonly string _token;
        private readonly string _secretKey;
        private readonly string _baseUrl;
        private readonly TimeSpan _timeout;
        /// <summary>
        /// Only 1 or 2, checked in the constructor; when a secret key is set it selects which
        /// signature headers RequestAsync adds.
        /// </summary>
        private readonly int _signatureVersion;

        /// <summary>
        /// Taken from options when set, otherwise inferred from the base URL host;
        /// CancelPaymentAsync uses it to choose its HTTP verb.
        /// </summary>
        public bool Sandbox { get; }

        public TalmeLiaClient(string token, TalmeLiaOptions options = null)
            : this(token, options, null) { }

        /// <summary>Inject a custom <see cref="HttpMessageHandler"/> (used by tests and custom transports).</summary>
        public TalmeLiaClient(string token, TalmeLiaOptions options, HttpMessageHandler handler)
        {
            options = options ?? new TalmeLiaOptions();
            // Token and secret key are trimmed; a missing secret key becomes empty, which turns
            // request signing off.
            _token = (token ?? string.Empty).Trim();
            _secretKey = (options.SecretKey ?? string.Empty).Trim();
            // Zero or negative timeouts fall back to 20 seconds, e.g. TimeoutSeconds 0 gives 20 s
            // and 45 gives 45 s.
            _timeout = TimeSpan.FromSeconds(options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 20);
            // An invalid version throws ArgumentException before the HttpClient is resolved.
            if (options.SignatureVersion != 1 && options.SignatureVersion != 2)
                throw new ArgumentException("SignatureVersion باید 1 یا 2 باشد.", nameof(options));
            _signatureVersion = options.SignatureVersion;

            _http = Transport.Resolve(handler);

            // A custom BaseUrl takes precedence over the Sandbox flag; trailing slashes are
            // trimmed so "/v2/" and "/health" can be appended directly.
            if (!string.IsNullOrEmpty(options.BaseUrl))
                _baseUrl = options.BaseUrl.TrimEnd('/');
            else
                _baseUrl = options.Sandbox == true ? SandboxBase : ProductionBase;

            // Without an explicit flag, Sandbox is true only when the base URL parses as absolute
            // and its host starts with "sandbox." in any case; an unparseable base gives false.
            if (options.Sandbox != null)
                Sandbox = options.Sandbox.Value;
            else
            {
                Uri u;
                Sandbox = Uri.TryCreate(_baseUrl, UriKind.Absolute, out u)
                    && u.Host.StartsWith("sandbox.", StringComparison.OrdinalIgnoreCase);
            }
        }

        // ---------------------------------------------------------------- core

        private sealed class ApiResult
        {
            public int Status { get; set; }
            public JsonElement Json { get; set; }

            /// <summary>
            /// Data always returns an object, an empty one when data is missing or not an object,
            /// so callers can read nested fields without null checks.
            /// </summary>
            public JsonElement Data
            {
                get { JsonElement d; return JsonUtil.TryProp(Json, "data", out d) && d.ValueKind == JsonValueKind.Object ? d : JsonUtil.EmptyObject; }
            }

            /// <summary>
            /// Success is true only when the body's success is JSON true; a missing field counts as
            /// false.
            /// </summary>
            public bool Success => JsonUtil.Bool(Json, "success") == true;

            public int? StatusCode => JsonUtil.Int(Json, "status_code");

            public string Message => JsonUtil.Str(Json, "message");

            /// <summary>true when the call succeeded and the JSON status_code is 200.</summary>
            public bool Ok200 => Success && StatusCode == 200;
        }

        /// <summary>
        /// No throws on any reply whose success is false; Yes also returns 2xx replies with success
        /// false; Any additionally returns certain non-2xx envelopes, as checked in RequestAsync.
        /// </summary>
        private enum SoftMode { No, Yes, Any }

        /// <summary>
        /// Task-based core request.
        /// </summary>
        private async Task<ApiResult> RequestAsync(
            string method,
            string endpoint,
            Dictionary<string, object> body,
            string idempotencyKey,
            Dictionary<string, object> query,
            SoftMode soft)
        {
            // Leading slashes are removed so ep joins cleanly after "/v2/"; this unprefixed ep is
            // also what v1 signing uses.
            string ep = endpoint.TrimStart('/');
            var qn = NormalizeQuery(query);
            // An empty query string means no '?' is appended to the URL.
            string qs = RequestSignature.PhpHttpBuildQuery(qn);

            string url = _baseUrl + "/v2/" + ep + (qs.Length > 0 ? "?" + qs : string.Empty);

            using (var request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
                Transport.AddStandardHeaders(request);

                // bodyJson stays empty for bodiless requests; both signature versions sign this
                // same string that is sent as content.
                string bodyJson = string.Empty;
                if (body != null)
                {
                    bodyJson = JsonUtil.Serialize(body);
                    request.Content = Transport.JsonContent(bodyJson);
                }

                if (!string.IsNullOrEmpty(idempotencyKey))
                    request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);

                // For v2, path and query come from the built request URI, in its escaped
                // on-the-wire form, split at the first '?'.
                if (!string.IsNullOrEmpty(_secretKey) && _signatureVersion == 2)
                {
                    string pathAndQuery = request.RequestUri.PathAndQuery;
                    int q = pathAndQuery.IndexOf('?');
                    string path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
                    string query2 = q < 0 ? string.Empty : pathAndQuery.Substring(q + 1);
                    foreach (var kv in RequestSignature.Headers(_secretKey, method, path, query2,
                             Encoding.UTF8.GetBytes(bodyJson), null, null))
                        request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                else if (!string.IsNullOrEmpty(_secretKey))
                {
                    // v1 signs the method, the unprefixed endpoint, the body JSON, the normalized
                    // query and the same timestamp sent in X-Timestamp; the nonce is generated
                    // separately and is not an input to SignRequestV1 here.
                    long now = RequestSignature.UnixNow();
                    string ts = now.ToString(CultureInfo.InvariantCulture);
                    request.Headers.TryAddWithoutValidation(
                        "X-Signature",
                        RequestSignature.SignRequestV1(_secretKey, method, ep, bodyJson, qn, ts));
                    request.Headers.TryAddWithoutValidation("X-Timestamp", ts);
                    request.Headers.TryAddWithoutValidation("X-Nonce", RequestSignature.GenerateNonce());
                }

                HttpResult res = await Transport.SendAsync(_http, request, _timeout).ConfigureAwait(false);

                // A body that is not a JSON object becomes the response's own error for statuses
                // of 400 and up, otherwise an invalid-response error with code -31 and the HTTP
                // status.
                if (!res.IsObject)
                {
                    if (res.Status >= 400)
                        throw res.ToError();
                    throw new TalmeLiaException("پاسخ نامعتبر از سرور درگاه دریافت شد.", -31, res.Status);
                }

                JsonElement j = res.Json;
                var api = new ApiResult { Status = res.Status, Json = j };

                if (res.Status >= 200 && res.Status < 300)
                {
                    // A 2xx envelope can still carry an error object.
                    JsonElement err;
                    // An error object throws under every SoftMode, even on a 2xx status.
                    if (JsonUtil.TryProp(j, "error", out err) && err.ValueKind == JsonValueKind.Object)
                        throw res.ToError();

                    // Only an explicit success false throws here, and only under SoftMode.No; a
                    // missing success field passes.
                    if (soft == SoftMode.No && JsonUtil.Bool(j, "success") == false)
                        throw res.ToError();

                    return api;
                }

                // Under Any, for example, a 422 body with success false, a status_code and a data
                // object is returned as an ApiResult, but the same body with an error key throws.
                if (soft == SoftMode.Any)
                {
                    bool? succ = JsonUtil.Bool(j, "success");
                    JsonElement e2;
                    if (succ == false && !JsonUtil.TryProp(j, "error", out e2)
                        && JsonUtil.TryProp(j, "status_code", out e2)
                        && JsonUtil.TryProp(j, "data", out JsonElement d2) && d2.ValueKind == JsonValueKind.Object)
                        return api;
                }

                throw res.ToError();
            }
        }

        /// <summary>
        /// Null values, and values that are blank after trimming, are dropped; bools become "1"/"0"
        /// and formattable values use the invariant culture, e.g. {page:1, active:true, status:" "}
        /// gives {page:"1", active:"1"}.
        /// </summary>
        private static Dictionary<string, object> NormalizeQuery(Dictionary<string, object> query)
        {
            var nq = new Dictionary<string, object>();
            if (query == null) return nq;
            foreach (var kv in query)
            {
                object v = kv.Value;
                if (v == null) continue;
                string s;
                if (v is bool) s = ((bool)v) ? "1" : "0";
                else if (v is IFormattable) s = ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
                else s = v.ToString();
                s = (s ?? string.Empty).Trim();
                if (s.Length != 0) nq[kv.Key] = s;
            }
            return nq;
        }

        /// <summary>
        /// Null, empty or whitespace values throw a validation error with the field name stored in
        /// Details["field"].
        /// </summary>
        private static void Require(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw TalmeLiaException.Validation("پارامتر «" + name + "» الزامی است.", name);
        }

        /// <summary>
        /// Accepts only plain ASCII digits after trimming; signs, spaces inside the value and
        /// decimal points fail the digit scan.
        /// </summary>
        private static long PositiveInt(string value, string name)
        {
            string v = (value ?? string.Empty).Trim();
            bool digits = v.Length > 0;
            foreach (char c in v)
            {
                if (c < '0' || c > '9')
                {
                    digits = false;
                    break;
                }
            }
            long n;
            // Values beyond long.MaxValue fail TryParse and throw, and the lower bound rejects
            // zero in any form, e.g. "000".
            if (!digits || !long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1)
                throw TalmeLiaException.Validation("پارامتر «" + name + "» باید عدد صحیح مثبت باشد.", name);
            return n;
        }

        /// <summary>
        /// Missing string fields stay null and Amount stays nullable; Raw keeps the whole object as
        /// a dictionary.
        /// </summary>
        private static Transaction ParseTransaction(JsonElement tx) => new Transaction
        {
            Authority = JsonUtil.Str(tx, "authority"),
            GatewayUrl = JsonUtil.Str(tx, "gateway_url"),
            ExpiresAt = JsonUtil.Str(tx, "expires_at"),
            RefId = JsonUtil.Str(tx, "ref_id"),
            Amount = JsonUtil.Long(tx, "amount"),
            Status = JsonUtil.Str(tx, "status"),
            CreatedAt = JsonUtil.Str(tx, "created_at"),
            UpdatedAt = JsonUtil.Str(tx, "updated_at"),
            Raw = JsonUtil.ToDict(tx)
        };

        /// <summary>
        /// Amount defaults to 0 when absent; Verified, StatusCode and Message are filled in by the
        /// calling methods.
        /// </summary>
        private static Verification ParseVerification(JsonElement v) => new Verification
        {
            RefId = JsonUtil.Str(v, "ref_id"),
            Authority = JsonUtil.Str(v, "authority"),
            Amount = JsonUtil.Long(v, "amount") ?? 0,
            VerifiedAt = JsonUtil.Str(v, "verified_at")
        };

        /// <summary>
        /// Null and empty strings are skipped, so the key is never sent blank.
        /// </summary>
        private static void AddIfPresent(Dictionary<string, object> body, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) body[key] = value;
        }

        private static string NewUuid() => Guid.NewGuid().ToString();
    }
}
