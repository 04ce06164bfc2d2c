/*
 * Runs the confidential-client side of an OAuth2 authorization-code flow with PKCE against one
 * issuer, then uses the access token to read the connected user, create terminals and fetch their
 * credentials. The caller calls CreatePkce and keeps the verifier and state, sends the user to
 * AuthorizationUrl, passes the callback to ValidateCallback with the kept state, and trades the
 * code and verifier in ExchangeCodeAsync. Token, refresh and revoke requests go through FormAsync
 * as form posts, with the client secret in a Basic header or in the body. The other calls go
 * through JsonAsync with a Bearer token. Both send on one HttpClient via Transport, and Result
 * throws on a non-2xx status or a body that is not a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalmeLia.Sdk
{
    /// <summary>
    /// Read once by the ConnectClient constructor; ClientId and ClientSecret are required there,
    /// while an empty Issuer, AuthorizeEndpoint or AuthMethod falls back to the client's defaults.
    /// </summary>
    public class ConnectOptions
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string Issuer { get; set; }
        public string AuthorizeEndpoint { get; set; }
        public string AuthMethod { get; set; } = ConnectClient.AuthMethodBasic;
        /// <summary>
        /// The constructor replaces a value of zero or less with 20 seconds instead of rejecting
        /// it.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 20;
    }

    /// <summary>
    /// Built by CreatePkce; the caller keeps State for ValidateCallback and CodeVerifier for
    /// ExchangeCodeAsync, while CodeChallenge goes into AuthorizationUrl.
    /// </summary>
    public class PkceParams
    {
        public string CodeVerifier { get; set; }
        public string CodeChallenge { get; set; }
        public string CodeChallengeMethod { get; set; }
        public string State { get; set; }
    }

    public class CallbackResult
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Iss { get; set; }
    }

    /// <summary>
    /// ParseToken copies these from the snake_case JSON fields; Raw keeps the whole response object
    /// for anything not mapped here.
    /// </summary>
    public class TokenResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public long? ExpiresIn { get; set; }
        public string RefreshToken { get; set; }
        public string Scope { get; set; }
        public string Sub { get; set; }
        public JsonElement Raw { get; set; }
    }

    /// <summary>
    /// Filled by ParseTerminal; Blockers starts as an empty list, so it is empty rather than null
    /// when the response has no usable blockers array.
    /// </summary>
    public class ConnectTerminal
    {
        public string TerminalId { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Domain { get; set; }
        public string UpdatedAt { get; set; }
        public List<ConnectBlocker> Blockers { get; set; } = new List<ConnectBlocker>();
        public JsonElement Raw { get; set; }
    }

    /// <summary>
    /// Filled by GetCredentialsAsync; Rotated reads as false when the response gives no value for
    /// it.
    /// </summary>
    public class ConnectCredentials
    {
        public string ApiToken { get; set; }
        public string ApiTokenFingerprint { get; set; }
        public string SignatureKey { get; set; }
        public string IssuedAt { get; set; }
        public bool Rotated { get; set; }
        public string PreviousTokenExpiresAt { get; set; }
        public string Message { get; set; }
        public JsonElement Raw { get; set; }
    }

    /// <summary>
    /// کلاینت اتصال OAuth2 (PKCE + client secret) درگاه.
    /// </summary>
    public class ConnectClient
    {
        public const string DefaultIssuer = "https://api-v2.talmelia.example";
        public const string DefaultAuthorizeEndpoint = "https://panel.talmelia.example/oauth/authorize";
        public const string AuthMethodBasic = "client_secret_basic";
        public const string AuthMethodPost = "client_secret_post";

        /// <summary>
        /// Obtained from Transport.Resolve with the optional handler, and used by both FormAsync
        /// and JsonAsync for every request this instance sends.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        /// <summary>
        /// Base URL for each API path and the value the callback iss must equal; it is stored
        /// without a trailing slash, so paths that start with '/' join with a single slash.
        /// </summary>
        private readonly string _issuer;
        private readonly string _authorizeEndpoint;
        private readonly string _authMethod;
        private readonly TimeSpan _timeout;

        public ConnectClient(ConnectOptions options) : this(options, null)
        { }

        public ConnectClient(ConnectOptions options, HttpMessageHandler handler)
        {
            // Only confidential clients are accepted: a missing options object, ClientId or
            // ClientSecret fails here, before any other field is read.
            if (options == null || string.IsNullOrEmpty(options.ClientId) || string.IsNullOrEmpty(options.ClientSecret))
                throw new TalmeLiaException("clientId و clientSecret الزامی‌اند (فقط کلاینت محرمانه پشتیبانی می‌شود).", ErrorKind.InvalidInput);
            _clientId = options.ClientId;
            _clientSecret = options.ClientSecret;
            _redirectUri = options.RedirectUri ?? string.Empty;
            // An Issuer ending in '/' loses that slash, so the iss check in ValidateCallback
            // compares against the trimmed form.
            _issuer = (string.IsNullOrEmpty(options.Issuer) ? DefaultIssuer : options.Issuer).TrimEnd('/');
            _authorizeEndpoint = string.IsNullOrEmpty(options.AuthorizeEndpoint) ? DefaultAuthorizeEndpoint : options.AuthorizeEndpoint;
            _authMethod = string.IsNullOrEmpty(options.AuthMethod) ? AuthMethodBasic : options.AuthMethod;
            // Any value other than the two supported method names is rejected, so FormAsync can
            // treat everything that is not client_secret_post as Basic.
            if (_authMethod != AuthMethodBasic && _authMethod != AuthMethodPost)
                throw new TalmeLiaException("authMethod باید client_secret_basic یا client_secret_post باشد.", ErrorKind.InvalidInput);
            _timeout = TimeSpan.FromSeconds(options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 20);
            _http = Transport.Resolve(handler);
        }

        /// <summary>محاسبهٔ چالش PKCE (S256): BASE64URL(SHA256(code_verifier ASCII)).</summary>
        public static string PkceChallenge(string codeVerifier)
        {
            // The verifier is read as ASCII bytes, and a null verifier is hashed as an empty
            // string; the 32-byte SHA-256 digest becomes 43 Base64Url characters once the padding
            // is removed.
            using (SHA256 sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier ?? string.Empty)));
        }

        /// <summary>یک جفت PKCE و state تصادفی می‌سازد؛ verifier و state را در session نگه دارید.</summary>
        public PkceParams CreatePkce()
        {
            // 32 random bytes encode to 43 Base64Url characters, the shortest verifier length PKCE
            // allows; State is built the same way from a separate draw of 32 bytes.
            string verifier = Base64Url(RandomBytes(32));
            return new PkceParams
            {
                CodeVerifier = verifier,
                CodeChallenge = PkceChallenge(verifier),
                CodeChallengeMethod = "S256",
                State = Base64Url(RandomBytes(32))
            };
        }

        /// <summary>
        /// Scopes are joined with single spaces; a null sequence, or one holding only empty
        /// strings, trims to empty and is rejected by the string overload.
        /// </summary>
        public string AuthorizationUrl(IEnumerable<string> scope, string state, string codeChallenge)
            => AuthorizationUrl(scope == null ? string.Empty : string.Join(" ", scope), state, codeChallenge);

        /// <summary>ساخت URL اجازه (response_type=code + PKCE).</summary>
        public string AuthorizationUrl(string scope, string state, string codeChallenge)
        {
            // Surrounding whitespace is trimmed before the emptiness check, so a scope of only
            // spaces fails; the checks run in this order, and the first missing value decides
            // which field is reported.
            string sc = (scope ?? string.Empty).Trim();
            if (sc.Length == 0) throw TalmeLiaException.Validation("حداقل یک scope لازم است.", "scope");
            if (string.IsNullOrEmpty(state)) throw TalmeLiaException.Validation("state الزامی است.", "state");
            if (string.IsNullOrEmpty(codeChallenge)) throw TalmeLiaException.Validation("codeChallenge الزامی است (PKCE اجباری است).", "codeChallenge");
            // redirectUri is stored as empty when it was not given, so the flow fails here instead
            // of at the server.
            if (_redirectUri.Length == 0) throw TalmeLiaException.Validation("redirectUri در سازنده تعیین نشده است.", "redirectUri");
            // FormBody form-encodes every parameter, so the spaces between scopes become '+';
            // code_challenge_method is fixed to S256 to match CreatePkce and PkceChallenge.
            string query = FormBody(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("response_type", "code"),
                new KeyValuePair<string, string>("client_id", _clientId),
                new KeyValuePair<string, string>("redirect_uri", _redirectUri),
                new KeyValuePair<string, string>("scope", sc),
                new KeyValuePair<string, string>("state", state),
                new KeyValuePair<string, string>("code_challenge", codeChallenge),
                new KeyValuePair<string, string>("code_challenge_method", "S256")
            });
            // An authorize endpoint that already carries a query string gets the parameters after
            // '&' instead of a second '?'.
            string sep = _authorizeEndpoint.IndexOf('?') >= 0 ? "&" : "?";
            return _authorizeEndpoint + sep + query;
        }

        /// <summary>اعتبارسنجی بازگشت از callback (state و iss).</summary>
        public CallbackResult ValidateCallback(string query, string expectedState)
            => ValidateCallback(ParseQuery(query), expectedState);

        public CallbackResult ValidateCallback(Uri callbackUrl, string expectedState)
        {
            // A null URL yields an empty parameter set, which then fails the state check with
            // STATE_MISMATCH.
            if (callbackUrl == null) return ValidateCallback(new Dictionary<string, string>(), expectedState);
            // A relative URI has no AbsoluteUri, so its original text is parsed instead;
            // ParseQuery drops anything before '?' in either case.
            return ValidateCallback(callbackUrl.IsAbsoluteUri ? callbackUrl.AbsoluteUri : callbackUrl.OriginalString, expectedState);
        }

        /// <summary>
        /// Only state, iss, error, error_description and code are read; other keys are ignored.
        /// </summary>
        public CallbackResult ValidateCallback(IDictionary<string, string> query, string expectedState)
        {
            string state = null, iss = null, error = null, errorDesc = null, code = null;
            if (query != null)
                foreach (KeyValuePair<string, string> kv in query)
                    switch (kv.Key)
                    {
                        case "state": state = kv.Value; break;
                        case "iss": iss = kv.Value; break;
                        case "error": error = kv.Value; break;
                        case "error_description": errorDesc = kv.Value; break;
                        case "code": code = kv.Value; break;
                    }
            // State is checked first, so even an error callback with a wrong or missing state
            // reports STATE_MISMATCH; an empty expectedState always fails, so two empty values
            // never count as a match.
            if (string.IsNullOrEmpty(expectedState) || string.IsNullOrEmpty(state) || !WebhookSignature.ConstantTimeEquals(state, expectedState))
                throw TalmeLiaException.Sdk("STATE_MISMATCH", "state بازگشتی با state نشست یکسان نیست.", 0);
            // The issuer must equal the configured value by exact ordinal comparison; a callback
            // without iss gives null and fails too, with both values recorded in Details.
            if (iss != _issuer)
            {
                TalmeLiaException mismatch = TalmeLiaException.Sdk("ISSUER_MISMATCH", "صادرکنندهٔ (iss) پاسخ مجاز نیست.", 0);
                mismatch.Details["expected"] = _issuer;
                mismatch.Details["received"] = iss;
                throw mismatch;
            }
            // An OAuth error is raised only after state and issuer have passed; error becomes the
            // code, and error_description the message when it is present.
            if (!string.IsNullOrEmpty(error))
            {
                TalmeLiaException oauthError = TalmeLiaException.Sdk(error, string.IsNullOrEmpty(errorDesc) ? error : errorDesc, 0);
                oauthError.OAuthError = error;
                throw oauthError;
            }
            if (string.IsNullOrEmpty(code))
                throw TalmeLiaException.Sdk("MISSING_CODE", "پارامتر code در بازگشت وجود ندارد.", 0);
            return new CallbackResult { Code = code, State = state, Iss = iss };
        }

        /// <summary>مبادلهٔ authorization code با access_token (+refresh_token).</summary>
        public async Task<TokenResponse> ExchangeCodeAsync(string code, string codeVerifier)
        {
            if (string.IsNullOrEmpty(code)) throw TalmeLiaException.Validation("code الزامی است.", "code");
            if (string.IsNullOrEmpty(codeVerifier)) throw TalmeLiaException.Validation("codeVerifier الزامی است.", "codeVerifier");
            if (_redirectUri.Length == 0) throw TalmeLiaException.Validation("redirectUri در سازنده تعیین نشده است.", "redirectUri");
            // redirect_uri is sent again because OAuth2 requires it to match the one used in
            // AuthorizationUrl; FormAsync adds the client authentication.
            JsonElement json = await FormAsync("/api/v1/oauth/token", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("redirect_uri", _redirectUri),
                new KeyValuePair<string, string>("code_verifier", codeVerifier)
            }).ConfigureAwait(false);
            return ParseToken(json);
        }

        /// <summary>تازه‌سازی توکن با refresh_token.</summary>
        public Task<TokenResponse> RefreshTokenAsync(string refreshToken) => RefreshCoreAsync(refreshToken, null);
        public Task<TokenResponse> RefreshTokenAsync(string refreshToken, IEnumerable<string> scope)
            => RefreshCoreAsync(refreshToken, scope == null ? null : string.Join(" ", scope));
        public Task<TokenResponse> RefreshTokenAsync(string refreshToken, string scope) => RefreshCoreAsync(refreshToken, scope);

        private async Task<TokenResponse> RefreshCoreAsync(string refreshToken, string scope)
        {
            if (string.IsNullOrEmpty(refreshToken)) throw TalmeLiaException.Validation("refreshToken الزامی است.", "refreshToken");
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken)
            };
            // Scope is added only when it is non-empty after trimming, so the request omits scope
            // when none is given; the IEnumerable overload joins with spaces first.
            string s = (scope ?? string.Empty).Trim();
            if (s.Length > 0) fields.Add(new KeyValuePair<string, string>("scope", s));
            JsonElement json = await FormAsync("/api/v1/oauth/token", fields).ConfigureAwait(false);
            return ParseToken(json);
        }

        /// <summary>ابطال یک توکن (access یا refresh).</summary>
        public async Task<bool> RevokeTokenAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) throw TalmeLiaException.Validation("token الزامی است.", "token");
            await FormAsync("/api/v1/oauth/revoke", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("token", token)
            }).ConfigureAwait(false);
            // True is returned whenever the request completes; a non-2xx status or a body that is
            // not a JSON object throws from Result instead.
            return true;
        }

        /// <summary>کلیدهای عمومی (JWKS) منتشرشده در issuer.</summary>
        public async Task<Dictionary<string, object>> JwksAsync()
        {
            // auth is false, so no access token is required or sent.
            JsonElement json = await JsonAsync(HttpMethod.Get, "/api/v1/oauth/jwks.json", null, null, false).ConfigureAwait(false);
            return JsonUtil.ToDict(json);
        }

        /// <summary>هدر Authorization برای تبادل توکن با client_secret_basic (client_id:secret در URL-encoding).</summary>
        public string BasicAuthHeader()
        {
            // Client id and secret are each form-encoded before being joined with ':' and
            // Base64-encoded as UTF-8, as OAuth2 Basic client authentication asks; a ':' inside
            // the secret becomes %3A, so the separator stays unambiguous.
            string credentials = FormEncode(_clientId) + ":" + FormEncode(_clientSecret);
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        }

        /// <summary>اطلاعات کاربر متصل.</summary>
        public async Task<Dictionary<string, object>> MeAsync(string accessToken)
        {
            JsonElement json = await JsonAsync(HttpMethod.Get, "/api/v1/connect/me", accessToken, null, true).ConfigureAwait(false);
            return JsonUtil.ToDict(json);
        }

        /// <summary>
        /// ایجاد ترمینال (با کلید idempotency).
        /// </summary>
        public async Task<ConnectTerminal> CreateTerminalAsync(string accessToken, string domain, string storeName, string taxPayerCode = null, string idempotencyKey = null)
        {
            if (string.IsNullOrEmpty(domain)) throw TalmeLiaException.Validation("domain الزامی است.", "domain");
            if (string.IsNullOrEmpty(storeName)) throw TalmeLiaException.Validation("storeName الزامی است.", "storeName");
            // A fresh GUID is used as idempotencyKey when none is passed, so only calls that pass
            // the same key explicitly share one; taxPayerCode is sent only when it is non-empty.
            var body = new Dictionary<string, object>
            {
                ["domain"] = domain,
                ["storeName"] = storeName,
                ["idempotencyKey"] = string.IsNullOrEmpty(idempotencyKey) ? Guid.NewGuid().ToString() : idempotencyKey
            };
            if (!string.IsNullOrEmpty(taxPayerCode)) body["taxPayerCode"] = taxPayerCode;
            JsonElement json = await JsonAsync(HttpMethod.Post, "/api/v1/connect/terminals", accessToken, body, true).ConfigureAwait(false);
            return ParseTerminal(json);
        }

        /// <summary>وضعیت فعال‌سازی ترمینال (readiness blockers).</summary>
        public async Task<ConnectTerminal> GetTerminalAsync(string accessToken, string terminalId)
        {
            if (string.IsNullOrEmpty(terminalId)) throw TalmeLiaException.Validation("terminalId الزامی است.", "terminalId");
            // The terminal id is escaped as one path segment, so a '/' inside it is sent as %2F
            // instead of adding a segment.
            JsonElement json = await JsonAsync(HttpMethod.Get, "/api/v1/connect/terminals/" + Uri.EscapeDataString(terminalId), accessToken, null, true).ConfigureAwait(false);
            return ParseTerminal(json);
        }

        /// <summary>دریافت/چرخش اعتبارنامه‌های ترمینال (apiToken و در صورت درخواست signatureKey).</summary>
        public async Task<ConnectCredentials> GetCredentialsAsync(string accessToken, string terminalId, bool withSignatureKey = false, bool rotateIfExists = false)
        {
            if (string.IsNullOrEmpty(terminalId)) throw TalmeLiaException.Validation("terminalId الزامی است.", "terminalId");
            // Both flags are always sent as JSON booleans, false included.
            var body = new Dictionary<string, object>
            {
                ["withSignatureKey"] = withSignatureKey,
                ["rotateIfExists"] = rotateIfExists
            };
            JsonElement json = await JsonAsync(HttpMethod.Post, "/api/v1/connect/terminals/" + Uri.EscapeDataString(terminalId) + "/credentials", accessToken, body, true).ConfigureAwait(false);
            return new ConnectCredentials
            {
                ApiToken = JsonUtil.Str(json, "apiToken"),
                ApiTokenFingerprint = JsonUtil.Str(json, "apiTokenFingerprint"),
                SignatureKey = JsonUtil.Str(json, "signatureKey"),
                IssuedAt = JsonUtil.Str(json, "issuedAt"),
                Rotated = JsonUtil.Bool(json, "rotated").GetValueOrDefault(),
                PreviousTokenExpiresAt = JsonUtil.Str(json, "previousTokenExpiresAt"),
                Message = JsonUtil.Str(json, "message"),
                Raw = json
            };
        }

        // ---------- داخلی ----------

        private async Task<JsonElement> FormAsync(string path, List<KeyValuePair<string, string>> fields)
        {
            // With client_secret_post the credentials go into the form fields; otherwise only the
            // Basic header carries them. The caller's list is changed in place, which is why each
            // caller builds a new list per request.
            bool clientCreds = _authMethod == AuthMethodPost;
            if (clientCreds)
            {
                fields.Add(new KeyValuePair<string, string>("client_id", _clientId));
                fields.Add(new KeyValuePair<string, string>("client_secret", _clientSecret));
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _issuer + path))
            {
                Transport.AddStandardHeaders(request);
                if (!clientCreds) request.Headers.TryAddWithoutValidation("Authorization", BasicAuthHeader());
                var content = new StringContent(FormBody(fields), Encoding.UTF8);
                // The content type is set after construction to replace the text/plain type that
                // StringContent uses by default.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                request.Content = content;
                HttpResult res = await Transport.SendAsync(_http, request, _timeout).ConfigureAwait(false);
                return Result(res);
            }
        }

        private async Task<JsonElement> JsonAsync(HttpMethod method, string path, string accessToken, Dictionary<string, object> body, bool auth)
        {
            // The token is checked before any request is built; calls with auth false accept a
            // null token.
            if (auth && string.IsNullOrEmpty(accessToken)) throw TalmeLiaException.Validation("accessToken الزامی است.", "accessToken");
            using (HttpRequestMessage request = new HttpRequestMessage(method, _issuer + path))
            {
                Transport.AddStandardHeaders(request);
                if (auth) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                if (body != null) request.Content = Transport.JsonContent(JsonUtil.Serialize(body));
                HttpResult res = await Transport.SendAsync(_http, request, _timeout).ConfigureAwait(false);
                return Result(res);
            }
        }

        private static JsonElement Result(HttpResult res)
        {
            // Any status outside 200 to 299 is turned into an error by HttpResult.ToError before
            // the body is looked at.
            if (res.Status < 200 || res.Status >= 300) throw res.ToError();
            // A successful response whose body is not a JSON object still fails here, with the
            // HTTP status attached.
            if (!res.IsObject) throw new TalmeLiaException("پاسخ نامعتبر از سرور دریافت شد.", -31, res.Status);
            return res.Json;
        }

        /// <summary>
        /// No field is checked here, so a 2xx object without access_token still yields a
        /// TokenResponse.
        /// </summary>
        private static TokenResponse ParseToken(JsonElement json) => new TokenResponse
        {
            AccessToken = JsonUtil.Str(json, "access_token"),
            TokenType = JsonUtil.Str(json, "token_type"),
            ExpiresIn = JsonUtil.Long(json, "expires_in"),
            RefreshToken = JsonUtil.Str(json, "refresh_token"),
            Scope = JsonUtil.Str(json, "scope"),
            Sub = JsonUtil.Str(json, "sub"),
            Raw = json
        };

        private static ConnectTerminal ParseTerminal(JsonElement json)
        {
            var terminal = new ConnectTerminal
            {
                TerminalId = JsonUtil.Str(json, "terminalId"),
                Status = JsonUtil.Str(json, "status"),
                Message = JsonUtil.Str(json, "message"),
                Domain = JsonUtil.Str(json, "domain"),
                UpdatedAt = JsonUtil.Str(json, "updatedAt"),
                Raw = json
            };
            JsonElement blockers;
            // Blockers are read only when the property is an array, and entries that are not
            // objects are skipped, so a malformed list yields fewer blockers instead of an error.
            if (JsonUtil.TryProp(json, "blockers", out blockers) && blockers.ValueKind == JsonValueKind.Array)
                foreach (JsonElement b in blockers.EnumerateArray())
                    if (b.ValueKind == JsonValueKind.Object)
                        terminal.Blockers.Add(new ConnectBlocker { Code = JsonUtil.Str(b, "code"), Message = JsonUtil.Str(b, "message"), ActionUrl = JsonUtil.Str(b, "actionUrl") });
            return terminal;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes in form-urlencoded style: letters, digits and - _ . * stay, a
        /// space becomes '+', and every other byte becomes %XX in upper-case hex; for example "a
        /// b/é" gives "a+b%2F%C3%A9", and null encodes as empty.
        /// </summary>
        internal static string FormEncode(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            StringBuilder sb = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') ||
                    b == '-' || b == '_' || b == '.' || b == '*')
                {
                    sb.Append((char)b);
                }
                else if (b == ' ')
                {
                    sb.Append('+');
                }
                else
                {
                    // The high nibble picks the first hex digit and the low nibble the second:
                    // byte 0xC3 gives 12 and 3, so "%C3".
                    sb.Append('%').Append("0123456789ABCDEF"[b >> 4]).Append("0123456789ABCDEF"[b & 0xF]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the fields in list order as key=value pairs separated by '&amp;', encoding both
        /// sides; an empty list gives an empty string, and duplicate keys are kept.
        /// </summary>
        private static string FormBody(List<KeyValuePair<string, string>> fields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in fields)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(FormEncode(kv.Key)).Append('=').Append(FormEncode(kv.Value));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the part after the first '?' and before the first '#', so a full callback URL
        /// and a bare query both work; a pair without '=' maps to an empty value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var map = new Dictionary<string, string>();
            string q = query ?? string.Empty;
            int qm = q.IndexOf('?');
            if (qm >= 0) q = q.Substring(qm + 1);
            int hash = q.IndexOf('#');
            if (hash >= 0) q = q.Substring(0, hash);
            foreach (string pair in q.Split(new[] { '&' }))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string rawKey = eq < 0 ? pair : pair.Substring(0, eq);
                string rawValue = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                // Keys and values pass through RequestSignature.Decode and are read as UTF-8; a
                // repeated key keeps its last value.
                string key = Encoding.UTF8.GetString(RequestSignature.Decode(rawKey));
                string value = Encoding.UTF8.GetString(RequestSignature.Decode(rawValue));
                map[key] = value;
            }
            return map;
        }

        /// <summary>
        /// The bytes come from the cryptographic RandomNumberGenerator, not from System.Random.
        /// </summary>
        private static byte[] RandomBytes(int n)
        {
            byte[] data = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(data);
            return data;
        }

        /// <summary>
        /// Maps standard Base64 to the URL-safe alphabet and strips the '=' padding; 32 bytes give
        /// 44 Base64 characters with one '=', so 43 remain.
        /// </summary>
        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
