/*
 * Client settings where TimeoutSeconds defaults to 20 and SignatureVersion to 1, and a nullable
 * Sandbox keeps unset distinct from false.
 */
namespace TalmeLia.Sdk
{
    /// <summary>
    /// Configuration for <see cref="TalmeLiaClient"/>.
    /// </summary>
    public class TalmeLiaOptions
    {
        public bool? Sandbox { get; set; }
        public string SecretKey { get; set; }
        public string BaseUrl { get; set; }
        public int TimeoutSeconds { get; set; } = 20;
        public int SignatureVersion { get; set; } = 1;
    }
}
