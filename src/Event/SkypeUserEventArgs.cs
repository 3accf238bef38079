/*
 * Event data carrying one user status, fixed at construction.
 */
namespace Jp.DrasaRa.Skype.Event
{
    /// <summary>
    /// Unlike the other event data types here, it does not derive from EventArgs.
    /// </summary>
    public class SkypeUserEventArgs
    {
        private SkypeController.UserStatusType userStatus;

        public SkypeUserEventArgs(SkypeController.UserStatusType userStatus)
        {
            this.userStatus = userStatus;
        }

        public SkypeController.UserStatusType UserStatus
        {
            get
            {
                return userStatus;
            }
        }

    }
}
