/*
 * Authenticates incoming webhooks by recomputing an HMAC-SHA256 over "v2|timestamp|event id|data"
 * and comparing it in constant time with the signature header. The data part is the raw text of
 * the top-level "data" member. A small scanner cuts it from the body instead of a JSON parser, so
 * the exact characters the sender signed are reused. Each ParseWebhook overload adapts its header
 * source into a lookup function and hands off to ParseCore. ParseCore checks the secret, timestamp
 * format, signature presence, signature match and timestamp age, in that order, before parsing the
 * body into a WebhookEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalmeLia.Sdk
{
    /// <summary>
    /// ابزار وب‌هوک: تأیید امضا و تجزیهٔ رویداد با خطای typed.
    /// امضا (v2) = HMAC-SHA256 روی <c>v2|timestamp|event_id|data</c> که data مقدار خام کلید «data» بدنه است.
    /// </summary>
    public static class WebhookSignature
    {
        /// <summary>نسخه الگوریتم امضا.</summary>
        public const string Version = "v2";

        /// <summary>
        /// تایید امضا — بدون I/O؛ رشته raw body باید کاملاً دست‌نخورده از مصرف‌کننده باشد.
        /// مقایسه timing-safe برای جلوگیری از حدس کردن بایت به بایت.
        /// </summary>
        public static bool Verify(string rawBody, string signature, string secret, long timestamp, string eventId)
        {
            // The numeric timestamp is formatted with the invariant culture, so it becomes a plain
            // digit string like the one the header carries.
            return VerifyCore(rawBody, signature, secret, timestamp.ToString(CultureInfo.InvariantCulture), eventId);
        }

        /// <summary>هسته مشترک تایید با timestamp رشته‌ای.</summary>
        internal static bool VerifyCore(string rawBody, string signature, string secret, string timestamp, string eventId)
        {
            // A missing signature or secret returns false rather than throwing.
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(secret))
            {
                return false;
            }
            // مقدار خام «data»؛ اگر پیدا نشود کل بدنه.
            string data = ExtractDataField(rawBody ?? string.Empty);
            string evtId = eventId ?? string.Empty; // هدر غایب = رشتهٔ خالی
            // Example: timestamp "100", event id "e1" and body {"data":{"a":1}} produce the signed
            // text v2|100|e1|{"a":1}.
            string expected = HmacHex("v2|" + timestamp + "|" + evtId + "|" + data, secret);
            // The received signature is trimmed and lowercased, so uppercase hex or surrounding
            // spaces still match the lowercase hex from HmacHex.
            return ConstantTimeEquals(expected, signature.Trim().ToLowerInvariant());
        }

        /// <summary>تجزیه و تأیید وب‌هوک با هدرهای تک‌مقداری.</summary>
        public static WebhookEvent ParseWebhook(string rawBody, IEnumerable<KeyValuePair<string, string>> headers,
            string secret, int toleranceSec = 300, long? now = null)
            => ParseCore(rawBody, name => LookupHeader(headers, name), secret, toleranceSec, now);

        /// <summary>تجزیه و تأیید وب‌هوک با هدرهای چندمقداری.</summary>
        public static WebhookEvent ParseWebhook(string rawBody, IEnumerable<KeyValuePair<string, string[]>> headers,
            string secret, int toleranceSec = 300, long? now = null)
            => ParseCore(rawBody, name => LookupHeader(headers, name), secret, toleranceSec, now);

        /// <summary>تجزیه و تأیید وب‌هوک با <see cref="HttpHeaders"/>.</summary>
        public static WebhookEvent ParseWebhook(string rawBody, HttpHeaders headers,
            string secret, int toleranceSec = 300, long? now = null)
            => ParseCore(rawBody, name => LookupHeader(headers, name), secret, toleranceSec, now);

        /// <summary>تجزیه و تأیید وب‌هوک از بایت‌های UTF‑8 بدنه با هدرهای تک‌مقداری.</summary>
        public static WebhookEvent ParseWebhook(byte[] rawBody, IEnumerable<KeyValuePair<string, string>> headers,
            string secret, int toleranceSec = 300, long? now = null)
            => ParseCore(rawBody == null ? string.Empty : Encoding.UTF8.GetString(rawBody),
                name => LookupHeader(headers, name), secret, toleranceSec, now);

        /// <summary>تجزیه و تأیید وب‌هوک از بایت‌های UTF‑8 بدنه با هدرهای چندمقداری.</summary>
        public static WebhookEvent ParseWebhook(byte[] rawBody, IEnumerable<KeyValuePair<string, string[]>> headers,
            string secret, int toleranceSec = 300, long? now = null)
            => ParseCore(rawBody == null ? string.Empty : Encoding.UTF8.GetString(rawBody),
                name => LookupHeader(headers, name), secret, toleranceSec, now);

        private static string? LookupHeader(IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            // A null header collection behaves like a missing header.
            if (headers == null) { return null; }
            foreach (KeyValuePair<string, string> kv in headers)
            {
                // Names match without regard to case, and the first matching entry wins even if
                // its value is null or empty.
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { return kv.Value; }
            }
            return null;
        }

        private static string? LookupHeader(
            IEnumerable<KeyValuePair<string, string[]>> headers, string name)
        {
            if (headers == null) { return null; }
            foreach (KeyValuePair<string, string[]> kv in headers)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first value of a multi-valued header is used; a null or empty array
                    // counts as absent.
                    return kv.Value != null && kv.Value.Length > 0 ? kv.Value[0] : null;
                }
            }
            return null;
        }

        private static string? LookupHeader(HttpHeaders? headers, string name)
        {
            if (headers == null) { return null; }
            // Returns the first value the collection yields for the name, or null when it has
            // none.
            if (headers.TryGetValues(name, out IEnumerable<string>? vals))
            {
                foreach (string v in vals)
                {
                    return v;
                }
            }
            return null;
        }

        private static bool AllAsciiDigits(string? s)
        {
            // Null or empty input fails, and only '0' to '9' pass, so signs, decimal points and
            // inner spaces are rejected.
            if (string.IsNullOrEmpty(s)) { return false; }
            foreach (char c in s!) { if (c < '0' || c > '9') { return false; } }
            return true;
        }

        private static WebhookEvent ParseCore(string rawBody, Func<string, string?> header,
            string secret, int toleranceSec, long? now)
        {
            string body = rawBody ?? string.Empty;

            // An empty secret is a caller error. It is reported as InvalidInput before any header
            // is read.
            if (string.IsNullOrEmpty(secret))
            {
                throw new TalmeLiaException("سرّ وب‌هوک (secret) الزامی است.", ErrorKind.InvalidInput, 0, null, false);
            }
            string? sig = header("x-webhook-signature");
            string? rawEventId = header("x-webhook-id");
            string? eventId = string.IsNullOrEmpty(rawEventId) ? null : rawEventId; // هدر خالی = نبود هدر
            string? rawTs = header("x-webhook-timestamp");
            // The trimmed text, not the raw header, is both validated here and placed in the
            // signed string.
            string ts = (rawTs ?? string.Empty).Trim();
            // A missing or non-numeric timestamp is reported under the expired code with reason
            // "invalid". This check runs before the signature checks, so such a request never
            // reaches VerifyCore.
            if (!AllAsciiDigits(ts))
            {
                TalmeLiaException invalidTs = TalmeLiaException.Sdk("WEBHOOK_TIMESTAMP_EXPIRED",
                    "هدر X-Webhook-Timestamp غایب یا نامعتبر است.", 0);
                invalidTs.Details["reason"] = "invalid";
                throw invalidTs;
            }
            // A missing signature gets its own reason, so callers can tell it apart from a wrong
            // one.
            if (string.IsNullOrEmpty(sig))
            {
                TalmeLiaException missingSig = TalmeLiaException.Sdk("WEBHOOK_SIGNATURE_INVALID",
                    "هدر X-Webhook-Signature ارسال نشده است.", 0);
                missingSig.Details["reason"] = "missing";
                throw missingSig;
            }
            // ابتدا امضا بررسی می‌شود، سپس بازهٔ زمانی.
            if (!VerifyCore(body, sig!, secret, ts, eventId ?? string.Empty))
            {
                // The mismatch is raised before the age check, so a request with both a wrong
                // signature and a stale timestamp is reported as a signature failure.
                TalmeLiaException mismatch = TalmeLiaException.Sdk("WEBHOOK_SIGNATURE_INVALID",
                    "امضای وب‌هوک معتبر نیست.", 0);
                mismatch.Details["reason"] = "mismatch";
                throw mismatch;
            }
            // A tolerance of zero or less turns the age check off.
            if (toleranceSec > 0)
            {
                // The now argument lets callers pin the clock; otherwise the current Unix second
                // is used.
                long current = now ?? RequestSignature.UnixNow();
                long sent;
                // Age is an absolute difference, so timestamps in the future are bounded too. A
                // digit string too large for long fails TryParse and gets age long.MaxValue, which
                // is always rejected. Example: with now 1000 and tolerance 300, timestamp 700
                // passes with age 300, and 699 fails with age 301.
                long age = long.TryParse(ts, NumberStyles.None, CultureInfo.InvariantCulture, out sent)
                    ? Math.Abs(current - sent)
                    : long.MaxValue;
                if (age > toleranceSec)
                {
                    TalmeLiaException expired = TalmeLiaException.Sdk("WEBHOOK_TIMESTAMP_EXPIRED",
                        "زمان وب‌هوک خارج از بازهٔ مجاز است (احتمال replay).", 0);
                    expired.Details["reason"] = "expired";
                    // Age and tolerance are stored as longs, so callers can report how far outside
                    // the window the request was.
                    expired.Details["age"] = age;
                    expired.Details["tolerance"] = (long)toleranceSec;
                    throw expired;
                }
            }
            // The body is parsed only after authentication. Anything other than a JSON object,
            // including an array or unparseable text, is rejected.
            JsonElement raw = JsonUtil.ParseOrUndefined(body);
            if (raw.ValueKind != JsonValueKind.Object)
            {
                throw TalmeLiaException.Sdk("WEBHOOK_PAYLOAD_INVALID", "بدنهٔ وب‌هوک JSON معتبر نیست.", 0);
            }

            JsonElement data;
            // A missing or non-object data member yields an empty dictionary rather than an error.
            bool hasData = JsonUtil.TryProp(raw, "data", out data) && data.ValueKind == JsonValueKind.Object;
            // The event name falls back to the X-Webhook-Event header when JsonUtil.Str gives
            // null. Id is null when the id header was missing or empty.
            return new WebhookEvent
            {
                Event = JsonUtil.Str(raw, "event") ?? header("x-webhook-event"),
                Timestamp = JsonUtil.Str(raw, "timestamp"),
                TerminalId = JsonUtil.Long(raw, "terminal_id"),
                Data = hasData ? JsonUtil.ToDict(data) : new Dictionary<string, object?>(),
                Id = eventId,
                Raw = raw
            };
        }

        /// <summary>HMAC-SHA256 هگزاده کوچک.</summary>
        private static string HmacHex(string payload, string secret)
        {
            // The key is the UTF-8 bytes of the secret, and the output is lowercase hex, the form
            // that VerifyCore compares against.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                var sb = new StringBuilder(mac.Length * 2);
                foreach (byte b in mac) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }

        /// <summary>
        /// مقایسه زمان-ثابت بایت‌های UTF‑8؛ طول متفاوت → false.
        /// </summary>
        internal static bool ConstantTimeEquals(string a, string b)
        {
            // Both strings are compared as their UTF-8 bytes.
            byte[] ba = Encoding.UTF8.GetBytes(a);
            byte[] bb = Encoding.UTF8.GetBytes(b);
            // This early return depends only on length; for equal lengths the loop below visits
            // every byte.
            if (ba.Length != bb.Length)
            {
                return false;
            }
            int diff = 0;
            for (int i = 0; i < ba.Length; i++)
            {
                // Differences are OR-ed into one accumulator instead of returning at the first
                // mismatch, so the running time does not depend on where the strings differ.
                diff |= ba[i] ^ bb[i];
            }
            return diff == 0;
        }

        /// <summary>
        /// مقدار خام کلید «data» از بدنهٔ JSON؛ اگر بدنه با «{» شروع نشود یا «data» نداشته باشد → خود بدنهٔ trim‌شده.
        /// </summary>
        internal static string ExtractDataField(string raw)
        {
            // Trimming first means whitespace before '{' is accepted, and the fallback value is
            // the trimmed body.
            string rawTrim = raw.Trim();
            if (rawTrim.Length == 0 || rawTrim[0] != '{')
            {
                return rawTrim; // JSON نیست → خود بدنه
            }
            // Malformed JSON or a missing data member makes the scanner return null, and the whole
            // trimmed body is signed instead.
            string? dataValue = FindTopLevelValue(rawTrim, "data");
            return dataValue ?? rawTrim;
        }

        /// <summary>مقدار خام (trim‌شده) یک کلید در سطح top-level شی JSON، یا null.</summary>
        private static string? FindTopLevelValue(string s, string key)
        {
            int n = s.Length;
            int i = 1; // بعد از «{»
            while (i < n)
            {
                // Commas are skipped like whitespace, so the loop moves from member to member
                // without tracking separators.
                i = SkipWhitespaceAndComma(s, i);
                if (i >= n || s[i] == '}')
                {
                    break;
                }
                if (s[i] != '"')
                {
                    // A key that is not a string, which covers most malformed input, stops the
                    // scan with null.
                    return null; // کلید رشته نیست
                }
                int keyStart = i + 1;
                int keyEnd = ScanString(s, i); // اندیس نقل‌قول پایانی، یا -1
                if (keyEnd < 0)
                {
                    return null;
                }
                string foundKey = s.Substring(keyStart, keyEnd - keyStart);
                i = keyEnd + 1;
                i = SkipWhitespaceAndComma(s, i);
                if (i >= n || s[i] != ':')
                {
                    return null;
                }
                i++;
                // Whitespace after ':' is skipped, so valStart points at the value's first
                // character.
                i = SkipWhitespaceAndComma(s, i);
                int valStart = i;
                int valEnd = ScanValue(s, i); // شاخص بعد از مقدار، یا -1
                if (valEnd < 0)
                {
                    return null;
                }
                // The first matching key wins, and a later duplicate "data" member is never
                // examined. "data" keys nested inside other values are never seen, because
                // ScanValue consumes each whole value.
                if (foundKey == key)
                {
                    // Trim removes the trailing whitespace that the scalar scan includes; for
                    // example, "42 " from "data": 42 } becomes "42".
                    return s.Substring(valStart, valEnd - valStart).Trim();
                }
                // Scanning continues right after the value; the next iteration skips the comma.
                i = valEnd;
            }
            return null;
        }

        private static int SkipWhitespaceAndComma(string s, int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                // Only space, tab, newline, carriage return and comma are skipped; any other
                // whitespace character stops the scan.
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r' && c != ',')
                {
                    break;
                }
                i++;
            }
            return i;
        }

        /// <returns>اندیس نقل‌قول پایانی رشته‌ای که در s[start] شروع شده، یا -1.</returns>
        private static int ScanString(string s, int start)
        {
            int i = start + 1;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\\')
                {
                    // A backslash skips itself and the next character, so an escaped quote inside
                    // a key or value does not end the string.
                    i += 2; // گذر از کاراکتر escape‌شده
                    continue;
                }
                if (c == '"')
                {
                    return i;
                }
                i++;
            }
            // An unterminated string returns -1, which the callers turn into failure.
            return -1;
        }

        /// <returns>شاخصِ بعد از مقدار (آخرین کاراکترِ مقدار +1)، یا -1.</returns>
        private static int ScanValue(string s, int start)
        {
            // A value position past the end means the text stops right after the ':'.
            if (start >= s.Length)
            {
                return -1;
            }
            char c = s[start];
            if (c == '"')
            {
                // For a string value, the returned end is just past the closing quote.
                int end = ScanString(s, start);
                return end >= 0 ? end + 1 : -1;
            }
            if (c == '{' || c == '[')
            {
                char open = c;
                char close = c == '{' ? '}' : ']';
                // Only brackets of the opener's kind change the depth. Other bracket kinds, and
                // any bracket inside a string that ScanString jumps over, are ignored. Example:
                // [1,[2]] goes through depths 1, 2, 1 and 0, then returns the index after the last
                // ']'.
                int depth = 0;
                int i = start;
                while (i < s.Length)
                {
                    char ch = s[i];
                    if (ch == '"')
                    {
                        int end = ScanString(s, i);
                        if (end < 0)
                        {
                            return -1;
                        }
                        i = end + 1;
                        continue;
                    }
                    if (ch == open)
                    {
                        depth++;
                    }
                    else if (ch == close)
                    {
                        depth--;
                        if (depth == 0)
                        {
                            return i + 1;
                        }
                    }
                    i++;
                }
                // If the nesting never returns to depth zero, the result is -1.
                return -1;
            }
            // عدد، true, false, null — تا , } یا ]
            int j = start;
            // Numbers, true, false and null run up to the next ',', '}' or ']', trailing
            // whitespace included. Reaching the end of the text returns its length.
            while (j < s.Length)
            {
                char ch = s[j];
                if (ch == ',' || ch == '}' || ch == ']')
                {
                    break;
                }
                j++;
            }
            return j;
        }
    }
}
