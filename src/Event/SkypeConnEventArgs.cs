/*
 * Event data carrying one connection status, set once in the constructor and exposed through a
 * read-only property.
 */
using System;

namespace Jp.DrasaRa.Skype.Event
{
    public class SkypeConnEventArgs : EventArgs
    {
        private SkypeController.ConnStatusType connStatus;

        public SkypeConnEventArgs(SkypeController.ConnStatusType connStatus)
        {
            this.connStatus = connStatus;
        }

        public SkypeController.ConnStatusType ConnStatus
        {
            get
            {
                return connStatus;
            }
        }
    }
}
