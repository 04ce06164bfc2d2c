/*
 * Turns an HTTP error response into a TalmeLiaException. FromJson handles the body and the
 * Retry-After header. For a JSON object, Build tries a fixed sequence of body shapes and returns
 * from the first that matches, so one body never mixes fields from two shapes. JsonUtil supplies
 * tolerant readers that return null, or an empty result, when a property is missing or has the
 * wrong JSON kind, so the shape checks need no exception handling for absent fields.
 * ParseRetryAfter turns the header into a whole count of seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TalmeLia.Sdk
{
    internal static class ErrorFactory
    {
        /// <summary>
        /// Separator used to join the items of a legacy message array into one message string.
        /// </summary>
        private const string Comma = "، ";

        /// <summary>
        /// A body that is not a JSON object gets a generic message built from the HTTP status. This
        /// includes the Undefined element that ParseOrUndefined returns for blank or malformed
        /// text. The Retry-After value is parsed in both cases.
        /// </summary>
        internal static TalmeLiaException FromJson(int httpStatus, JsonElement json, string retryAfterHeader)
        {
            TalmeLiaException err;
            if (json.ValueKind != JsonValueKind.Object)
            {
                err = new TalmeLiaException(
                    "پاسخ خطای HTTP " + httpStatus.ToString(CultureInfo.InvariantCulture) + " از سرور دریافت شد.",
                    httpStatus, httpStatus, null, false);
            }
            else
            {
                err = Build(httpStatus, json);
            }
            err.RetryAfter = ParseRetryAfter(retryAfterHeader);
            // Body is assigned only when some JSON was actually parsed.
            if (json.ValueKind != JsonValueKind.Undefined) err.Body = json;
            return err;
        }

        private static TalmeLiaException Build(int httpStatus, JsonElement json)
        {
            string requestId = null;
            JsonElement meta;
            // The request id is read once here but attached only in the envelope and unknown-shape
            // branches below.
            if (JsonUtil.TryProp(json, "meta", out meta)) requestId = OrNull(JsonUtil.Str(meta, "request_id"));
            // Top-level status_code; Int yields null when it is missing, not numeric, or outside
            // int range.
            int? topStatus = JsonUtil.Int(json, "status_code");

            // 1) Envelope: {"error": {"code","message","type","details"}, "meta":{"request_id"}}
            JsonElement error;
            // Must be tested before the OAuth branch, because both read the "error" key: an object
            // there means the envelope, a string means OAuth.
            if (JsonUtil.TryProp(json, "error", out error) && error.ValueKind == JsonValueKind.Object)
            {
                var e = new TalmeLiaException(
                    First(JsonUtil.Str(error, "message"), JsonUtil.Str(json, "message"), "خطای ناشناخته از درگاه."),
                    0, httpStatus, topStatus, false);
                // A string code is used as is and a numeric one as invariant text; without either,
                // the HTTP status becomes the code.
                e.SetCode(CodeText(error, "code") ?? httpStatus.ToString(CultureInfo.InvariantCulture));
                e.Type = OrNull(JsonUtil.Str(error, "type"));
                JsonElement d;
                if (JsonUtil.TryProp(error, "details", out d) && d.ValueKind == JsonValueKind.Object)
                    e.Details = JsonUtil.ToDict(d);
                e.RequestId = requestId;
                return e;
            }

            // 2) Legacy DRF.
            JsonElement statusCode;
            // Checked before the OAuth branch, so a legacy body whose "error" is a string is read
            // here, and that string becomes Type rather than an OAuth error.
            if (JsonUtil.TryProp(json, "statusCode", out statusCode) && statusCode.ValueKind == JsonValueKind.Number)
            {
                JsonElement messages;
                string msg;
                List<string> list = null;
                if (JsonUtil.TryProp(json, "message", out messages) && messages.ValueKind == JsonValueKind.Array)
                {
                    list = new List<string>();
                    foreach (var m in messages.EnumerateArray())
                        list.Add(JsonUtil.StrOf(m) ?? string.Empty);
                    msg = string.Join(Comma, list);
                }
                else
                {
                    msg = First(JsonUtil.Str(json, "message"), JsonUtil.Str(json, "error"), "خطای ناشناخته از سرور.");
                }
                // A statusCode that does not fit an Int32, such as 1.5, counts as zero.
                int bodyStatus = statusCode.TryGetInt32(out int c) ? c : 0;
                // The HTTP status wins when non-zero; only a zero HTTP status falls back to the
                // body's statusCode.
                var e = new TalmeLiaException(msg, 0, httpStatus != 0 ? httpStatus : bodyStatus, topStatus, false);
                e.SetCode(CodeText(json, "code") ?? bodyStatus.ToString(CultureInfo.InvariantCulture));
                JsonElement t; JsonElement d2;
                if (JsonUtil.TryProp(json, "error", out t) && t.ValueKind == JsonValueKind.String) e.Type = OrNull(t.GetString());
                if (JsonUtil.TryProp(json, "details", out d2) && d2.ValueKind == JsonValueKind.Object) e.Details = JsonUtil.ToDict(d2);
                // Added after Details may have been replaced from "details", so the message list
                // is not overwritten by that replacement.
                if (list != null) e.Details["messages"] = list;
                return e;
            }

            // 3) OAuth2.
            JsonElement errorField;
            // Reached only when "error" is not an object and no numeric statusCode was found, so a
            // string here is read as an OAuth error.
            if (JsonUtil.TryProp(json, "error", out errorField) && errorField.ValueKind == JsonValueKind.String)
            {
                var errText = errorField.GetString();
                // An empty error string falls through to the fixed OAuth message, and the same
                // error text also becomes the code.
                var e = new TalmeLiaException(
                    First(JsonUtil.Str(json, "error_description"), errText, "خطای OAuth."),
                    0, httpStatus, null, false);
                e.SetCode(errText);
                e.OAuthError = OrNull(errText);
                var uri = JsonUtil.Str(json, "error_uri");
                if (!string.IsNullOrEmpty(uri)) e.Details["error_uri"] = uri;
                return e;
            }

            // 4) Flat connect-app variant with a text code.
            JsonElement flatCode;
            // An empty string code skips this branch and, not being numeric, the next one too,
            // ending in the unknown-shape fallback.
            if (JsonUtil.TryProp(json, "code", out flatCode) && flatCode.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(flatCode.GetString()))
            {
                var c = flatCode.GetString();
                var e = new TalmeLiaException(
                    First(JsonUtil.Str(json, "message"), c, c),
                    0, httpStatus, null, false);
                e.SetCode(c);
                JsonElement blockers;
                if (JsonUtil.TryProp(json, "blockers", out blockers) && blockers.ValueKind == JsonValueKind.Array)
                {
                    // Blocker items that are not objects are skipped; missing fields in an object
                    // item stay null.
                    foreach (var b in blockers.EnumerateArray())
                        if (b.ValueKind == JsonValueKind.Object)
                            e.Blockers.Add(new ConnectBlocker
                            {
                                Code = JsonUtil.Str(b, "code"),
                                Message = JsonUtil.Str(b, "message"),
                                ActionUrl = JsonUtil.Str(b, "actionUrl")
                            });
                }
                JsonElement d;
                if (JsonUtil.TryProp(json, "details", out d) && d.ValueKind == JsonValueKind.Object) e.Details = JsonUtil.ToDict(d);
                return e;
            }

            // 5) Flat signature error with a numeric code.
            JsonElement numErrorCode;
            if (JsonUtil.TryProp(json, "code", out numErrorCode) && numErrorCode.ValueKind == JsonValueKind.Number)
            {
                // Status comes from the body's status field when present, else from the top-level
                // status_code.
                var e = new TalmeLiaException(
                    First(JsonUtil.Str(json, "message"), null, "خطای امضای درخواست."),
                    0, httpStatus, JsonUtil.Int(json, "status") ?? topStatus, false);
                e.SetCode(CodeText(json, "code"));
                JsonElement a;
                // Both version fields are copied through ToObject, so an integer arrives as long
                // and a JSON null as null.
                if (JsonUtil.TryProp(json, "signature_version", out a)) e.Details["signature_version"] = JsonUtil.ToObject(a);
                if (JsonUtil.TryProp(json, "min_signature_version", out a)) e.Details["min_signature_version"] = JsonUtil.ToObject(a);
                return e;
            }

            // 6) Unknown shape.
            int status = topStatus ?? JsonUtil.Int(json, "status").GetValueOrDefault(httpStatus);
            var f = new TalmeLiaException(
                First(JsonUtil.Str(json, "message"), null, "خطای ناشناخته از درگاه."),
                0, httpStatus, topStatus, false);
            f.SetCode(status.ToString(CultureInfo.InvariantCulture));
            f.RequestId = requestId;
            return f;
        }

        /// <summary>
        /// Treats empty and null the same, so empty JSON strings are stored as null.
        /// </summary>
        private static string OrNull(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// Returns the first non-empty of a and b, else fallback, which may itself be null or
        /// empty.
        /// </summary>
        private static string First(string a, string b, string fallback)
        {
            if (!string.IsNullOrEmpty(a)) return a;
            if (!string.IsNullOrEmpty(b)) return b;
            return fallback;
        }

        /// <summary>
        /// Normalizes a code property to text: a string as is, an integer number in invariant form,
        /// any other number by its raw JSON text (1.5 gives "1.5"), and every other kind or a
        /// missing property as null.
        /// </summary>
        private static string CodeText(JsonElement obj, string name)
        {
            JsonElement v;
            if (!JsonUtil.TryProp(obj, name, out v)) return null;
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            if (v.ValueKind == JsonValueKind.Number)
                return v.TryGetInt64(out long l) ? l.ToString(CultureInfo.InvariantCulture) : v.GetRawText();
            return null;
        }

        /// <summary>
        /// Parse a Retry-After header value (delta-seconds or HTTP-date) into non-negative whole seconds,
        /// rounding a date's remaining <see cref="TimeSpan.TotalSeconds"/> up.
        /// </summary>
        internal static int? ParseRetryAfter(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var v = value.Trim();
            // Only an all-ASCII-digit value is read as delta-seconds; a sign or decimal point, as
            // in "-5" or "1.5", sends it to date parsing instead.
            bool digits = true;
            foreach (char c in v)
                if (c < '0' || c > '9') { digits = false; break; }
            if (digits)
            {
                // Digit runs too large even for long fail TryParse and, like any value above
                // int.MaxValue, are capped at int.MaxValue; "120" gives 120.
                if (long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out long s))
                    return (int)Math.Min(s, int.MaxValue);
                return int.MaxValue;
            }
            // A date without an offset is taken as UTC.
            if (DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d))
            {
                // E.g. 2.3 seconds remaining becomes 3, and a date already past clamps to 0.
                double secs = Math.Ceiling((d - DateTimeOffset.UtcNow).TotalSeconds);
                return (int)Math.Max(0, Math.Min(secs, int.MaxValue));
            }
            return null;
        }
    }

    internal static class JsonUtil
    {
        /// <summary>
        /// Any non-object input, or a missing property, yields false and a default element whose
        /// ValueKind is Undefined, so callers can chain lookups without checking kinds first.
        /// </summary>
        internal static bool TryProp(JsonElement e, string name, out JsonElement value)
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value)) return true;
            value = default(JsonElement);
            return false;
        }

        internal static bool IsObject(JsonElement e) => e.ValueKind == JsonValueKind.Object;

        internal static string Str(JsonElement e, string name)
        {
            JsonElement v;
            if (!TryProp(e, name, out v)) return null;
            return StrOf(v);
        }

        /// <summary>
        /// Non-string values come back as raw JSON text, so 42 gives "42", true gives "true" and an
        /// object its JSON source; only null and undefined give null.
        /// </summary>
        internal static string StrOf(JsonElement p)
        {
            switch (p.ValueKind)
            {
                case JsonValueKind.String: return p.GetString();
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default: return p.GetRawText();
            }
        }

        internal static double? Num(JsonElement e, string name)
        {
            JsonElement v;
            if (!TryProp(e, name, out v)) return null;
            return NumOf(v);
        }

        /// <summary>
        /// Also accepts numeric strings in invariant form, so "12.5" gives 12.5; any other kind
        /// gives null.
        /// </summary>
        internal static double? NumOf(JsonElement p)
        {
            if (p.ValueKind == JsonValueKind.Number) return p.GetDouble();
            double d;
            if (p.ValueKind == JsonValueKind.String &&
                double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        internal static long? Long(JsonElement e, string name)
        {
            JsonElement v;
            if (!TryProp(e, name, out v)) return null;
            if (v.ValueKind == JsonValueKind.Number)
                return v.TryGetInt64(out long l) ? l : (long?)v.GetDouble();
            long n;
            // String digits are accepted too, with a sign and surrounding white space allowed by
            // NumberStyles.Integer.
            if (v.ValueKind == JsonValueKind.String &&
                long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return null;
        }

        internal static int? Int(JsonElement e, string name)
        {
            long? l = Long(e, name);
            // Values outside int range yield null rather than a wrapped number.
            if (!l.HasValue || l.Value > int.MaxValue || l.Value < int.MinValue) return null;
            return (int)l.Value;
        }

        internal static bool? Bool(JsonElement e, string name)
        {
            JsonElement v;
            if (!TryProp(e, name, out v)) return null;
            // Only JSON true and false count; the string "true" or a number gives null.
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            return null;
        }

        /// <summary>Unwrap a nested object under <paramref name="name"/>, or return the input as is.</summary>
        internal static JsonElement Nested(JsonElement data, string name)
        {
            JsonElement inner;
            // A name holding a non-object, or no such name, returns the input itself.
            if (TryProp(data, name, out inner) && inner.ValueKind == JsonValueKind.Object) return inner;
            return data;
        }

        internal static object ToObject(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                // Integers within long range become long and other numbers double; JSON null and
                // Undefined become null.
                case JsonValueKind.Number: return el.TryGetInt64(out long l) ? (object)l : el.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Object: return ToDict(el);
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var x in el.EnumerateArray()) list.Add(ToObject(x));
                    return list;
                default: return null;
            }
        }

        internal static Dictionary<string, object> ToDict(JsonElement el)
        {
            var dict = new Dictionary<string, object>();
            if (el.ValueKind != JsonValueKind.Object) return dict;
            // A repeated property name keeps the last value, since each one overwrites the entry.
            foreach (var prop in el.EnumerateObject()) dict[prop.Name] = ToObject(prop.Value);
            return dict;
        }

        internal static string Serialize(object value)
            => JsonSerializer.Serialize(value);

        /// <summary>
        /// Cloned so the element does not depend on the parsed JsonDocument's lifetime.
        /// </summary>
        internal static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

        internal static JsonElement ParseOrUndefined(string text)
        {
            // Blank text and malformed JSON both give an Undefined element instead of throwing;
            // FromJson then treats the body as absent.
            if (string.IsNullOrWhiteSpace(text)) return default(JsonElement);
            try
            {
                using (var doc = JsonDocument.Parse(text))
                    return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return default(JsonElement);
            }
        }
    }
}
