/*
 * Holds the protocol words found in the client's notifications as string constants, with no logic
 * of their own. They fall into three groups: a call's notification word and its states, the
 * connection-status word and its values, and the user-status word and its values. Each value is
 * identical to its name.
 */
namespace Jp.DrasaRa.Skype.Message
{
    /// <summary>
    /// The protocol words that the client sends in its notifications; each value is the word that
    /// its name spells.
    /// </summary>
    public static class SkypeMessage
    {
        /// <summary>
        /// CALL and STATUS are the words of a call notification, as in "CALL 12 STATUS RINGING".
        /// </summary>
        public const string CALL = "CALL";
        public const string STATUS = "STATUS";

        /// <summary>
        /// The call states that can follow STATUS.
        /// </summary>
        public const string UNPLACED = "UNPLACED";
        public const string ROUTING = "ROUTING";
        public const string EARLYMEDIA = "EARLYMEDIA";
        public const string FAILED = "FAILED";
        public const string RINGING = "RINGING";
        public const string INPROGRESS = "INPROGRESS";
        public const string ONHOLD = "ONHOLD";
        public const string FINISHED = "FINISHED";
        public const string MISSED = "MISSED";
        public const string REFUSED = "REFUSED";
        public const string BUSY = "BUSY";
        public const string CANCELLED = "CANCELLED";

        /// <summary>
        /// The connection-status notification word, then its values.
        /// </summary>
        public const string CONNSTATUS = "CONNSTATUS";
        public const string ONLINE = "ONLINE";
        public const string CONNECTING = "CONNECTING";
        public const string PAUSING = "PAUSING";
        public const string OFFLINE = "OFFLINE";
        public const string LOGGEDOUT = "LOGGEDOUT";

        /// <summary>
        /// The user-status notification word, then its values; for example, "USERSTATUS NA" is the
        /// notification injected by the tests.
        /// </summary>
        public const string USERSTATUS = "USERSTATUS";
        public const string UNKNOWN = "UNKNOWN";
        public const string SKYPEME = "SKYPEME";
        public const string AWAY = "AWAY";
        public const string NA = "NA";
        public const string DND = "DND";
        public const string INVISIBLE = "INVISIBLE";
    }
}
