/*
 * Checks request signing by recomputing the expected HMAC-SHA256 values from the same inputs.
 * These are compared with the headers the client sent under version 1 and version 2. The public
 * RequestSignature helpers are also pinned to fixed canonical strings, including the PHP-style
 * query and URL encoding.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    public class SigningTests
    {
        /// <summary>
        /// Both helpers yield lowercase hex, the form the signature headers are compared in.
        /// </summary>
        private static string Hmac(string key, string text)
            => Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        private static string Sha256(string text)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        /// <summary>
        /// The secret " key " is trimmed, since the expected HMAC uses "key". The canonical string
        /// has seven newline-separated parts: the fixed tag, the verb, the path with a leading
        /// slash, an empty query, the timestamp, the 32-character hex nonce and the SHA-256 hex of
        /// the exact body sent.
        /// </summary>
        [Fact]
        public async Task V2_SignsMethodPathQueryTimestampNonceAndBodyHash()
        {
            var h = new FakeHandler(200, GatewayTests.Envelope("{\"transaction\":{\"authority\":\"A1\"}}"));
            var c = GatewayTests.Client(h, new TalmeLiaOptions { BaseUrl = "https://gw.test", SecretKey = " key ", SignatureVersion = 2 });

            await c.CreatePaymentAsync(new PaymentParams { Amount = 10, OrderId = "o", CallbackUrl = "u" });

            var hd = h.Last.Headers;
            Assert.Equal("2", hd["X-Signature-Version"]);
            Assert.Matches("^[0-9a-f]{32}$", hd["X-Nonce"]);
            Assert.True(Math.Abs(long.Parse(hd["X-Timestamp"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 60);
            string canonical = "IRDG-HMAC-SHA256-V2\nPOST\n/v2/payments\n\n" + hd["X-Timestamp"] + "\n" + hd["X-Nonce"] + "\n" + Sha256(h.Last.Body);
            Assert.Equal(Hmac("key", canonical), hd["X-Signature"]);
        }

        /// <summary>
        /// Without SignatureVersion the client signs version 1 and sends no version header. The
        /// payload joins four parts with colons: the verb, the endpoint without its version prefix,
        /// the query for GET or the body for POST, and the timestamp. The blank Status is left out
        /// of the query. Version 3 is refused in the constructor.
        /// </summary>
        [Fact]
        public async Task V1_SignsMethodEndpointQueryAndTimestamp()
        {
            var h = new FakeHandler(200, GatewayTests.Envelope("{}"));
            var c = GatewayTests.Client(h, new TalmeLiaOptions { BaseUrl = "https://gw.test", SecretKey = "key" });

            await c.ListTransactionsAsync(new ListTransactionsParams { FromDate = "2026-01-01", ToDate = "2026-01-31", Status = " " });
            string ts = h.Last.Headers["X-Timestamp"];
            Assert.Equal(Hmac("key", "GET:transactions:from_date=2026-01-01&page=1&per_page=10&to_date=2026-01-31:" + ts), h.Last.Headers["X-Signature"]);
            Assert.False(h.Last.Headers.ContainsKey("X-Signature-Version"));

            await c.CreatePaymentAsync(new PaymentParams { Amount = 10, OrderId = "o", CallbackUrl = "u", IdempotencyKey = "i" });
            Assert.Equal(Hmac("key", "POST:payments:" + h.Last.Body + ":" + h.Last.Headers["X-Timestamp"]), h.Last.Headers["X-Signature"]);

            Assert.Throws<ArgumentException>(() => new TalmeLiaClient("t", new TalmeLiaOptions { SignatureVersion = 3 }));
        }

        [Fact]
        public void PublicCalls_MatchTheDocumentedCanonicalForms()
        {
            byte[] body = Encoding.UTF8.GetBytes("{}");
            // The method is uppercased, and the path gains a leading slash and loses its trailing
            // one. The query loses its question mark and is sorted by key then value, so a=0
            // precedes a=1.
            string canonical = RequestSignature.CanonicalString("post", "v2/x/", "?b=2&a=1&a=0", "100", "n", body);
            Assert.Equal("IRDG-HMAC-SHA256-V2\nPOST\n/v2/x\na=0&a=1&b=2\n100\nn\n" + Sha256("{}"), canonical);
            Assert.Equal(Hmac("k", canonical), RequestSignature.Sign("k", "POST", "/v2/x", "b=2&a=1&a=0", "100", "n", body));

            // Headers takes the body before the timestamp and nonce, unlike Sign, so argument
            // order matters here.
            Dictionary<string, string> headers = RequestSignature.Headers("k", "POST", "/v2/x", "a=1", body, "100", "n");
            Assert.Equal(RequestSignature.Sign("k", "POST", "/v2/x", "a=1", "100", "n", body), headers["X-Signature"]);
            Assert.Equal("100", headers["X-Timestamp"]);

            // Keys are sorted, true becomes 1 and the null entry is dropped. A space becomes '+',
            // while '~' and é are percent-encoded, the latter as its UTF-8 bytes.
            var query = new Dictionary<string, object> { { "z", "a b~é" }, { "b", true }, { "n", null }, { "a", 1.5 } };
            Assert.Equal("a=1.5&b=1&z=a+b%7E%C3%A9", RequestSignature.PhpHttpBuildQuery(query));
            // For GET the query dictionary is used and the body text ignored, and the path loses
            // its leading /v1/, trailing slash and query string. For POST the raw body is used and
            // only the leading v2/ is stripped, keeping v1/x. The timestamp may be given as a long
            // or a string.
            Assert.Equal("GET:pay:a=1.5&b=1&z=a+b%7E%C3%A9:7", RequestSignature.V1SignaturePayload("get", "/v1/pay/?x=1", "ignored", query, 7));
            Assert.Equal("POST:v1/x:raw:7", RequestSignature.V1SignaturePayload("POST", "v2/v1/x", "raw", query, "7"));
            Assert.Equal(Hmac("k", "POST:pay:raw:7"), RequestSignature.SignRequestV1("k", "POST", "v2/pay", "raw", null, 7));
        }

        [Fact]
        public void CanonicalQueryAndPath_Normalise()
        {
            // Empty pairs are dropped before sorting.
            Assert.Equal("a=0&a=1&b=2", RequestSignature.CanonicalQuery("?b=2&a=1&&a=0&"));
            // %7e is decoded to '~', and a literal space and '+' both become %20. A key with no
            // '=' gets an empty value.
            Assert.Equal("q=a%20b&r=a%20b&s=a%20b&t=~&u=", RequestSignature.CanonicalQuery("t=%7e&s=a b&r=a+b&q=a%20b&u"));
            Assert.Equal("%C3%A9=%2F", RequestSignature.CanonicalQuery("é=/"));
            // The query part is cut off and the trailing slash removed. An empty or all-slash path
            // collapses to "/".
            Assert.Equal("/a/b", RequestSignature.CanonicalPath("a/b/?x=1"));
            Assert.Equal("/", RequestSignature.CanonicalPath(""));
            Assert.Equal("/", RequestSignature.CanonicalPath("//"));
            // Unlike the canonical query, PhpUrlencode writes '+' for spaces and encodes '~' and
            // '/', keeping '-', '_' and '.'.
            Assert.Equal("a+b%7E%2F-_.", RequestSignature.PhpUrlencode("a b~/-_."));
        }
    }
}
