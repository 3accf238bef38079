/*
 * Event data wrapping a dialog; SkypeDialogConcrete.FireOnResponse passes itself here before
 * invoking OnResponse asynchronously.
 */
using System;
using Jp.DrasaRa.Skype.Message;
namespace Jp.DrasaRa.Skype.Event
{
    public class SkypeDialogEventArgs : EventArgs
    {
        private ISkypeDialog dialog;

        public SkypeDialogEventArgs(ISkypeDialog dialog)
        {
            this.dialog = dialog;
        }

        public ISkypeDialog Dialog
        {
            get
            {
                return this.dialog;
            }
        }
    }
}
