/*
 * Event data pairing a call's integer id with its status, both set once in the constructor and
 * exposed read-only.
 */
using System;

namespace Jp.DrasaRa.Skype.Event
{
    public class SkypeCallEventArgs : EventArgs
    {
        private int callID;
        private SkypeController.CallStatusType callStatus;
        /// <summary>
        /// Both values are stored as given, with no range check on the id.
        /// </summary>
        public SkypeCallEventArgs(int callID, SkypeController.CallStatusType callStatus)
        {
            this.callID = callID;
            this.callStatus = callStatus;
        }

        public int CallID
        {
            get
            {
                return callID;
            }
        }

        public SkypeController.CallStatusType CallStatus
        {
            get
            {
                return callStatus;
            }
        }
    }
}
