// Stand-in for the servers the SDK talks to: the payment gateway (API v2), its OAuth2/Connect
// server and the installments plug-in. It is not the service itself: it keeps its state in
// memory, computes each answer from what it was sent and what it holds, and forgets all of it
// when the process ends.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalmeLia.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            var gateway = new Gateway(app.Configuration["SignatureKey"]);
            gateway.Map(app);
            new Connect(app.Configuration).Map(app);
            new InstallmentsPlugin(gateway, Path.Combine(AppContext.BaseDirectory, "installments.json")).Map(app);
            app.Run();
        }
    }

    /// <summary>Helpers shared by the three stand-in servers.</summary>
    internal static class StandIn
    {
        private const string BodyKey = "standin.body";

        /// <summary>The base URL the caller reached, e.g. http://127.0.0.1:5080.</summary>
        internal static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;

        /// <summary>The raw body bytes, read once and kept for the handlers after a filter.</summary>
        internal static async Task<byte[]> BodyBytes(HttpContext ctx)
        {
            if (ctx.Items[BodyKey] is byte[] kept) return kept;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms).ConfigureAwait(false);
                byte[] bytes = ms.ToArray();
                ctx.Items[BodyKey] = bytes;
                return bytes;
            }
        }

        /// <summary>The JSON body; a missing or malformed one reads as an empty object.</summary>
        internal static async Task<JsonElement> Json(HttpContext ctx)
        {
            byte[] bytes = await BodyBytes(ctx).ConfigureAwait(false);
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(bytes.Length == 0 ? "{}"u8.ToArray() : bytes))
                    if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
            }
            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        internal static string Str(JsonElement e, string name)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out JsonElement v)) return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
        }

        internal static long? Long(JsonElement e, string name)
            => long.TryParse(Str(e, name), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long n) ? n : (long?)null;

        internal static bool Bool(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        internal static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        internal static string Now() => Iso(DateTime.UtcNow);

        internal static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The Bearer token of the request, or null.</summary>
        internal static string Bearer(HttpContext ctx)
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            string token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : string.Empty;
            return token.Length == 0 ? null : token;
        }
    }
}
