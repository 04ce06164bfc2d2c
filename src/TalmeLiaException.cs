/*
 * Defines the SDK's exception type, carrying numeric and string error codes, HTTP and envelope
 * status, details, blockers, retry and request data. The constructor always initializes Details
 * and Blockers. FromResponse parses a raw body and hands it to ErrorFactory.FromJson, while Sdk
 * and Validation build errors raised on the client side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TalmeLia.Sdk
{
    public class TalmeLiaException : Exception
    {
        public int Code { get; internal set; }
        public string ErrorCode { get; internal set; }
        public int HttpStatus { get; internal set; }
        public int? StatusCode { get; internal set; }
        public string Type { get; internal set; }
        public Dictionary<string, object> Details { get; internal set; }
        public List<ConnectBlocker> Blockers { get; internal set; }
        public int? RetryAfter { get; internal set; }
        public string OAuthError { get; internal set; }
        public string RequestId { get; internal set; }
        public JsonElement? Body { get; internal set; }
        public bool NetworkError { get; internal set; }

        public TalmeLiaException(string message, int code = 0, int httpStatus = 0, int? statusCode = null, bool networkError = false)
            : base(message)
        {
            Code = code;
            // ErrorCode mirrors the numeric code as invariant text, e.g. -31 gives "-31".
            ErrorCode = code.ToString(CultureInfo.InvariantCulture);
            HttpStatus = httpStatus;
            StatusCode = statusCode;
            NetworkError = networkError;
            Details = new Dictionary<string, object>();
            Blockers = new List<ConnectBlocker>();
        }

        public static TalmeLiaException FromResponse(int httpStatus, string body, string retryAfterHeader = null)
        {
            return ErrorFactory.FromJson(httpStatus, JsonUtil.ParseOrUndefined(body), retryAfterHeader);
        }

        /// <summary>
        /// Text such as "AMOUNT_MISMATCH" is kept in ErrorCode while Code falls to 0, and a null
        /// code becomes "0".
        /// </summary>
        internal void SetCode(string code)
        {
            ErrorCode = code ?? "0";
            int n;
            Code = int.TryParse(ErrorCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        internal static TalmeLiaException Sdk(string code, string message, int httpStatus = 0)
        {
            var ex = new TalmeLiaException(message, 0, httpStatus);
            ex.SetCode(code);
            return ex;
        }

        internal static TalmeLiaException Validation(string message, string field = null)
        {
            var ex = new TalmeLiaException(message, ErrorKind.InvalidInput);
            // Details["field"] is set only when a field name is given.
            if (field != null)
                ex.Details["field"] = field;
            return ex;
        }
    }
}
