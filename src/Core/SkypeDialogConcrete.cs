using System;
using System.Threading;

using Jp.DrasaRa.Skype.Event;
using Jp.DrasaRa.Skype.Message;

namespace Jp.DrasaRa.Skype.Core
{
    /// <summary>
    /// Pairs one request with its response and lets a caller block until FireOnResponse signals
    /// that the reply has arrived.
    /// </summary>
    internal class SkypeDialogConcrete : ISkypeDialog
    {
        private ulong id;
        private ISkypeRequest request;
        private ISkypeResponse response;

        private ManualResetEvent responseWaitEvent =  new ManualResetEvent(false);

        private bool throwExceptionDisable = false;

        /// <summary>
        /// This constructor leaves id at zero, so the request is built with ID zero unless ID is
        /// set afterwards.
        /// </summary>
        public SkypeDialogConcrete(string requestCommandString)
        {
            this.request = new SkypeRequestConcrete(this.id, requestCommandString, false);
        }

        public SkypeDialogConcrete(ulong id, string requestCommandString)
        {
            this.id = id;
            this.request = new SkypeRequestConcrete(this.id, requestCommandString, false);
        }

        /// <summary>
        /// A reply's Response must be assigned before this runs, because Wait and IsError read it
        /// as soon as the event is set; after a failed send it stays null.
        /// </summary>
        public void FireOnResponse()
        {

            // The waiter is released before handlers are queued, so Wait can return while handlers
            // are still running.
            this.responseWaitEvent.Set();

            if (OnResponse != null) 
            {
                SkypeDialogEventArgs args = new SkypeDialogEventArgs(this);
                // BeginInvoke runs handlers on the thread pool without waiting for them; a handler
                // exception does not reach this caller.
                OnResponse.BeginInvoke(this, args, null, null);
            }
        }
        public event SkypeController.SkypeDialogEventHandler OnResponse;

        public void Wait()
        {
            // Reset after WaitOne makes the dialog reusable, but a second Wait blocks until
            // FireOnResponse is called again.
            this.responseWaitEvent.WaitOne();
            this.responseWaitEvent.Reset();
            CheckThrowException();
        }

        public bool IsError() 
        {
            // A reply whose first word after the "#id " address is ERROR counts as an error, and so
            // does a null Response, which a failed send leaves.
            if (this.Response == null || this.Response.ResponseString.Split(' ')[1] == "ERROR")
            {
                return true;
            }
            else {
                return false;
            }
 
        }

        /// <summary>
        /// Throws only when the reply is an error and ThrowExceptionDisable is false.
        /// </summary>
        public void CheckThrowException()
        {
            if (IsError() && this.throwExceptionDisable == false)
            {
                throw new Exception();
            }
        }

        public bool ThrowExceptionDisable
        {
            get
            {
                return this.throwExceptionDisable;
            }
            set
            {
                this.throwExceptionDisable = value;
            }
        }

        public ulong ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public ISkypeRequest Request
        {
            get
            {
                return this.request;
            }
            set
            {
                this.request = value;
            }
        }

        public ISkypeResponse Response
        {
            get
            {
                return this.response;
            }
            set
            {
             this.response=value;
            }
        }
    }
}
