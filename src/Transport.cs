using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeLia.Sdk
{
    /// <summary>پاسخ خام HTTP (وضعیت + body + Retry-After).</summary>
    internal sealed class HttpResult
    {
        public int Status { get; set; }
        public JsonElement Json { get; set; }
        public string? Text { get; set; }
        public string? RetryAfter { get; set; }

        /// <summary>آیا body شی JSON بود.</summary>
        public bool IsObject => Json.ValueKind == JsonValueKind.Object;

        /// <summary>خطای typed.</summary>
        public TalmeLiaException ToError() => ErrorFactory.FromJson(Status, Json, RetryAfter);
    }

    /// <summary>
    /// لایهٔ انتقال HTTP مشترک: timeout مخصوص هر فراخوانی، User-Agent ثابت SDK،
    /// و تبدیل خطای شبکه/تایم‌اوت/لغو به <see cref="TalmeLiaException"/> از نوع ارتباطی.
    /// </summary>
    internal static class Transport
    {
        internal const string UserAgent = "TalmeLia-DotNet-SDK/" + TalmeLiaClient.SdkVersion;

        /// <summary>
        /// The shared client is never disposed. Callers that pass a handler get a new client each
        /// time, and that client is theirs to dispose.
        /// </summary>
        internal static readonly HttpClient Shared = new HttpClient();

        /// <summary>
        /// بدون handler، کلاینت مشترک <see cref="Shared"/> برگردانده می‌شود؛
        /// در غیر این صورت یک <see cref="HttpClient"/> تازه روی handler داده‌شده.
        /// </summary>
        internal static HttpClient Resolve(HttpMessageHandler? handler)
        {
            // A new HttpClient is built over the caller's handler without taking ownership of it,
            // so disposing the client leaves the handler's lifetime with whoever owns it.
            return handler == null ? Shared : new HttpClient(handler, disposeHandler: false);
        }

        /// <summary>هدرهای استاندارد SDK (Accept جیسون + User-Agent).</summary>
        internal static void AddStandardHeaders(HttpRequestMessage request)
        {
            // TryAddWithoutValidation skips header parsing, so the User-Agent string is sent
            // exactly as written.
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        }

        /// <summary>بدنهٔ JSON با کدگذاری UTF‑8.</summary>
        internal static StringContent JsonContent(string json)
            => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>
        /// ارسال با timeout مخصوص این فراخوانی: body خام به‌صورت string خوانده و به
        /// <see cref="JsonElement"/> تبدیل می‌شود؛ خطای شبکه/تایم‌اوت به‌صورت
        /// <c>TalmeLiaException</c> از نوع ارتباطی پرتاب می‌شود.
        /// </summary>
        internal static async Task<HttpResult> SendAsync(HttpClient http, HttpRequestMessage request, TimeSpan timeout)
        {
            string? retryAfter = null;
            int status;
            string? text;
            try
            {
                // The timeout covers both sending the request and reading the whole body. When it
                // expires, the cancellation is reported through the same communication error as
                // any other failure.
                using (var cts = new CancellationTokenSource(timeout))
                {
                    using (HttpResponseMessage response = await http.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        // Only the first Retry-After value is kept. It is stored as raw text, so
                        // it can be either seconds or an HTTP date.
                        if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string>? vals))
                        {
                            foreach (string v in vals)
                            {
                                retryAfter = v;
                                break;
                            }
                        }
                        text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure becomes a communication error with status 0. This includes
                // timeouts, DNS failures and a failed body read; the trailing true marks it as
                // retryable.
                throw new TalmeLiaException(string.IsNullOrEmpty(e.Message) ? "خطای شبکه در ارتباط با سرور."
                    : e.Message, ErrorKind.Communication, 0, null, true);
            }

            return new HttpResult
            {
                Status = status,
                Text = text,
                RetryAfter = retryAfter,
                Json = JsonUtil.ParseOrUndefined(text)
            };
        }
    }
}
