/*
 * Runs the gateway client against FakeHandler. Each test queues canned envelopes and calls client
 * methods. It then checks both the returned model and the captured request: verb, URI, headers and
 * JSON body. Several tests also confirm that invalid arguments raise TalmeLiaException before
 * anything is sent, by asserting that the handler recorded no requests. The signing tests reuse
 * Client and Envelope.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    public class GatewayTests
    {
        /// <summary>
        /// Token "tok" surfaces as the header "Bearer tok". The default base URL ends with a slash
        /// while some tests pass one without, and both produce a single slash before the v2 path.
        /// </summary>
        internal static TalmeLiaClient Client(FakeHandler h, TalmeLiaOptions o = null)
            => new TalmeLiaClient("tok", o ?? new TalmeLiaOptions { BaseUrl = "https://gw.test/" }, h);

        /// <summary>
        /// Builds the response envelope the client unwraps. The data text is spliced in raw, so it
        /// must already be valid JSON. Envelope("{}") gives
        /// {"success":true,"status_code":200,"message":"m","data":{}}.
        /// </summary>
        internal static string Envelope(string data, int statusCode = 200, bool success = true)
            => "{\"success\":" + (success ? "true" : "false") + ",\"status_code\":" + statusCode
               + ",\"message\":\"m\",\"data\":" + data + "}";

        /// <summary>
        /// The params set no IdempotencyKey, yet a non-empty header is expected, so the client
        /// supplies one. Unset optional fields such as mobile stay out of the body. PaymentUrl
        /// percent-encodes the authority, turning "A 1" into A%201 under startpay.
        /// </summary>
        [Fact]
        public async Task CreatePayment_PostsBodyWithIdempotencyKey_AndBuildsPaymentUrl()
        {
            var h = new FakeHandler(200, Envelope("{\"transaction\":{\"authority\":\"A1\",\"status\":\"PENDING\",\"amount\":1500}}"));
            var c = Client(h);

            Transaction tx = await c.CreatePaymentAsync(new PaymentParams { Amount = 1500, OrderId = "o-1", CallbackUrl = "https://shop/cb", DirectVerify = true });

            Assert.Equal("A1", tx.Authority);
            Assert.Equal(1500, tx.Amount);
            Assert.Equal("POST", h.Last.Method);
            Assert.Equal("https://gw.test/v2/payments", h.Last.Uri.ToString());
            Assert.Equal("Bearer tok", h.Last.Headers["Authorization"]);
            Assert.False(string.IsNullOrEmpty(h.Last.Headers["Idempotency-Key"]));
            var body = JsonDocument.Parse(h.Last.Body).RootElement;
            Assert.Equal(1500, body.GetProperty("amount").GetInt64());
            Assert.Equal("o-1", body.GetProperty("order_id").GetString());
            Assert.True(body.GetProperty("direct_verify").GetBoolean());
            Assert.False(body.TryGetProperty("mobile", out _));
            Assert.Equal("https://gw.test/startpay/A%201", c.PaymentUrl("A 1"));
        }

        /// <summary>
        /// Each params object leaves out one of Amount, OrderId and CallbackUrl. Every case must
        /// fail with code -2 while the handler stays empty.
        /// </summary>
        [Fact]
        public async Task CreatePayment_RejectsMissingFieldsBeforeSending()
        {
            var h = new FakeHandler();
            var c = Client(h);
            foreach (var p in new[] { new PaymentParams { OrderId = "o", CallbackUrl = "u" }, new PaymentParams { Amount = 1, CallbackUrl = "u" }, new PaymentParams { Amount = 1, OrderId = "o" } })
                Assert.Equal(-2, (await Assert.ThrowsAsync<TalmeLiaException>(() => c.CreatePaymentAsync(p))).Code);
            Assert.Empty(h.Requests);
        }

        /// <summary>
        /// Completed needs both success true and status_code 200. The second envelope arrives with
        /// HTTP 200 but with success false and status_code 101. It comes back as a non-completed
        /// transaction carrying 101 rather than as an exception.
        /// </summary>
        [Fact]
        public async Task GetPayment_CompletedOnlyOnSuccessAnd200()
        {
            var h = new FakeHandler(200, Envelope("{\"transaction\":{\"authority\":\"A1\",\"status\":\"PAID\"}}"))
                .Then(200, Envelope("{\"transaction\":{\"authority\":\"A1\",\"status\":\"PENDING\"}}", 101, false));
            var c = Client(h);

            Transaction paid = await c.GetPaymentAsync("A1");
            Transaction pending = await c.GetPaymentAsync("A1");

            Assert.True(paid.Completed);
            Assert.Equal("PAID", paid.Status);
            Assert.False(pending.Completed);
            Assert.Equal(101, pending.StatusCode);
            Assert.Equal("https://gw.test/v2/payments/A1", h.Last.Uri.ToString());
        }

        /// <summary>
        /// The single queued answer repeats for all three calls. A sandbox base URL makes cancel a
        /// PUT and the plain base URL a POST. Sandbox = false turns the sandbox URL back to POST,
        /// so the explicit option wins. Passing force: true sends the body {"force":true}.
        /// </summary>
        [Fact]
        public async Task CancelPayment_PutOnSandbox_PostOnProduction()
        {
            var h = new FakeHandler(200, Envelope("{\"transaction\":{\"authority\":\"A1\"}}"));

            CancelResult r = await Client(h, new TalmeLiaOptions { BaseUrl = "https://sandbox.gw.test" }).CancelPaymentAsync("A1");
            Assert.Equal("PUT", h.Last.Method);
            Assert.Equal("https://sandbox.gw.test/v2/payments/A1/cancel", h.Last.Uri.ToString());
            Assert.True(r.Cancelled);
            Assert.Equal("A1", r.Authority);

            await Client(h).CancelPaymentAsync("A1", force: true);
            Assert.Equal("POST", h.Last.Method);
            Assert.Equal("{\"force\":true}", h.Last.Body);

            await Client(h, new TalmeLiaOptions { BaseUrl = "https://sandbox.gw.test", Sandbox = false }).CancelPaymentAsync("A1");
            Assert.Equal("POST", h.Last.Method);
        }

        /// <summary>
        /// The idempotency key is derived as "verify-" plus the authority, and the amount goes out
        /// as a JSON number. A string amount " 1500 " is trimmed and accepted. The mismatch case
        /// works from the gateway's reply: the reply still reports 1500, so asking for 2000 yields
        /// AMOUNT_MISMATCH with both values boxed as long.
        /// </summary>
        [Fact]
        public async Task Verify_ChecksReturnedAmount()
        {
            var h = new FakeHandler(200, Envelope("{\"verification\":{\"authority\":\"A1\",\"amount\":1500,\"ref_id\":\"R9\"}}"));
            var c = Client(h);

            Verification v = await c.VerifyAsync("A1", 1500);
            Assert.True(v.Verified);
            Assert.Equal("R9", v.RefId);
            Assert.Equal("verify-A1", h.Last.Headers["Idempotency-Key"]);
            Assert.Equal("{\"authority\":\"A1\",\"amount\":1500}", h.Last.Body);

            Assert.Equal(1500, (await c.VerifyAsync("A1", " 1500 ")).Amount);

            var mismatch = await Assert.ThrowsAsync<TalmeLiaException>(() => c.VerifyAsync("A1", 2000));
            Assert.Equal("AMOUNT_MISMATCH", mismatch.ErrorCode);
            Assert.Equal(2000L, mismatch.Details["expected"]);
            Assert.Equal(1500L, mismatch.Details["received"]);
        }

        /// <summary>
        /// "1500.0" is refused as an amount and a blank authority is refused. Two different
        /// authorities passed to VerifyForOrderAsync fail as AUTHORITY_MISMATCH. No request is
        /// recorded in any of these cases.
        /// </summary>
        [Fact]
        public async Task Verify_ValidatesInputBeforeSending()
        {
            var h = new FakeHandler();
            var c = Client(h);

            var bad = await Assert.ThrowsAsync<TalmeLiaException>(() => c.VerifyAsync("A1", "1500.0"));
            Assert.Equal(ErrorKind.InvalidInput, bad.Code);
            Assert.Equal("amount", bad.Details["field"]);
            Assert.Equal("authority", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.VerifyAsync(" ", 1))).Details["field"]);
            var cb = await Assert.ThrowsAsync<TalmeLiaException>(() => c.VerifyForOrderAsync("A1", "A2", 1500));
            Assert.Equal("AUTHORITY_MISMATCH", cb.ErrorCode);
            Assert.Empty(h.Requests);
        }

        /// <summary>
        /// The first call passes " A1 " against "A1" and succeeds, so the two authority arguments
        /// are compared after trimming. The second reply names OTHER as its authority, so the check
        /// also covers what the gateway returns, and Details["received"] holds that value.
        /// </summary>
        [Fact]
        public async Task VerifyForOrder_RequiresTheSameAuthorityBackFromTheGateway()
        {
            var h = new FakeHandler(200, Envelope("{\"verification\":{\"authority\":\"A1\",\"amount\":1500,\"ref_id\":\"R9\"}}"))
                .Then(200, Envelope("{\"verification\":{\"authority\":\"OTHER\",\"amount\":1500}}"));
            var c = Client(h);

            Assert.Equal("R9", (await c.VerifyForOrderAsync("A1", " A1 ", 1500)).RefId);
            var e = await Assert.ThrowsAsync<TalmeLiaException>(() => c.VerifyForOrderAsync("A1", "A1", 1500));
            Assert.Equal("AUTHORITY_MISMATCH", e.ErrorCode);
            Assert.Equal("OTHER", e.Details["received"]);
        }

        /// <summary>
        /// Four answers are consumed in order. An HTTP 200 envelope with success false comes back
        /// as an unverified result with status_code 102. A 422 carrying status_code 103 and a
        /// message is also returned rather than thrown. A 422 with an error object throws with that
        /// code and HttpStatus 422. A 422 with neither status_code nor error throws with "422" as
        /// its error code.
        /// </summary>
        [Fact]
        public async Task GetAndRetryVerification_ReportFailuresWithoutThrowing()
        {
            var h = new FakeHandler(200, Envelope("{\"verification\":{\"authority\":\"A1\",\"amount\":5}}", 102, false))
                .Then(422, "{\"success\":false,\"status_code\":103,\"message\":\"not paid\",\"data\":{}}")
                .Then(422, "{\"success\":false,\"status_code\":103,\"data\":{},\"error\":{\"code\":\"NOT_PAID\"}}")
                .Then(422, "{\"success\":false,\"data\":{}}");
            var c = Client(h);

            Verification got = await c.GetVerificationAsync("A1");
            Assert.False(got.Verified);
            Assert.Equal(102, got.StatusCode);
            Assert.Equal(5, got.Amount);

            Verification retry = await c.RetryVerificationAsync("A1");
            Assert.Equal("https://gw.test/v2/verifications/A1/retry", h.Last.Uri.ToString());
            Assert.False(retry.Verified);
            Assert.Equal(103, retry.StatusCode);
            Assert.Equal("not paid", retry.Message);

            var e = await Assert.ThrowsAsync<TalmeLiaException>(() => c.RetryVerificationAsync("A1"));
            Assert.Equal("NOT_PAID", e.ErrorCode);
            Assert.Equal(422, e.HttpStatus);
            Assert.Equal("422", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.RetryVerificationAsync("A1"))).ErrorCode);
        }

        /// <summary>
        /// The expected query lists keys alphabetically and adds page=1 and per_page=10 as
        /// defaults. The non-object entry 7 in the transactions array is dropped, leaving a single
        /// dictionary whose JSON numbers come back as long. Leaving out ToDate is rejected with
        /// field to_date.
        /// </summary>
        [Fact]
        public async Task Transactions_ListWithDefaultsAndGetOne()
        {
            var h = new FakeHandler(200, Envelope("{\"transactions\":[{\"authority\":\"A1\",\"amount\":10},7],\"pagination\":{\"current_page\":1,\"per_page\":10,\"total\":1,\"last_page\":1}}"))
                .Then(200, Envelope("{\"transaction\":{\"authority\":\"A1\",\"amount\":10}}"));
            var c = Client(h);

            TransactionList list = await c.ListTransactionsAsync(new ListTransactionsParams { FromDate = "2026-01-01", ToDate = "2026-01-31", Status = "PAID" });
            Assert.Equal("https://gw.test/v2/transactions?from_date=2026-01-01&page=1&per_page=10&status=PAID&to_date=2026-01-31", h.Last.Uri.ToString());
            Assert.Single(list.Transactions);
            Assert.Equal(10L, list.Transactions[0]["amount"]);
            Assert.Equal(1, list.Pagination.Total);

            Dictionary<string, object> one = await c.GetTransactionAsync("A1");
            Assert.Equal("A1", one["authority"]);
            Assert.Equal("https://gw.test/v2/transactions/A1", h.Last.Uri.ToString());

            var e = await Assert.ThrowsAsync<TalmeLiaException>(() => c.ListTransactionsAsync(new ListTransactionsParams { FromDate = "2026-01-01" }));
            Assert.Equal("to_date", e.Details["field"]);
        }

        /// <summary>
        /// One answer serves both calls. The date and month go out as query parameters, and JSON
        /// numbers are read as long.
        /// </summary>
        [Fact]
        public async Task Reports_SendDateAndMonth()
        {
            var h = new FakeHandler(200, Envelope("{\"count\":2,\"sum\":300}"));
            var c = Client(h);

            Assert.Equal(300L, (await c.DailyReportAsync("2026-01-05"))["sum"]);
            Assert.Equal("https://gw.test/v2/reports/daily?date=2026-01-05", h.Last.Uri.ToString());
            Assert.Equal(2L, (await c.MonthlyReportAsync("2026-01"))["count"]);
            Assert.Equal("https://gw.test/v2/reports/monthly?month=2026-01", h.Last.Uri.ToString());
        }

        /// <summary>
        /// Health is requested at the root path, outside v2. It carries neither Authorization nor
        /// X-Signature even though a SecretKey is set. A 503 whose body is JSON is returned as a
        /// not-Ok status with HttpStatus 503, while a 500 with a non-JSON body throws.
        /// </summary>
        [Fact]
        public async Task Health_503WithJsonIsAnAnswer_OtherFailuresThrow()
        {
            var h = new FakeHandler(200, "{\"status\":\"ok\",\"version\":\"2.1\"}")
                .Then(503, "{\"status\":\"degraded\"}")
                .Then(500, "oops");
            var c = Client(h, new TalmeLiaOptions { BaseUrl = "https://gw.test", SecretKey = "k" });

            HealthStatus ok = await c.HealthAsync();
            Assert.True(ok.Ok);
            Assert.Equal("2.1", ok.Version);
            Assert.Equal("https://gw.test/health", h.Last.Uri.ToString());
            Assert.False(h.Last.Headers.ContainsKey("Authorization"));
            Assert.False(h.Last.Headers.ContainsKey("X-Signature"));

            HealthStatus down = await c.HealthAsync();
            Assert.False(down.Ok);
            Assert.Equal(503, down.HttpStatus);
            Assert.Equal("degraded", down.Status);

            Assert.Equal(500, (await Assert.ThrowsAsync<TalmeLiaException>(() => c.HealthAsync())).HttpStatus);
        }

        /// <summary>
        /// The numeric webhook id 12 is surfaced as the string "12", and unsubscribe sends it back
        /// as a JSON number. Event names come from the keys of the events object, in document
        /// order. An empty Events array fails with field events, and the request count of three
        /// shows that this call was never sent.
        /// </summary>
        [Fact]
        public async Task Webhooks_SubscribeUnsubscribeAndListEvents()
        {
            var h = new FakeHandler(201, Envelope("{\"webhook\":{\"id\":12,\"url\":\"https://shop/wh\",\"events\":[\"payment.completed\"],\"secret\":\"s\",\"is_active\":true}}", 201))
                .Then(200, Envelope("{}"))
                .Then(200, Envelope("{\"events\":{\"payment.created\":\"d1\",\"refund.completed\":\"d2\"},\"webhook_requirements\":{\"timeout\":10}}"));
            var c = Client(h);

            WebhookSubscription sub = await c.SubscribeWebhookAsync(new SubscribeWebhookParams { Url = "https://shop/wh", Events = new[] { "payment.completed" } });
            Assert.True(sub.Created);
            Assert.Equal("12", sub.Id);
            Assert.Equal(new[] { "payment.completed" }, sub.Events);
            Assert.True(sub.IsActive);

            UnsubscribeResult un = await c.UnsubscribeWebhookAsync(12);
            Assert.True(un.Removed);
            Assert.Equal("{\"webhook_id\":12}", h.Last.Body);

            WebhookEventsResult ev = await c.WebhookEventsAsync();
            Assert.Equal(new[] { "payment.created", "refund.completed" }, ev.Names);
            Assert.Equal(10L, ev.WebhookRequirements["timeout"]);

            Assert.Equal("events", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.SubscribeWebhookAsync(new SubscribeWebhookParams { Url = "u", Events = new string[0] }))).Details["field"]);
            Assert.Equal(3, h.Requests.Count);
        }

        /// <summary>
        /// Only plain positive decimal integers pass as string ids. Zero, a sign, exponent form,
        /// trailing letters and a 20-digit value beyond the range of long are all refused. The
        /// numeric overloads given 0 or -3 are refused as well.
        /// </summary>
        [Fact]
        public async Task PositiveIds_RejectZeroSignsAndText()
        {
            var h = new FakeHandler();
            var c = Client(h);
            foreach (string id in new[] { "0", "-1", "+5", "1e3", "12a", "99999999999999999999" })
                Assert.Equal("webhook_id", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.UnsubscribeWebhookAsync(id))).Details["field"]);
            Assert.Equal(-2, (await Assert.ThrowsAsync<TalmeLiaException>(() => c.UnsubscribeWebhookAsync(0L))).Code);
            Assert.Equal("refund_id", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.ProcessRefundAsync(-3L))).Details["field"]);
            Assert.Empty(h.Requests);
        }

        /// <summary>
        /// A caller-supplied IdempotencyKey goes into the header and stays out of the body, which
        /// holds only authority and reason. A 202 reply, even with success false, is returned with
        /// pending true and processed false. A 200 reply gives the opposite flags plus the status.
        /// The id " 5 " is trimmed before use.
        /// </summary>
        [Fact]
        public async Task Refunds_CreateAndProcess_202IsPending()
        {
            var h = new FakeHandler(201, Envelope("{\"refund\":{\"id\":5,\"amount\":700,\"status\":\"PENDING\"}}", 201))
                .Then(202, Envelope("{\"id\":5,\"status\":\"PENDING\"}", 202, false))
                .Then(200, Envelope("{\"id\":5,\"status\":\"COMPLETED\"}"));
            var c = Client(h);

            Dictionary<string, object> refund = await c.RefundAsync(new RefundParams { Authority = "A1", Reason = "r", IdempotencyKey = "k1" });
            Assert.Equal(5L, refund["id"]);
            Assert.Equal("k1", h.Last.Headers["Idempotency-Key"]);
            Assert.Equal("{\"authority\":\"A1\",\"reason\":\"r\"}", h.Last.Body);

            Dictionary<string, object> queued = await c.ProcessRefundAsync(5);
            Assert.Equal("https://gw.test/v2/refunds/5/process", h.Last.Uri.ToString());
            Assert.Equal(true, queued["pending"]);
            Assert.Equal(false, queued["processed"]);

            Dictionary<string, object> done = await c.ProcessRefundAsync(" 5 ");
            Assert.Equal(false, done["pending"]);
            Assert.Equal(true, done["processed"]);
            Assert.Equal("COMPLETED", done["status"]);
        }
    }
}
