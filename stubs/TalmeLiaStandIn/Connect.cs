// Stand-in for the OAuth2 "Connect" server and its merchant API; not the service itself. The
// sign-in and consent of the merchant are not rebuilt: /oauth/authorize consents at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using TalmeLia.Sdk;

namespace TalmeLia.StandIn
{
    internal sealed class Connect
    {
        private sealed class Grant
        {
            public string Challenge { get; set; }
            public string RedirectUri { get; set; }
            public string Scope { get; set; }
        }

        private sealed class Terminal
        {
            public string Id { get; set; }
            public string Domain { get; set; }
            public string StoreName { get; set; }
            public string TaxPayerCode { get; set; }
            public string UpdatedAt { get; set; }
            public string ApiToken { get; set; }
            public string SignatureKey { get; set; }
            public string IssuedAt { get; set; }
        }

        private const int TokenLifetimeSeconds = 3600;

        private readonly object _lock = new object();
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        private readonly string _merchantId;
        private readonly RSA _rsa = RSA.Create(2048);
        private readonly string _kid = StandIn.RandomHex(8);
        private readonly Dictionary<string, Grant> _codes = new Dictionary<string, Grant>();
        private readonly Dictionary<string, (string Scope, DateTime Expires)> _accessTokens = new Dictionary<string, (string, DateTime)>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly List<Terminal> _terminals = new List<Terminal>();
        private readonly Dictionary<string, Terminal> _terminalKeys = new Dictionary<string, Terminal>();

        internal Connect(IConfiguration config)
        {
            _clientId = config["ClientId"];
            _clientSecret = config["ClientSecret"];
            _redirectUri = config["RedirectUri"];
            _merchantId = config["MerchantId"];
        }

        internal void Map(WebApplication app)
        {
            app.MapGet("/oauth/authorize", Authorize);
            app.MapPost("/api/v1/oauth/token", (Delegate)Token);
            app.MapPost("/api/v1/oauth/revoke", (Delegate)(async (HttpContext ctx) =>
            {
                IFormCollection form = await ctx.Request.ReadFormAsync().ConfigureAwait(false);
                if (!ClientAuthenticated(ctx, form)) return OAuthError(401, "invalid_client");
                lock (_lock)
                {
                    string token = form["token"].ToString();
                    _accessTokens.Remove(token);
                    _refreshTokens.Remove(token);
                }
                return Results.Json(new { revoked = true });
            }));
            app.MapGet("/api/v1/oauth/jwks.json", () =>
            {
                RSAParameters p = _rsa.ExportParameters(false);
                return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _kid, n = Base64Url(p.Modulus), e = Base64Url(p.Exponent) } } });
            });

            app.MapGet("/api/v1/connect/me", (HttpContext ctx) => WithToken(ctx, scope =>
                Results.Json(new { sub = _merchantId, clientId = _clientId, scope, terminals = _terminals.Count })));
            app.MapPost("/api/v1/connect/terminals", (Delegate)CreateTerminal);
            app.MapGet("/api/v1/connect/terminals/{id}", (HttpContext ctx, string id) => WithToken(ctx, _ => WithTerminal(id, t => Results.Json(TerminalJson(t, StandIn.BaseUrl(ctx))))));
            app.MapPost("/api/v1/connect/terminals/{id}/credentials", Credentials);
        }

        // ------------------------------------------------------------ OAuth2

        private IResult Authorize(HttpContext ctx)
        {
            IQueryCollection q = ctx.Request.Query;
            string redirect = q["redirect_uri"].ToString();
            // An unknown client or redirect is never redirected to.
            if (q["client_id"].ToString() != _clientId || redirect != _redirectUri)
                return OAuthError(400, "invalid_request", "client_id یا redirect_uri ثبت نشده است.");
            string state = q["state"].ToString();
            string iss = StandIn.BaseUrl(ctx);
            string challenge = q["code_challenge"].ToString();
            string sep = redirect.Contains('?') ? "&" : "?";
            if (q["response_type"].ToString() != "code" || q["code_challenge_method"].ToString() != "S256" || challenge.Length == 0)
                return Results.Redirect(redirect + sep + "error=invalid_request&state=" + Uri.EscapeDataString(state) + "&iss=" + Uri.EscapeDataString(iss));
            // Codes here never expire and are dropped only when redeemed. An OAuth2 server expires
            // an authorization code shortly after it is issued.
            string code = StandIn.RandomHex(24);
            lock (_lock)
                _codes[code] = new Grant { Challenge = challenge, RedirectUri = redirect, Scope = q["scope"].ToString() };
            return Results.Redirect(redirect + sep + "code=" + code + "&state=" + Uri.EscapeDataString(state) + "&iss=" + Uri.EscapeDataString(iss));
        }

        private async Task<IResult> Token(HttpContext ctx)
        {
            IFormCollection form = await ctx.Request.ReadFormAsync().ConfigureAwait(false);
            if (!ClientAuthenticated(ctx, form)) return OAuthError(401, "invalid_client");
            string scope;
            string refresh;
            lock (_lock)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        string code = form["code"].ToString();
                        // The code is used up by any attempt, right or wrong.
                        if (!_codes.Remove(code, out Grant g) || g.RedirectUri != form["redirect_uri"].ToString()
                            || ConnectClient.PkceChallenge(form["code_verifier"].ToString()) != g.Challenge)
                            return OAuthError(400, "invalid_grant", "code، redirect_uri یا code_verifier معتبر نیست.");
                        scope = g.Scope;
                        refresh = StandIn.RandomHex(32);
                        _refreshTokens[refresh] = scope;
                        break;
                    case "refresh_token":
                        refresh = form["refresh_token"].ToString();
                        if (!_refreshTokens.TryGetValue(refresh, out scope))
                            return OAuthError(400, "invalid_grant", "refresh_token معتبر نیست.");
                        // Here the new access token takes any scope sent, unchecked. In OAuth2 a
                        // refresh may ask only for scope within what was originally granted.
                        if (form["scope"].ToString().Length > 0) scope = form["scope"].ToString();
                        break;
                    default:
                        return OAuthError(400, "unsupported_grant_type");
                }
                string access = StandIn.RandomHex(32);
                _accessTokens[access] = (scope, DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
                return Results.Json(new
                {
                    access_token = access,
                    token_type = "Bearer",
                    expires_in = TokenLifetimeSeconds,
                    refresh_token = refresh,
                    scope,
                    sub = _merchantId
                });
            }
        }

        /// <summary>client_secret_basic (form-encoded id:secret) or client_secret_post.</summary>
        private bool ClientAuthenticated(HttpContext ctx, IFormCollection form)
        {
            string id = form["client_id"].ToString();
            string secret = form["client_secret"].ToString();
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Basic ", StringComparison.Ordinal))
            {
                try
                {
                    string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                    int colon = pair.IndexOf(':');
                    id = colon < 0 ? pair : WebUtility.UrlDecode(pair.Substring(0, colon));
                    secret = colon < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(colon + 1));
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            return id == _clientId && secret.Length > 0 && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(_clientSecret));
        }

        private static IResult OAuthError(int status, string error, string description = null)
            => Results.Json(description == null ? (object)new { error } : new { error, error_description = description }, statusCode: status);

        private IResult WithToken(HttpContext ctx, Func<string, IResult> action)
        {
            string token = StandIn.Bearer(ctx) ?? string.Empty;
            lock (_lock)
            {
                if (!_accessTokens.TryGetValue(token, out var t) || t.Expires < DateTime.UtcNow)
                    return OAuthError(401, "invalid_token", "توکن دسترسی معتبر یا زنده نیست.");
                return action(t.Scope);
            }
        }

        // ------------------------------------------------------------ terminals

        private async Task<IResult> CreateTerminal(HttpContext ctx)
        {
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            return WithToken(ctx, _ =>
            {
                string domain = StandIn.Str(b, "domain");
                string storeName = StandIn.Str(b, "storeName");
                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(storeName))
                    return Flat(400, "VALIDATION_ERROR", "domain و storeName الزامی‌اند.");
                string key = StandIn.Str(b, "idempotencyKey") ?? string.Empty;
                if (key.Length > 0 && _terminalKeys.TryGetValue(key, out Terminal seen))
                    return Results.Json(TerminalJson(seen, StandIn.BaseUrl(ctx)));
                var t = new Terminal
                {
                    Id = "T" + (_terminals.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Domain = domain,
                    StoreName = storeName,
                    TaxPayerCode = StandIn.Str(b, "taxPayerCode"),
                    UpdatedAt = StandIn.Now()
                };
                _terminals.Add(t);
                if (key.Length > 0) _terminalKeys[key] = t;
                return Results.Json(TerminalJson(t, StandIn.BaseUrl(ctx)), statusCode: 201);
            });
        }

        private async Task<IResult> Credentials(HttpContext ctx, string id)
        {
            JsonElement b = await StandIn.Json(ctx).ConfigureAwait(false);
            return WithToken(ctx, _ => WithTerminal(id, t =>
            {
                List<Dictionary<string, object>> blockers = Blockers(t, StandIn.BaseUrl(ctx));
                if (blockers.Count > 0)
                    return Results.Json(new { code = "TERMINAL_NOT_READY", message = "ترمینال هنوز فعال نشده است.", blockers }, statusCode: 409);
                bool rotated = t.ApiToken != null;
                if (rotated && !StandIn.Bool(b, "rotateIfExists"))
                    return Flat(409, "CREDENTIALS_EXIST", "اعتبارنامه قبلاً صادر شده است؛ برای صدور دوباره rotateIfExists را بفرستید.");
                t.ApiToken = StandIn.RandomHex(32);
                t.SignatureKey = StandIn.RandomHex(32);
                t.IssuedAt = StandIn.Now();
                var answer = new Dictionary<string, object>
                {
                    { "apiToken", t.ApiToken },
                    { "apiTokenFingerprint", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(t.ApiToken))).Substring(0, 16).ToLowerInvariant() },
                    { "issuedAt", t.IssuedAt },
                    { "rotated", rotated }
                };
                if (StandIn.Bool(b, "withSignatureKey")) answer["signatureKey"] = t.SignatureKey;
                if (rotated) answer["previousTokenExpiresAt"] = StandIn.Iso(DateTime.UtcNow.AddHours(24));
                return Results.Json(answer);
            }));
        }

        private IResult WithTerminal(string id, Func<Terminal, IResult> action)
        {
            Terminal t = _terminals.FirstOrDefault(x => x.Id == id);
            return t == null ? Flat(404, "TERMINAL_NOT_FOUND", "ترمینال یافت نشد.") : action(t);
        }

        private static IResult Flat(int status, string code, string message)
            => Results.Json(new { code, message }, statusCode: status);

        private static List<Dictionary<string, object>> Blockers(Terminal t, string baseUrl)
        {
            var list = new List<Dictionary<string, object>>();
            if (string.IsNullOrEmpty(t.TaxPayerCode))
                list.Add(new Dictionary<string, object>
                {
                    { "code", "TAX_PAYER_CODE_REQUIRED" },
                    { "message", "کد اقتصادی (taxPayerCode) ترمینال ثبت نشده است." },
                    { "actionUrl", baseUrl + "/panel/terminals/" + t.Id + "/tax" }
                });
            return list;
        }

        private static Dictionary<string, object> TerminalJson(Terminal t, string baseUrl)
        {
            List<Dictionary<string, object>> blockers = Blockers(t, baseUrl);
            return new Dictionary<string, object>
            {
                { "terminalId", t.Id },
                { "status", blockers.Count == 0 ? "ACTIVE" : "PENDING" },
                { "message", blockers.Count == 0 ? "ترمینال فعال است." : "ترمینال در انتظار رفع موانع است." },
                { "domain", t.Domain },
                { "storeName", t.StoreName },
                { "updatedAt", t.UpdatedAt },
                { "blockers", blockers }
            };
        }

        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
