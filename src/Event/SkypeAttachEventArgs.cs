/*
 * Event data for an attach notification; it carries no values.
 */
using System;

namespace Jp.DrasaRa.Skype.Event
{
    public class SkypeAttachEventArgs : EventArgs
    {
        public SkypeAttachEventArgs() { }
    }
}
