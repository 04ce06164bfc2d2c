namespace TalmeLia.Sdk
{
    /// <summary>
    /// Error codes the SDK raises itself, for comparing with <see cref="TalmeLiaException.Code"/>.
    /// </summary>
    public static class ErrorKind
    {
        /// <summary>
        /// Network failure, DNS failure or timeout: no answer came from the server (status 0).
        /// </summary>
        public const int Communication = -1;

        /// <summary>
        /// Invalid or missing input, the same code that <see cref="TalmeLiaException.Validation"/> uses.
        /// </summary>
        public const int InvalidInput = -2;
    }
}
