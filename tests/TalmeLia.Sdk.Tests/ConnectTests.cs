/*
 * Exercises the OAuth2/Connect client against a FakeHandler that keeps the requests it receives
 * and answers with replies queued through Then, so each test can check what the client sent (URL,
 * form or JSON body, Authorization header) and how it read the answer. The shared factory sets up
 * a configured issuer with a trailing slash, an authorize endpoint that already carries a query,
 * and a client id and secret with characters that must be escaped, so the encoding and joining
 * rules show up directly in the expected strings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TalmeLia.Sdk.Tests
{
    public class ConnectTests
    {
        /// <summary>
        /// The id "app:1" and secret "s e/c" contain a colon, a space and a slash on purpose, and
        /// authMethod null leaves the client on its default method, which the token test shows is a
        /// Basic header.
        /// </summary>
        private static ConnectClient Client(FakeHandler h = null, string authMethod = null)
            => new ConnectClient(new ConnectOptions
            {
                ClientId = "app:1",
                ClientSecret = "s e/c",
                RedirectUri = "https://shop/cb",
                Issuer = "https://id.test/",
                AuthorizeEndpoint = "https://panel.test/oauth/authorize?lang=fa",
                AuthMethod = authMethod
            }, h ?? new FakeHandler());

        [Fact]
        public void Authorization_PkceAndUrl()
        {
            string verifier = "dBjftJeZ4CVP-mJ92K1ZZ3s5mUFw0QHeHmU8p7sGBw4";
            // Computes the expected challenge by hand as SHA-256 over the ASCII verifier, Base64
            // with the padding stripped, and '+' and '/' swapped for '-' and '_', so PkceChallenge
            // is checked against an independent derivation.
            string expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(expected, ConnectClient.PkceChallenge(verifier));

            var c = Client();
            PkceParams p = c.CreatePkce();
            // 43 characters is the shortest verifier PKCE permits.
            Assert.Equal(43, p.CodeVerifier.Length);
            Assert.Equal(ConnectClient.PkceChallenge(p.CodeVerifier), p.CodeChallenge);
            Assert.Equal("S256", p.CodeChallengeMethod);
            // Two CreatePkce calls must give different states, so the state is fresh on each call.
            Assert.NotEqual(p.State, c.CreatePkce().State);

            Assert.Equal("https://panel.test/oauth/authorize?lang=fa&response_type=code&client_id=app%3A1&redirect_uri=https%3A%2F%2Fshop%2Fcb&scope=terminals+profile&state=st&code_challenge=ch&code_challenge_method=S256",
                c.AuthorizationUrl(new[] { "terminals", "profile" }, "st", "ch"));
            // A blank scope and an empty challenge are both rejected before any URL is built, and
            // Details["field"] names the argument that failed.
            Assert.Equal("scope", Assert.Throws<TalmeLiaException>(() => c.AuthorizationUrl(" ", "st", "ch")).Details["field"]);
            Assert.Equal("codeChallenge", Assert.Throws<TalmeLiaException>(() => c.AuthorizationUrl("a", "st", "")).Details["field"]);
        }

        [Fact]
        public void ValidateCallback_ChecksStateIssuerErrorAndCode()
        {
            var c = Client();
            CallbackResult ok = c.ValidateCallback("https://shop/cb?code=c%2B1&state=st&iss=https%3A%2F%2Fid.test#frag", "st");
            Assert.Equal("c+1", ok.Code);
            // The same code sent raw as "c+1" inside a Uri decodes to "c 1", because "+" is read
            // as a space in a query.
            Assert.Equal("c 1", c.ValidateCallback(new Uri("https://shop/cb?code=c+1&state=st&iss=https://id.test"), "st").Code);
            // The dictionary form takes its values as given, with no decoding.
            Assert.Equal("c1", c.ValidateCallback(new Dictionary<string, string> { { "code", "c1" }, { "state", "st" }, { "iss", "https://id.test" } }, "st").Code);

            // The state is checked first: this reply carries an OAuth error but the wrong state,
            // and it still throws STATE_MISMATCH rather than the OAuth error.
            Assert.Equal("STATE_MISMATCH", Assert.Throws<TalmeLiaException>(() => c.ValidateCallback("error=access_denied&state=other&iss=https://id.test", "st")).ErrorCode);
            // An empty expected state never matches, even when the returned state is also empty.
            Assert.Equal("STATE_MISMATCH", Assert.Throws<TalmeLiaException>(() => c.ValidateCallback("code=c&state=", "")).ErrorCode);
            Assert.Equal("STATE_MISMATCH", Assert.Throws<TalmeLiaException>(() => c.ValidateCallback((Uri)null, "st")).ErrorCode);
            var iss = Assert.Throws<TalmeLiaException>(() => c.ValidateCallback("code=c&state=st&iss=https://id.test/", "st"));
            Assert.Equal("ISSUER_MISMATCH", iss.ErrorCode);
            Assert.Equal("https://id.test", iss.Details["expected"]);
            // With state and issuer valid, an error reply becomes OAuthError, and
            // error_description becomes the exception message.
            var denied = Assert.Throws<TalmeLiaException>(() => c.ValidateCallback("error=access_denied&error_description=no&state=st&iss=https://id.test", "st"));
            Assert.Equal("access_denied", denied.OAuthError);
            Assert.Equal("no", denied.Message);
            // A bare "code" key with no value counts as missing.
            Assert.Equal("MISSING_CODE", Assert.Throws<TalmeLiaException>(() => c.ValidateCallback("code&state=st&iss=https://id.test", "st")).ErrorCode);
        }

        [Fact]
        public async Task Tokens_ExchangeRefreshRevokeAndJwks()
        {
            // One canned token reply serves the exchange and both refresh calls; only the recorded
            // requests differ between them.
            var h = new FakeHandler(200, "{\"access_token\":\"at\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"rt\",\"scope\":\"terminals\",\"sub\":\"m-1\"}");
            var c = Client(h);

            TokenResponse t = await c.ExchangeCodeAsync("code1", "ver");
            Assert.Equal("at", t.AccessToken);
            Assert.Equal(3600, t.ExpiresIn);
            Assert.Equal("m-1", t.Sub);
            // The token endpoint is the issuer joined to api/v1/oauth/token with a single slash,
            // even though the issuer ends in one.
            Assert.Equal("https://id.test/api/v1/oauth/token", h.Last.Uri.ToString());
            Assert.Equal("grant_type=authorization_code&code=code1&redirect_uri=https%3A%2F%2Fshop%2Fcb&code_verifier=ver", h.Last.Body);
            Assert.Equal(c.BasicAuthHeader(), h.Last.Headers["Authorization"]);
            // Under Basic auth the id and secret are form-encoded first ("app%3A1" and "s+e%2Fc"),
            // then joined by ":" and Base64-encoded as UTF-8.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("app%3A1:s+e%2Fc")), c.BasicAuthHeader());

            await c.RefreshTokenAsync("rt", new[] { "a", "b" });
            // A scope list is joined with "+", while a blank scope string leaves the scope
            // parameter out entirely, as the next call shows.
            Assert.Equal("grant_type=refresh_token&refresh_token=rt&scope=a+b", h.Last.Body);
            await c.RefreshTokenAsync("rt", " ");
            Assert.Equal("grant_type=refresh_token&refresh_token=rt", h.Last.Body);

            var post = new FakeHandler(200, "{}");
            // With AuthMethodPost the credentials go into the form body instead, with the same
            // encoding and no Authorization header. A 200 reply to revoke yields true.
            Assert.True(await Client(post, ConnectClient.AuthMethodPost).RevokeTokenAsync("at"));
            Assert.Equal("https://id.test/api/v1/oauth/revoke", post.Last.Uri.ToString());
            Assert.Equal("token=at&client_id=app%3A1&client_secret=s+e%2Fc", post.Last.Body);
            Assert.False(post.Last.Headers.ContainsKey("Authorization"));

            var jwks = new FakeHandler(200, "{\"keys\":[{\"kty\":\"RSA\"}]}");
            // The JWKS request carries no client authentication, and its "keys" array comes back
            // as a List<object>.
            Assert.Single((List<object>)(await Client(jwks).JwksAsync())["keys"]);
            Assert.False(jwks.Last.Headers.ContainsKey("Authorization"));

            var bad = new FakeHandler(401, "{\"error\":\"invalid_client\"}");
            // A 401 with an OAuth error body surfaces as OAuthError. An auth method outside the
            // supported ones fails when the client is constructed.
            Assert.Equal("invalid_client", (await Assert.ThrowsAsync<TalmeLiaException>(() => Client(bad).ExchangeCodeAsync("c", "v"))).OAuthError);
            Assert.Throws<TalmeLiaException>(() => Client(authMethod: "private_key_jwt"));
        }

        [Fact]
        public async Task MerchantApi_MeTerminalsAndCredentialBlockers()
        {
            // Five replies are queued in the order of the calls below (me, create, get, blocked
            // credentials, credentials). A sixth call would find none left.
            var h = new FakeHandler(200, "{\"sub\":\"m-1\",\"name\":\"shop\"}")
                .Then(201, "{\"terminalId\":\"T1\",\"status\":\"PENDING\",\"domain\":\"shop.ir\",\"blockers\":[{\"code\":\"TAX\",\"message\":\"m\",\"actionUrl\":\"https://fix\"}]}")
                .Then(200, "{\"terminalId\":\"T1\",\"status\":\"ACTIVE\",\"blockers\":[]}")
                .Then(409, "{\"code\":\"TERMINAL_NOT_READY\",\"message\":\"m\",\"blockers\":[{\"code\":\"TAX\"}]}")
                .Then(200, "{\"apiToken\":\"tok\",\"apiTokenFingerprint\":\"fp\",\"signatureKey\":\"sk\",\"rotated\":true}");
            var c = Client(h);

            Assert.Equal("shop", (await c.MeAsync("at"))["name"]);
            // Merchant API calls authenticate with the merchant's access token as a Bearer header,
            // not with the client credentials.
            Assert.Equal("Bearer at", h.Last.Headers["Authorization"]);
            Assert.Equal("https://id.test/api/v1/connect/me", h.Last.Uri.ToString());

            ConnectTerminal t = await c.CreateTerminalAsync("at", "shop.ir", "Shop", idempotencyKey: "k1");
            // Named arguments become a JSON body in the order domain, storeName, idempotencyKey.
            Assert.Equal("{\"domain\":\"shop.ir\",\"storeName\":\"Shop\",\"idempotencyKey\":\"k1\"}", h.Last.Body);
            Assert.Equal("https://fix", Assert.Single(t.Blockers).ActionUrl);

            Assert.Equal("ACTIVE", (await c.GetTerminalAsync("at", "T/1")).Status);
            // The terminal id "T/1" is escaped to T%2F1 in the path. OriginalString is compared so
            // that the escaping is seen exactly as it was sent.
            Assert.Equal("https://id.test/api/v1/connect/terminals/T%2F1", h.Last.Uri.OriginalString);

            // The 409 TERMINAL_NOT_READY reply becomes an exception that carries the blockers list
            // and the HTTP status.
            var blocked = await Assert.ThrowsAsync<TalmeLiaException>(() => c.GetCredentialsAsync("at", "T1"));
            Assert.Equal("TAX", Assert.Single(blocked.Blockers).Code);
            Assert.Equal(409, blocked.HttpStatus);

            ConnectCredentials cr = await c.GetCredentialsAsync("at", "T1", true, true);
            // The two boolean arguments map to withSignatureKey and rotateIfExists in that order.
            Assert.Equal("{\"withSignatureKey\":true,\"rotateIfExists\":true}", h.Last.Body);
            Assert.Equal("sk", cr.SignatureKey);
            Assert.True(cr.Rotated);

            Assert.Equal("accessToken", (await Assert.ThrowsAsync<TalmeLiaException>(() => c.MeAsync(""))).Details["field"]);
            // Still five requests: the empty access token above was rejected before anything was
            // sent.
            Assert.Equal(5, h.Requests.Count);
        }
    }
}
