/*
 * Runs the installments client against FakeHandler. Mobile numbers are normalised to one local
 * form before use, and open installments are fetched by that mobile. Attaching a payment needs
 * exactly one of an authority or a transaction id. Rejected inputs must raise TalmeLiaException
 * without a request being recorded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    public class InstallmentsTests
    {
        /// <summary>
        /// The base URL already carries the full plugin path with a trailing slash, and endpoint
        /// names such as open are appended to it.
        /// </summary>
        private static InstallmentsClient Client(FakeHandler h)
            => new InstallmentsClient("tok", new InstallmentsOptions { BaseUrl = "https://inst.test/api/v1/plugin/installments/" }, h);

        /// <summary>
        /// Accepted forms cover the prefixes +98, 0098 and 98, the bare ten digits, non-ASCII
        /// digits, and separators such as spaces, dashes, dots and parentheses. All of them map to
        /// the same eleven-digit number. Null, empty, a number not starting with 09, too few
        /// digits, a stray letter and one digit too many are refused.
        /// </summary>
        [Fact]
        public void NormalizeMobile_AcceptsLocalForms()
        {
            foreach (string m in new[] { "09123456789", "+98 912-345-6789", "00989123456789", "989123456789", "9123456789", "۰۹۱۲۳۴۵۶۷۸۹", "(0912) 345.6789" })
                Assert.Equal("09123456789", InstallmentsClient.NormalizeMobile(m));
            foreach (string m in new[] { null, "", "0812345678", "+9891234567", "0912345678a", "091234567890" })
                Assert.Equal("mobile", Assert.Throws<TalmeLiaException>(() => InstallmentsClient.NormalizeMobile(m)).Details["field"]);
        }

        /// <summary>
        /// The second array element "x" is not an object and is skipped. Amounts stay as the
        /// strings sent, and the query carries the normalised mobile.
        /// </summary>
        [Fact]
        public async Task GetOpenInstallments_ParsesEachPlan()
        {
            var h = new FakeHandler(200, "{\"success\":true,\"data\":[{\"installmentId\":7,\"planNumber\":\"P-1\",\"sequence\":2,\"amount\":\"1500000.00\",\"payableAmount\":\"1525000.00\",\"status\":\"OVERDUE\",\"collectPenalty\":true},\"x\"]}");
            List<Installment> list = await Client(h).GetOpenInstallmentsAsync("+989123456789");

            Assert.Equal("https://inst.test/api/v1/plugin/installments/open?mobile=09123456789", h.Last.Uri.ToString());
            Assert.Equal("Bearer tok", h.Last.Headers["Authorization"]);
            Installment i = Assert.Single(list);
            Assert.Equal(7, i.InstallmentId);
            Assert.Equal("1525000.00", i.PayableAmount);
            Assert.True(i.CollectPenalty);
        }

        /// <summary>
        /// Four answers are consumed in order. The authority goes out as {"authority":"A1"}, while
        /// the transaction id " 55 " is trimmed and sent as a number. The second reply has no data,
        /// so InstallmentId 8 comes from the requested id. A 403 maps to FEATURE_DISABLED, and an
        /// HTTP 200 with success false throws with its code. The count snapshot confirms that both
        /// references, neither, a blank transaction id and a zero installment id all fail without
        /// sending.
        /// </summary>
        [Fact]
        public async Task Attach_ExactlyOneReference_And403IsFeatureDisabled()
        {
            var h = new FakeHandler(200, "{\"success\":true,\"data\":{\"id\":7,\"status\":\"PAID\"}}")
                .Then(200, "{\"success\":true}")
                .Then(403, "{\"message\":\"off\"}")
                .Then(200, "{\"success\":false,\"code\":\"AMOUNT_SHORT\"}");
            var c = Client(h);

            AttachResult r = await c.AttachInstallmentAsync(7, "A1");
            Assert.Equal("https://inst.test/api/v1/plugin/installments/7/attach", h.Last.Uri.ToString());
            Assert.Equal("{\"authority\":\"A1\"}", h.Last.Body);
            Assert.Equal("PAID", r.Status);
            Assert.True(r.Attached);

            Assert.Equal(8, (await c.AttachInstallmentAsync("8", null, " 55 ")).InstallmentId);
            Assert.Equal("{\"transactionId\":55}", h.Last.Body);

            var off = await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync(7, "A1"));
            Assert.Equal("FEATURE_DISABLED", off.ErrorCode);
            Assert.Equal(403, off.HttpStatus);
            Assert.Equal("AMOUNT_SHORT", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync(7, "A1"))).ErrorCode);

            int sent = h.Requests.Count;
            Assert.Equal("authority|transactionId", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync(7, "A1", 5))).Details["field"]);
            Assert.Equal("authority|transactionId", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync(7))).Details["field"]);
            Assert.Equal("authority|transactionId", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync("7", null, " "))).Details["field"]);
            Assert.Equal("installmentId", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.AttachInstallmentAsync(0, "A1"))).Details["field"]);
            Assert.Equal(sent, h.Requests.Count);
        }
    }
}
