// Checkout against a gateway: create a payment, pay it as the payer would, verify it.
// Usage: dotnet run --project examples/Checkout -- <gateway URL> [signature key]
using System;
using System.Net.Http;
using System.Threading.Tasks;
using TalmeLia.Sdk;

namespace TalmeLia.Examples
{
    public static class Checkout
    {
        public static async Task<int> Main(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
            var client = new TalmeLiaClient("merchant-api-token", new TalmeLiaOptions
            {
                BaseUrl = baseUrl,
                SecretKey = args.Length > 1 ? args[1] : null,
                SignatureVersion = 2
            });

            const long amount = 150000;
            Transaction tx = await client.CreatePaymentAsync(new PaymentParams
            {
                Amount = amount,
                OrderId = "order-" + DateTime.UtcNow.Ticks,
                CallbackUrl = "https://shop.example/checkout/callback",
                Description = "خرید نمونه"
            }).ConfigureAwait(false);
            string paymentUrl = client.PaymentUrl(tx.Authority);

            // The payer pays on the payment page, which sends them back to the callback URL.
            using (var payer = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (HttpResponseMessage page = await payer.PostAsync(paymentUrl, null).ConfigureAwait(false))
            {
                Uri callback = page.Headers.Location;
                var query = System.Web.HttpUtility.ParseQueryString(callback == null ? string.Empty : callback.Query);
                if (query["Status"] != "OK")
                {
                    Console.Error.WriteLine("پرداخت انجام نشد: " + (int)page.StatusCode);
                    return 1;
                }

                // The shop checks the callback's authority against the order's, then verifies.
                Verification v = await client.VerifyForOrderAsync(tx.Authority, query["Authority"], amount).ConfigureAwait(false);

                Console.WriteLine("authority:   " + tx.Authority);
                Console.WriteLine("payment URL: " + paymentUrl);
                Console.WriteLine("ref_id:      " + v.RefId);
            }
            return 0;
        }
    }
}
