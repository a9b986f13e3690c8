/*
 * Carries AgentID, SessionID, CTI, CallID and message as plain strings, with no validation or
 * logic.
 */
namespace VelreRa
{
    public class UpdateSessionParameters
    {
        public string AgentID { get; set; }
        public string SessionID { get; set; }
        public string CTI { get; set; }
        public string CallID { get; set; }
        public string message { get; set; }

    }
}
