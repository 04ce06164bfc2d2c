/*
 * Wraps an HTTP API that lists the open installments for a mobile number and attaches a payment to
 * one installment. Both public operations check their input locally first: the mobile number is
 * normalized, ids must be positive integers, and exactly one of authority or transaction id must
 * be given. They then go through the shared SendAsync, which adds the bearer token, sends the
 * request with the configured timeout, and turns bad statuses, non-object bodies and an explicit
 * success=false into exceptions. Token, base URL, timeout and HttpClient are fixed by the
 * constructor and shared by every call.
 */
namespace TalmeLia.Sdk
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;

    /// <summary>کلاینت افزونه اقساط تجمیعی.</summary>
    public class InstallmentsClient
    {
        public const string DefaultBaseUrl = "https://api-v2.payment-gateway.example/api/v1/plugin/installments";
        private readonly HttpClient _http;
        private readonly string _token;
        private readonly string _baseUrl;
        private readonly TimeSpan _timeout;

        public InstallmentsClient(string token, InstallmentsOptions options = null)
            : this(token, options, null)
        {
        }

        /// <summary>
        /// Null options fall back to a default InstallmentsOptions. A null token becomes empty, so
        /// the Authorization header then carries "Bearer " with nothing after it.
        /// </summary>
        public InstallmentsClient(string token, InstallmentsOptions options, HttpMessageHandler handler)
        {
            options = options ?? new InstallmentsOptions();
            _token = (token ?? string.Empty).Trim();
            _baseUrl = (string.IsNullOrEmpty(options.BaseUrl) ? DefaultBaseUrl : options.BaseUrl).TrimEnd('/');
            // A zero or negative TimeoutSeconds means a 20 second timeout.
            _timeout = TimeSpan.FromSeconds(options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 20);
            _http = Transport.Resolve(handler);
        }

        /// <summary>
        /// Maps Extended Arabic-Indic and Arabic-Indic digits to ASCII and drops whitespace,
        /// hyphens, parentheses and dots. It then rewrites a country-code prefix to a leading 0.
        /// Null input becomes empty and so fails validation.
        /// </summary>
        public static string NormalizeMobile(string mobile)
        {
            var sb = new StringBuilder();
            foreach (var c in mobile ?? string.Empty)
            {
                if (c >= '\u06F0' && c <= '\u06F9')
                {
                    sb.Append((char)('0' + (c - '\u06F0')));
                }
                else if (c >= '\u0660' && c <= '\u0669')
                {
                    sb.Append((char)('0' + (c - '\u0660')));
                }
                else if (!char.IsWhiteSpace(c) && c != '-' && c != '(' && c != ')' && c != '.')
                {
                    sb.Append(c);
                }
            }
            var s = sb.ToString();
            // Example: "+98 912-345-6789" is filtered to "+989123456789" and becomes
            // "09123456789".
            if (s.StartsWith("+98", StringComparison.Ordinal))
            {
                s = "0" + s.Substring(3);
            }
            else if (s.StartsWith("0098", StringComparison.Ordinal))
            {
                s = "0" + s.Substring(4);
            }
            else if (s.Length == 12 && s.StartsWith("98", StringComparison.Ordinal) && AllDigits(s))
            {
                s = "0" + s.Substring(2);
            }
            else if (s.Length == 10 && s[0] == '9' && AllDigits(s))
            {
                s = "0" + s;
            }
            // Letters and other characters that the filter kept end up here and cause a validation
            // exception.
            if (s.Length != 11 || !s.StartsWith("09", StringComparison.Ordinal) || !AllDigits(s))
            {
                throw TalmeLiaException.Validation("شمارهٔ موبایل باید به شکل 09xxxxxxxxx باشد.", "mobile");
            }
            return s;
        }

        public async Task<List<Installment>> GetOpenInstallmentsAsync(string mobile)
        {
            var normalized = NormalizeMobile(mobile);
            var json = await SendAsync(
                HttpMethod.Get,
                "/open?mobile=" + Uri.EscapeDataString(normalized),
                null).ConfigureAwait(false);
            var result = new List<Installment>();
            JsonElement data;
            // If "data" is missing or is not an array, the result is an empty list rather than an
            // error. Array elements that are not objects are skipped.
            if (JsonUtil.TryProp(json, "data", out data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in data.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // The id is read from installmentId, then from id, and is 0 when neither is
                    // present. Raw keeps every property so that fields not mapped here stay
                    // available.
                    result.Add(new Installment
                    {
                        InstallmentId = JsonUtil.Long(el, "installmentId") ?? JsonUtil.Long(el, "id") ?? 0,
                        PlanNumber = JsonUtil.Str(el, "planNumber"),
                        Sequence = JsonUtil.Int(el, "sequence") ?? 0,
                        DueDate = JsonUtil.Str(el, "dueDate"),
                        Amount = JsonUtil.Str(el, "amount"),
                        PaidAmount = JsonUtil.Str(el, "paidAmount"),
                        PenaltyAmount = JsonUtil.Str(el, "penaltyAmount"),
                        Status = JsonUtil.Str(el, "status"),
                        PayableAmount = JsonUtil.Str(el, "payableAmount"),
                        PenaltyOutstanding = JsonUtil.Str(el, "penaltyOutstanding"),
                        CollectPenalty = JsonUtil.Bool(el, "collectPenalty") ?? false,
                        Raw = JsonUtil.ToDict(el),
                    });
                }
            }
            return result;
        }

        public Task<AttachResult> AttachInstallmentAsync(
            long installmentId, string authority = null, long? transactionId = null)
        {
            // A null or zero transaction id is passed on as null, meaning absent, so the call is
            // valid with an authority alone. A negative installmentId becomes "-5" and is rejected
            // by PositiveInt.
            return AttachCoreAsync(
                installmentId.ToString(CultureInfo.InvariantCulture),
                authority,
                transactionId.HasValue && transactionId.Value != 0
                    ? transactionId.Value.ToString(CultureInfo.InvariantCulture) : null);
        }

        public Task<AttachResult> AttachInstallmentAsync(
            string installmentId, string authority = null, string transactionId = null)
        {
            return AttachCoreAsync(installmentId, authority, transactionId);
        }

        private async Task<AttachResult> AttachCoreAsync(string installmentId, string authority, string transactionId)
        {
            // The id is validated before anything else, so invalid input never reaches the
            // network.
            var id = PositiveInt(installmentId, "installmentId");
            var hasAuthority = !string.IsNullOrEmpty(authority);
            var hasTxn = !string.IsNullOrWhiteSpace(transactionId);
            // Throws when both values are given or neither is. Authority counts as present if it
            // is non-empty, even if it is only spaces. A transactionId made only of whitespace
            // counts as absent.
            if (hasAuthority == hasTxn)
            {
                throw TalmeLiaException.Validation(
                    "دقیقاً یکی از transactionId یا authority باید ارسال شود.", "authority|transactionId");
            }
            var body = new Dictionary<string, object>();
            if (hasAuthority)
            {
                body["authority"] = authority;
            }
            else
            {
                // The transaction id is sent as a JSON number, not as the caller's string.
                body["transactionId"] = PositiveInt(transactionId, "transactionId");
            }
            var json = await SendAsync(
                HttpMethod.Post, "/" + id.ToString(CultureInfo.InvariantCulture) + "/attach", body).ConfigureAwait(false);
            JsonElement data;
            // When "data" is not an object, EmptyObject is used so that lookups fail quietly.
            // InstallmentId then falls back to the requested id.
            var inst = JsonUtil.TryProp(json, "data", out data) && data.ValueKind == JsonValueKind.Object
                ? data : JsonUtil.EmptyObject;
            return new AttachResult
            {
                InstallmentId = JsonUtil.Long(inst, "id") ?? JsonUtil.Long(inst, "installmentId") ?? id,
                Status = JsonUtil.Str(inst, "status"),
                Attached = true,
                Installment = JsonUtil.ToDict(inst),
                Raw = json,
            };
        }

        /// <summary>
        /// Builds one request with the bearer token and standard headers, and sends a JSON body
        /// only when one is given. The response is accepted only if it passes the status, shape and
        /// success checks, in that order.
        /// </summary>
        private async Task<JsonElement> SendAsync(HttpMethod method, string path, Dictionary<string, object> body)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + path))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
                Transport.AddStandardHeaders(request);
                if (body != null)
                {
                    request.Content = Transport.JsonContent(JsonUtil.Serialize(body));
                }
                var r = await Transport.SendAsync(_http, request, _timeout).ConfigureAwait(false);
                // 403 is checked before the general status-range check so that its error carries
                // the FEATURE_DISABLED code.
                if (r.Status == 403)
                {
                    var err = r.ToError();
                    err.SetCode("FEATURE_DISABLED");
                    throw err;
                }
                if (r.Status < 200 || r.Status >= 300)
                {
                    throw r.ToError();
                }
                if (!r.IsObject)
                {
                    throw new TalmeLiaException("پاسخ نامعتبر از سرور دریافت شد.", -31, r.Status, null, false);
                }
                // A missing "success" property counts as success; only an explicit false throws.
                var success = JsonUtil.Bool(r.Json, "success");
                if (success.HasValue && success.Value == false)
                {
                    throw r.ToError();
                }
                return r.Json;
            }
        }

        /// <summary>
        /// Returns false for empty input, so callers treat "" as invalid. Only ASCII 0-9 passes,
        /// unlike char.IsDigit.
        /// </summary>
        private static bool AllDigits(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            foreach (var c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Trims the value, then requires ASCII digits only, which rejects signs and decimals. A
        /// value too large for long fails TryParse, and zero fails the n &lt; 1 check; both throw a
        /// validation exception naming the parameter. For example, "  42 " gives 42.
        /// </summary>
        private static long PositiveInt(string value, string name)
        {
            var s = (value ?? string.Empty).Trim();
            long n;
            if (!AllDigits(s) || !long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1)
            {
                throw TalmeLiaException.Validation("پارامتر «" + name + "» باید عدد صحیح مثبت باشد.", name);
            }
            return n;
        }
    }
}
