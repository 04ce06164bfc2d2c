/*
 * Replaces the network under an HttpClient. Each send is captured as a Sent record with its verb,
 * URI, headers and body text. It is then answered from a queue of canned responses that the
 * constructor seeds and Then extends. Tests inspect Requests or Last afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    /// <summary>One request as the library sent it.</summary>
    public sealed record Sent(string Method, Uri Uri, Dictionary<string, string> Headers, string Body);

    /// <summary>
    /// Records each request and answers with the queued status, body and Retry-After; the last
    /// answer repeats. With <see cref="Throws"/> set, every send fails with that exception.
    /// </summary>
    public sealed class FakeHandler : HttpMessageHandler
    {
        private readonly Queue<(int Status, string Body, string RetryAfter)> _answers = new();
        public List<Sent> Requests { get; } = new();
        public Exception Throws { get; set; }

        /// <summary>
        /// Seeding one answer here keeps the queue non-empty, so SendAsync can always peek.
        /// </summary>
        public FakeHandler(int status = 200, string body = "{}", string retryAfter = null) => Then(status, body, retryAfter);

        public FakeHandler Then(int status, string body, string retryAfter = null)
        {
            _answers.Enqueue((status, body, retryAfter));
            return this;
        }

        public Sent Last => Requests[^1];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request is recorded before Throws is checked, so failed sends are still listed.
            // Content headers live on request.Content and are not captured, and repeated header
            // values are joined with commas.
            string body = request.Content == null ? null : await request.Content.ReadAsStringAsync(ct);
            Requests.Add(new Sent(request.Method.Method, request.RequestUri,
                request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)), body));
            if (Throws != null) throw Throws;
            // Example: with answers x then y queued, the first send dequeues x and every later
            // send peeks y.
            var a = _answers.Count > 1 ? _answers.Dequeue() : _answers.Peek();
            var res = new HttpResponseMessage((HttpStatusCode)a.Status) { Content = new StringContent(a.Body ?? string.Empty) };
            if (a.RetryAfter != null) res.Headers.TryAddWithoutValidation("Retry-After", a.RetryAfter);
            return res;
        }
    }
}
