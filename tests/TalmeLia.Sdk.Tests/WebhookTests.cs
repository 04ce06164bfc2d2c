/*
 * Checks webhook verification. The signature is a lowercase-hex HMAC-SHA256 over
 * "v2|timestamp|id|data", where data is the raw text of the body's data value. ParseWebhook
 * combines that check with header lookup, a timestamp age limit and JSON parsing into a
 * WebhookEvent. Fails fixes the tolerance at 300 seconds and the current time at 1000.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace TalmeLia.Sdk.Tests
{
    public class WebhookTests
    {
        private const string Secret = "whsec";
        /// <summary>
        /// The space after the comma is part of what is signed, so verification has to use the raw
        /// substring rather than re-serialised JSON.
        /// </summary>
        private const string Data = "{\"authority\":\"A1\", \"amount\":1500}";
        private const string Body = "{\"event\":\"payment.completed\",\"timestamp\":\"2026-12-01T10:00:00Z\",\"terminal_id\":42,\"data\":" + Data + "}";

        private static string Sign(string ts, string id, string data, string secret = Secret)
            => Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes("v2|" + ts + "|" + id + "|" + data))).ToLowerInvariant();

        /// <summary>
        /// A null timestamp or signature leaves that header out. The signature key is lower case,
        /// which exercises case-insensitive lookup.
        /// </summary>
        private static Dictionary<string, string> Headers(string ts, string sig, string id = "evt-1")
        {
            var h = new Dictionary<string, string> { { "X-Webhook-Id", id } };
            if (ts != null) h["X-Webhook-Timestamp"] = ts;
            if (sig != null) h["x-webhook-signature"] = sig;
            return h;
        }

        private static TalmeLiaException Fails(string body, Dictionary<string, string> headers, string secret = Secret)
            => Assert.Throws<TalmeLiaException>(() => WebhookSignature.ParseWebhook(body, headers, secret, 300, 1000));

        /// <summary>
        /// Hex case is ignored, while a different timestamp, a wrong secret or an empty secret
        /// fail. A null id is signed as empty. A non-object body is trimmed before signing, and a
        /// body with no data field is signed whole.
        /// </summary>
        [Fact]
        public void Verify_SignsVersionTimestampIdAndRawData()
        {
            string sig = Sign("1000", "evt-1", Data);
            Assert.True(WebhookSignature.Verify(Body, sig, Secret, 1000, "evt-1"));
            Assert.True(WebhookSignature.Verify(Body, sig.ToUpperInvariant(), Secret, 1000, "evt-1"));
            Assert.False(WebhookSignature.Verify(Body, sig, Secret, 1001, "evt-1"));
            Assert.False(WebhookSignature.Verify(Body, sig, "other", 1000, "evt-1"));
            Assert.False(WebhookSignature.Verify(Body, sig, "", 1000, "evt-1"));
            Assert.True(WebhookSignature.Verify(" [1,2] ", Sign("5", "", "[1,2]"), Secret, 5, null));
            string noData = "{\"event\":\"x\"}";
            Assert.True(WebhookSignature.Verify(noData, Sign("5", "e", noData), Secret, 5, "e"));
        }

        /// <summary>
        /// Now 1100 is 100 seconds after the timestamp, inside the 300-second limit. The overloads
        /// take string or byte[] bodies and single-valued, multi-valued or HttpHeaders collections,
        /// matching header names regardless of case. When the body has no event field,
        /// X-Webhook-Event supplies it.
        /// </summary>
        [Fact]
        public void ParseWebhook_AllOverloadsReturnTheEvent()
        {
            string sig = Sign("1000", "evt-1", Data);
            WebhookEvent ev = WebhookSignature.ParseWebhook(Body, Headers("1000", sig), Secret, 300, 1100);
            Assert.Equal("payment.completed", ev.Event);
            Assert.Equal("evt-1", ev.Id);
            Assert.Equal(42L, ev.TerminalId);
            Assert.Equal(1500L, ev.Data["amount"]);

            var multi = new Dictionary<string, string[]> { { "x-webhook-id", new[] { "evt-1" } }, { "X-Webhook-Timestamp", new[] { "1000" } }, { "X-Webhook-Signature", new[] { sig } } };
            Assert.Equal("A1", WebhookSignature.ParseWebhook(Body, multi, Secret, 300, 1000).Data["authority"]);
            Assert.Equal("A1", WebhookSignature.ParseWebhook(Encoding.UTF8.GetBytes(Body), multi, Secret, 300, 1000).Data["authority"]);
            Assert.Equal("A1", WebhookSignature.ParseWebhook(Encoding.UTF8.GetBytes(Body), Headers("1000", sig), Secret, 300, 1000).Data["authority"]);

            using var req = new HttpRequestMessage();
            foreach (var kv in Headers("1000", sig)) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            req.Headers.TryAddWithoutValidation("X-Webhook-Event", "from.header");
            string bare = "{\"data\":" + Data + "}";
            Assert.Equal("from.header", WebhookSignature.ParseWebhook(bare, req.Headers, Secret, 300, 1000).Event);
        }

        /// <summary>
        /// An empty secret is an input error. A non-numeric or missing timestamp is reported under
        /// the expired code with reason invalid. A missing signature gives reason missing, and a
        /// changed body or a different id gives mismatch.
        /// </summary>
        [Fact]
        public void ParseWebhook_RejectsEachBadInputWithItsReason()
        {
            string sig = Sign("1000", "evt-1", Data);

            Assert.Equal(ErrorKind.InvalidInput, Fails(Body, Headers("1000", sig), "").Code);
            var ts = Fails(Body, Headers("10a0", sig));
            Assert.Equal("WEBHOOK_TIMESTAMP_EXPIRED", ts.ErrorCode);
            Assert.Equal("invalid", ts.Details["reason"]);
            Assert.Equal("invalid", Fails(Body, Headers(null, sig)).Details["reason"]);
            var missing = Fails(Body, Headers("1000", null));
            Assert.Equal("WEBHOOK_SIGNATURE_INVALID", missing.ErrorCode);
            Assert.Equal("missing", missing.Details["reason"]);
            Assert.Equal("mismatch", Fails(Body.Replace("1500", "1"), Headers("1000", sig)).Details["reason"]);
            Assert.Equal("mismatch", Fails(Body, Headers("1000", sig, "evt-2")).Details["reason"]);

            // At now 1301 the age is 301, one past the tolerance, and it is reported as a long. A
            // tolerance of 0 turns the age check off, so a timestamp far in the past passes.
            var old = Assert.Throws<TalmeLiaException>(() => WebhookSignature.ParseWebhook(Body, Headers("1000", sig), Secret, 300, 1301));
            Assert.Equal("expired", old.Details["reason"]);
            Assert.Equal(301L, old.Details["age"]);
            Assert.NotNull(WebhookSignature.ParseWebhook(Body, Headers("1000", sig), Secret, 0, 999999));

            // The signature is valid here, so the failure comes from the body being a JSON array
            // rather than an object.
            string notJson = "[1]";
            Assert.Equal("WEBHOOK_PAYLOAD_INVALID", Fails(notJson, Headers("1000", Sign("1000", "evt-1", notJson))).ErrorCode);
        }
    }
}
