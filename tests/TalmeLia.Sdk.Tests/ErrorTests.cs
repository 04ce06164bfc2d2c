/*
 * Checks how TalmeLiaException.FromResponse maps each error body shape onto its properties: a
 * nested error envelope, a legacy statusCode with a message list, an OAuth error, a flat code with
 * blockers or signature fields, and unknown or non-JSON bodies. It also checks how Retry-After is
 * read, and how the HTTP clients turn transport failures, timeouts and unusable success replies
 * into the same exception. Each case passes a status and a raw body, then asserts which field wins
 * when several could supply the code, message or status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void FromResponse_Envelope()
        {
            // A text error.code fills ErrorCode and leaves the numeric Code at 0. The top-level
            // status_code -11 goes to StatusCode, details numbers arrive as long (100L), and
            // meta.request_id becomes RequestId.
            var e = TalmeLiaException.FromResponse(422,
                "{\"status_code\":-11,\"error\":{\"code\":\"AMOUNT_LOW\",\"message\":\"کم\",\"type\":\"validation\",\"details\":{\"min\":100}},\"meta\":{\"request_id\":\"rq-1\"}}");
            Assert.Equal("AMOUNT_LOW", e.ErrorCode);
            Assert.Equal(0, e.Code);
            Assert.Equal("کم", e.Message);
            Assert.Equal("validation", e.Type);
            Assert.Equal(100L, e.Details["min"]);
            Assert.Equal("rq-1", e.RequestId);
            Assert.Equal(-11, e.StatusCode);
            Assert.Equal(422, e.HttpStatus);
            Assert.NotNull(e.Body);

            // A numeric error.code fills Code. When there is no code at all, ErrorCode falls back
            // to the HTTP status written as text, "500".
            Assert.Equal(-9, TalmeLiaException.FromResponse(400, "{\"error\":{\"code\":-9}}").Code);
            Assert.Equal("500", TalmeLiaException.FromResponse(500, "{\"error\":{\"message\":\"x\"}}").ErrorCode);
        }

        [Fact]
        public void FromResponse_LegacyStatusCodeWithMessageList()
        {
            // With an HTTP status of 0, the body's statusCode 400 supplies both HttpStatus and
            // Code. The message list is joined into one message with the separator seen in the
            // expected value and also kept whole under Details["messages"], while the "error"
            // string becomes Type.
            var e = TalmeLiaException.FromResponse(0, "{\"statusCode\":400,\"message\":[\"a\",\"b\"],\"error\":\"Bad Request\"}");
            Assert.Equal("a، b", e.Message);
            Assert.Equal(400, e.Code);
            Assert.Equal(400, e.HttpStatus);
            Assert.Equal("Bad Request", e.Type);
            Assert.Equal(new List<string> { "a", "b" }, e.Details["messages"]);
        }

        [Fact]
        public void FromResponse_OAuthError()
        {
            // A string "error" is read as an OAuth error: it fills both OAuthError and ErrorCode,
            // error_description becomes the message, and error_uri is kept in Details.
            var e = TalmeLiaException.FromResponse(400, "{\"error\":\"invalid_grant\",\"error_description\":\"expired\",\"error_uri\":\"https://d\"}");
            Assert.Equal("invalid_grant", e.OAuthError);
            Assert.Equal("invalid_grant", e.ErrorCode);
            Assert.Equal("expired", e.Message);
            Assert.Equal("https://d", e.Details["error_uri"]);
        }

        [Fact]
        public void FromResponse_FlatTextCodeWithBlockers_AndFlatSignatureCode()
        {
            // The blockers array holds an object and the number 1, yet only one blocker results,
            // so entries that are not objects are skipped.
            var e = TalmeLiaException.FromResponse(409, "{\"code\":\"TERMINAL_NOT_READY\",\"message\":\"m\",\"blockers\":[{\"code\":\"TAX\",\"message\":\"t\",\"actionUrl\":\"https://fix\"},1]}");
            Assert.Equal("TERMINAL_NOT_READY", e.ErrorCode);
            var b = Assert.Single(e.Blockers);
            Assert.Equal("TAX", b.Code);
            Assert.Equal("https://fix", b.ActionUrl);

            // A flat numeric code fills Code and "status" fills StatusCode. The remaining fields
            // are copied into Details as long values.
            var s = TalmeLiaException.FromResponse(401, "{\"code\":-61,\"message\":\"bad sig\",\"status\":401,\"signature_version\":1,\"min_signature_version\":2}");
            Assert.Equal(-61, s.Code);
            Assert.Equal(401, s.StatusCode);
            Assert.Equal(1L, s.Details["signature_version"]);
            Assert.Equal(2L, s.Details["min_signature_version"]);
        }

        [Fact]
        public void FromResponse_UnknownShapeAndNonJson()
        {
            var u = TalmeLiaException.FromResponse(418, "{\"message\":\"teapot\",\"meta\":{\"request_id\":\"r2\"}}");
            // With no code anywhere, Code falls back to the HTTP status, 418. A bare status_code,
            // as in the next call, supplies Code itself (-3).
            Assert.Equal(418, u.Code);
            Assert.Equal("teapot", u.Message);
            Assert.Equal("r2", u.RequestId);
            Assert.Equal(-3, TalmeLiaException.FromResponse(400, "{\"status_code\":-3}").Code);

            // A body that is not JSON still yields an exception, with Code set to the HTTP status
            // and Body null.
            var n = TalmeLiaException.FromResponse(502, "<html>");
            Assert.Equal(502, n.Code);
            Assert.Null(n.Body);
        }

        [Fact]
        public void FromResponse_RetryAfterSecondsOrDate()
        {
            Assert.Equal(30, TalmeLiaException.FromResponse(429, "{}", "30").RetryAfter);
            // A delay too large for int is clamped to int.MaxValue rather than overflowing.
            Assert.Equal(int.MaxValue, TalmeLiaException.FromResponse(429, "{}", "99999999999999999999").RetryAfter);
            // An HTTP date is turned into the seconds left until then. The 88 to 91 window leaves
            // room for time passing and rounding between building the header and parsing it.
            int? fromDate = TalmeLiaException.FromResponse(429, "{}", DateTimeOffset.UtcNow.AddSeconds(90).ToString("r", CultureInfo.InvariantCulture)).RetryAfter;
            Assert.InRange(fromDate.Value, 88, 91);
            // A date in the past gives 0 rather than a negative delay, and text that is neither a
            // number nor a date gives null.
            Assert.Equal(0, TalmeLiaException.FromResponse(429, "{}", "Wed, 01 Jan 2020 00:00:00 GMT").RetryAfter);
            Assert.Null(TalmeLiaException.FromResponse(429, "{}", "soon").RetryAfter);
        }

        [Fact]
        public async Task Transport_FailuresBecomeTypedErrors()
        {
            var h = new FakeHandler { Throws = new HttpRequestException("no route") };
            // An HttpRequestException thrown by the handler becomes ErrorKind.Communication with
            // NetworkError set and HttpStatus 0, since no response arrived.
            var net = await Assert.ThrowsAsync<TalmeLiaException>(() => GatewayTests.Client(h).GetPaymentAsync("A1"));
            Assert.Equal(ErrorKind.Communication, net.Code);
            Assert.True(net.NetworkError);
            Assert.Equal(0, net.HttpStatus);

            // Four replies are used in order, one per DailyReportAsync call: an unreadable body,
            // an envelope carrying code 104, success true alongside an error object, and a 429
            // with a Retry-After header of "5".
            h = new FakeHandler(200, "not json")
                .Then(200, GatewayTests.Envelope("{}", 104, false))
                .Then(200, "{\"success\":true,\"error\":{\"code\":\"E1\"}}")
                .Then(429, "{\"error\":{\"code\":\"RATE\"}}", "5");
            var c = GatewayTests.Client(h);
            Assert.Equal(-31, (await Assert.ThrowsAsync<TalmeLiaException>(() => c.DailyReportAsync("d"))).Code);
            Assert.Equal(104, (await Assert.ThrowsAsync<TalmeLiaException>(() => c.DailyReportAsync("d"))).Code);
            // A reply marked success still throws when it carries an error object, and the error's
            // code is used.
            Assert.Equal("E1", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.DailyReportAsync("d"))).ErrorCode);
            var rate = await Assert.ThrowsAsync<TalmeLiaException>(() => c.DailyReportAsync("d"));
            Assert.Equal("RATE", rate.ErrorCode);
            Assert.Equal(5, rate.RetryAfter);
        }

        [Fact]
        public async Task Transport_TimeoutIsACommunicationError()
        {
            var slow = new SlowHandler();
            // A one-second timeout against a handler that waits thirty seconds, so the request is
            // cancelled and reported as a communication error with NetworkError set.
            var c = new TalmeLiaClient("t", new TalmeLiaOptions { BaseUrl = "https://gw.test", TimeoutSeconds = 1 }, slow);
            var e = await Assert.ThrowsAsync<TalmeLiaException>(() => c.HealthAsync());
            Assert.Equal(ErrorKind.Communication, e.Code);
            Assert.True(e.NetworkError);
        }

        private sealed class SlowHandler : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken ct)
            {
                // The delay observes the cancellation token, so the client's timeout ends it
                // instead of waiting out the full thirty seconds.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                return new HttpResponseMessage();
            }
        }
    }
}
