/*
 * Builds HMAC-SHA256 request signatures for two schemes. Version 2 turns the method, path, query,
 * timestamp, nonce and a SHA-256 of the body into a canonical string joined by newlines, then
 * signs it. Headers wraps that result into four header values and generates the timestamp and
 * nonce when they are absent. Version 1 signs a message joined by colons. Its middle part is the
 * raw body for POST, or a PHP-style query string from PhpHttpBuildQuery and PhpUrlencode for other
 * methods. The query canonicalizer uses Decode and Encode to turn any incoming percent-encoding
 * into one uppercase-hex form before sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TalmeLia.Sdk
{
    /// <summary>پروتکل امضای درخواست — پیاده‌سازی مرجع</summary>
    /// <remarks>
    /// <para><b>نسخهٔ ۱</b> — پیام HMAC = <c>"{METHOD}:{endpoint}:{body|query}:{timestamp}"</c>؛
    /// برای POST بدنهٔ خام و برای سایر متدها <c>http_build_query(params)</c> — سپس HMAC-SHA256 هگز کوچک.
    /// endpoint بدون کوئری، بدون اسلش ابتدا و انتها و بدون پیشوند <c>v[0-9]+/</c>.</para>
    /// <para><b>نسخهٔ ۲</b> — رشتهٔ کنونیکال چندخطی (الگوریتم، متد، مسیر، کوئری، timestamp، nonce،
    /// SHA-256 بدنه) و HMAC-SHA256 هگز کوچک.</para></remarks>
    public static class RequestSignature
    {
        /// <summary>نام رشته‌ای الگوریتم نسخهٔ ۲.</summary>
        public const string Algorithm = "IRDG-HMAC-SHA256-V2";
        /// <summary>نسخهٔ شمارهٔ الگوریتم.</summary>
        public const string Version = "2";

        /// <summary>
        /// These uppercase digits are used only for percent escapes in PhpUrlencode and Encode.
        /// Signatures and hashes go through HexLower instead.
        /// </summary>
        private const string HexUpper = "0123456789ABCDEF";

        /// <summary>۳۲ هگز تصادفی برای nonce.</summary>
        public static string GenerateNonce()
        {
            // The 16 random bytes become 32 lowercase hex characters through HexLower.
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(b); }
            return HexLower(b);
        }

        /// <summary>canonical path (بدون کوئری، اسلش ابتدا و بدون اسلش پایان).</summary>
        public static string CanonicalPath(string path)
        {
            // Null is treated as an empty path, which becomes "/" after the steps below.
            string p = path ?? string.Empty;
            int q = p.IndexOf('?');
            // Everything from the first '?' is dropped, so "api/users/?x=1" becomes "api/users/"
            // before the slash handling.
            if (q >= 0) { p = p.Substring(0, q); }
            // A leading slash is added when missing, so the example becomes "/api/users/".
            if (!p.StartsWith("/", StringComparison.Ordinal)) { p = "/" + p; }
            // Every trailing slash is removed, giving "/api/users". A path made only of slashes,
            // such as "///", is trimmed to empty.
            p = p.TrimEnd('/');
            // A path emptied by trimming maps back to the root "/".
            return p.Length == 0 ? "/" : p;
        }

        /// <summary>کوئری کنونیکال (جفت‌سازی، decode، encode دوبارهٔ UTF‑8، مرتب‌سازی ordinal).</summary>
        public static string CanonicalQuery(string? rawQuery)
        {
            // The leading '?' is optional, so "?a=1" and "a=1" canonicalize the same way.
            string q = rawQuery ?? string.Empty;
            if (q.StartsWith("?", StringComparison.Ordinal)) { q = q.Substring(1); }
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (string part in q.Split('&'))
            {
                // Empty segments from "&&" or a trailing '&' are skipped.
                if (part.Length == 0) { continue; }
                int eq = part.IndexOf('=');
                // A part without '=' is kept as a key with an empty value, so "a" is emitted as
                // "a=".
                string k = eq < 0 ? part : part.Substring(0, eq);
                string v = eq < 0 ? string.Empty : part.Substring(eq + 1);
                // Decoding and then re-encoding makes different spellings match: "+" and "%20"
                // both become "%20", "%7e" becomes "~", and "%c3%a9" becomes "%C3%A9".
                pairs.Add(new KeyValuePair<string, string>(Encode(Decode(k)), Encode(Decode(v))));
            }
            // مرتب‌سازی بایتی (ordinal) بر کلید و سپس مقدار — نه culture‑sensitive.
            pairs.Sort((a, b) =>
            {
                // Example: "?b=2&a=x+y&a" yields "a=&a=x%20y&b=2", because the empty value sorts
                // before "x%20y" under the shared key.
                int c = string.CompareOrdinal(a.Key, b.Key);
                return c == 0 ? string.CompareOrdinal(a.Value, b.Value) : c;
            });
            var qs = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in pairs)
            {
                // Separators go only between pairs, so an empty query, or one made only of empty
                // segments, yields an empty string.
                if (qs.Length > 0) { qs.Append('&'); }
                qs.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return qs.ToString();
        }

        /// <summary>رشتهٔ چندخطی نسخهٔ ۲.</summary>
        public static string CanonicalString(string method, string path, string? rawQuery,
            string timestamp, string nonce, byte[]? body)
        {
            string bodyHash;
            // A null body is hashed as zero bytes, so a request with no body and one with an empty
            // body produce the same hash.
            using (SHA256 sha = SHA256.Create()) { bodyHash = HexLower(sha.ComputeHash(body ?? new byte[0])); }
            // Anyone checking the signature must rebuild this exact seven-line sequence.
            // Reordering the fields, adding one, or adding a trailing newline changes every
            // signature.
            return string.Join("\n", new[]
            {
                Algorithm,
                method.ToUpperInvariant(),
                CanonicalPath(path),
                CanonicalQuery(rawQuery),
                timestamp,
                nonce,
                bodyHash
            });
        }

        /// <summary>امضای نسخهٔ ۲ (HMAC‑SHA256 هگز کوچک).</summary>
        public static string Sign(string secretKey, string method, string path, string? rawQuery,
            string timestamp, string nonce, byte[]? body)
        {
            // The key is the UTF-8 bytes of secretKey. The canonical string is also UTF-8 encoded
            // before hashing, and the MAC is returned as lowercase hex.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                string canonical = CanonicalString(method, path, rawQuery, timestamp, nonce, body);
                return HexLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
        }

        /// <summary>سربرگ‌های امضای نسخهٔ ۲ برای الصاق به درخواست.</summary>
        public static Dictionary<string, string> Headers(string secretKey, string method, string path,
            string? rawQuery, byte[]? body, string? timestamp = null, string? nonce = null)
        {
            // The timestamp and nonce are fixed once here, so the same values appear both in the
            // returned headers and inside the signed string. An empty argument counts as absent.
            string ts = string.IsNullOrEmpty(timestamp) ? UnixNow().ToString(CultureInfo.InvariantCulture) : timestamp!;
            string nn = string.IsNullOrEmpty(nonce) ? GenerateNonce() : nonce!;
            return new Dictionary<string, string>
            {
                { "X-Signature-Version", Version },
                { "X-Timestamp", ts },
                { "X-Nonce", nn },
                { "X-Signature", Sign(secretKey, method, path, rawQuery, ts, nn, body) }
            };
        }

        /// <summary>
        /// Counts whole seconds since the Unix epoch in UTC; the cast truncates toward zero.
        /// ParseWebhook also uses this as its default clock.
        /// </summary>
        internal static long UnixNow()
            => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>معادل PHP urlencode برای همسویی نسخهٔ ۱ با سرور.</summary>
        public static string PhpUrlencode(string? value)
        {
            // Works on UTF-8 bytes, so each non-ASCII character becomes several escapes; for
            // example, "é" becomes "%C3%A9".
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            var sb = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                // Unlike Encode, this unreserved set does not include '~', which is therefore
                // escaped as "%7E".
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
                    || b == '-' || b == '_' || b == '.')
                {
                    sb.Append((char)b);
                }
                else if (b == ' ')
                {
                    // A space becomes '+', not "%20", so "a b~" encodes to "a+b%7E".
                    sb.Append('+');
                }
                else
                {
                    sb.Append('%').Append(HexUpper[b >> 4]).Append(HexUpper[b & 0x0F]);
                }
            }
            return sb.ToString();
        }

        /// <summary>http_build_query سازگار با PHP.</summary>
        public static string PhpHttpBuildQuery(IEnumerable<KeyValuePair<string, object?>>? query)
        {
            // A null collection and one holding only null values both produce an empty string.
            if (query == null) { return string.Empty; }
            var pairs = new List<KeyValuePair<string, object?>>();
            foreach (KeyValuePair<string, object?> kv in query)
            {
                // Pairs with null values are dropped entirely, so their keys do not appear;
                // QueryValueText depends on this.
                if (kv.Value != null) { pairs.Add(kv); }
            }
            // مرتب‌سازی بایتی کلید — بدون وابستگی به فرهنگ.
            pairs.Sort((a, b) => CompareBytes(Encoding.UTF8.GetBytes(a.Key), Encoding.UTF8.GetBytes(b.Key)));
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object?> kv in pairs)
            {
                if (sb.Length > 0) { sb.Append('&'); }
                // Keys and values are escaped only after sorting, so the order follows the
                // unescaped UTF-8 bytes of the keys.
                sb.Append(PhpUrlencode(kv.Key)).Append('=').Append(PhpUrlencode(QueryValueText(kv.Value)));
            }
            return sb.ToString();
        }

        private static string QueryValueText(object? v)
        {
            // Booleans become "1" and "0" rather than "True" and "False".
            if (v is bool)
            {
                return (bool)v ? "1" : "0";
            }
            // Numbers and other formattable values use the invariant culture, so 1.5 is written
            // "1.5" whatever the current culture's decimal separator is.
            if (v is IFormattable)
            {
                return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            }
            // This is reached only with non-null values, because PhpHttpBuildQuery filters nulls
            // first. A null ToString result becomes empty.
            return v!.ToString() ?? string.Empty;
        }

        private static int CompareBytes(byte[] a, byte[] b)
        {
            // Compares unsigned bytes up to the shorter length. When one array is a prefix of the
            // other, the shorter sorts first, so "ab" precedes "abc".
            int len = Math.Min(a.Length, b.Length);
            for (int i = 0; i < len; i++)
            {
                if (a[i] != b[i]) { return a[i] < b[i] ? -1 : 1; }
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>پیام امضای نسخهٔ ۱.</summary>
        public static string V1SignaturePayload(string method, string endpoint, string? body,
            IEnumerable<KeyValuePair<string, object?>>? query, string timestamp)
        {
            // A null method becomes empty, and the method is uppercased so that "post" still
            // selects the raw-body branch below.
            string m = (method ?? string.Empty).ToUpperInvariant();
            string ep = endpoint ?? string.Empty;
            int q = ep.IndexOf('?');
            // Query text on the endpoint is discarded; query values are signed only through the
            // query argument.
            if (q >= 0) { ep = ep.Substring(0, q); }
            // Slashes are stripped from both ends before the version-prefix check, so
            // "/v1/orders/12/" becomes "v1/orders/12" and then "orders/12".
            ep = ep.TrimStart('/').TrimEnd('/');
            // Only one leading prefix is removed, and only when a slash follows it; "v2" alone and
            // "api/v1/x" stay unchanged.
            ep = Regex.Replace(ep, "^v[0-9]+/", string.Empty);

            // POST signs the body string as given and ignores query. Every other method signs the
            // built query and ignores body.
            string data = ("POST".Equals(m, StringComparison.Ordinal)) ? (body ?? string.Empty) : PhpHttpBuildQuery(query);
            // Example: GET with endpoint "/v1/orders/12", query {page: 2, active: true} and
            // timestamp "100" yields "GET:orders/12:active=1&page=2:100".
            return m + ":" + ep + ":" + data + ":" + timestamp;
        }

        /// <summary>پیام امضای نسخهٔ ۱ با timestamp عددی.</summary>
        public static string V1SignaturePayload(string method, string endpoint, string? body,
            IEnumerable<KeyValuePair<string, object?>>? query, long timestamp)
            => V1SignaturePayload(method, endpoint, body, query, timestamp.ToString(CultureInfo.InvariantCulture));

        /// <summary>HMAC امضای نسخهٔ ۱.</summary>
        public static string SignRequestV1(string secretKey, string method, string endpoint, string? body,
            IEnumerable<KeyValuePair<string, object?>>? query, string timestamp)
        {
            // A null secret is treated as empty rather than throwing. The payload is UTF-8
            // encoded, and the MAC is returned as lowercase hex.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? string.Empty)))
            {
                string payload = V1SignaturePayload(method, endpoint, body, query, timestamp);
                return HexLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            }
        }

        /// <summary>HMAC امضای نسخهٔ ۱ با timestamp عددی.</summary>
        public static string SignRequestV1(string secretKey, string method, string endpoint, string? body,
            IEnumerable<KeyValuePair<string, object?>>? query, long timestamp)
            => SignRequestV1(secretKey, method, endpoint, body, query, timestamp.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Returns raw bytes rather than a string, so escapes that form invalid UTF-8 pass through
        /// to Encode unchanged.
        /// </summary>
        internal static byte[] Decode(string s)
        {
            byte[] src = Encoding.UTF8.GetBytes(s);
            using (var acc = new System.IO.MemoryStream(src.Length))
            {
                for (int i = 0; i < src.Length; i++)
                {
                    byte b = src[i];
                    // A '+' is read as a space, as in form encoding.
                    if (b == '+')
                    {
                        acc.WriteByte((byte)' ');
                    }
                    else if (b == '%' && i + 2 < src.Length && HexVal(src[i + 1]) >= 0 && HexVal(src[i + 2]) >= 0)
                    {
                        // A '%' followed by two hex digits becomes one byte. A '%' without two
                        // valid hex digits after it, as in "%zz" or a trailing "%4", is copied as
                        // is.
                        acc.WriteByte((byte)((HexVal(src[i + 1]) << 4) | HexVal(src[i + 2])));
                        // Skips the two hex digits just consumed.
                        i += 2;
                    }
                    else
                    {
                        acc.WriteByte(b);
                    }
                }
                return acc.ToArray();
            }
        }

        /// <summary>
        /// Accepts both letter cases. Any other byte returns -1, which Decode uses to leave
        /// malformed escapes as literal text.
        /// </summary>
        private static int HexVal(byte c)
        {
            if (c >= '0' && c <= '9') { return c - '0'; }
            if (c >= 'a' && c <= 'f') { return c - 'a' + 10; }
            if (c >= 'A' && c <= 'F') { return c - 'A' + 10; }
            return -1;
        }

        private static string Encode(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                // The unreserved set is letters, digits, '-', '.', '_' and '~'. Every other byte,
                // space included, becomes %XX with uppercase hex.
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
                    || b == '-' || b == '.' || b == '_' || b == '~')
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.Append('%').Append(HexUpper[b >> 4]).Append(HexUpper[b & 0x0F]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces two lowercase hex digits per byte, so a 32-byte HMAC or SHA-256 result gives 64
        /// characters.
        /// </summary>
        private static string HexLower(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) { sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); }
            return sb.ToString();
        }
    }
}
