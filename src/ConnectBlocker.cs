/*
 * Data record for one blocker entry carried in TalmeLiaException.Blockers.
 */
namespace TalmeLia.Sdk
{
    public class ConnectBlocker
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string ActionUrl { get; set; }
    }
}
