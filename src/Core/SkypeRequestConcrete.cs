/*
 * Holds one command as plain mutable state: an id, the command text and a result flag.
 * SkypeDialogConcrete builds one from its own id and command string, and passes false for the
 * result.
 */
using System;

using Jp.DrasaRa.Skype.Message;


namespace Jp.DrasaRa.Skype.Core
{
   internal class SkypeRequestConcrete : ISkypeRequest
    {
        private ulong id;
        private String commandString;
        private bool result;

        /// <summary>
        /// Values are stored as given, with no checks on null or empty text; the dialog's
        /// single-argument constructor passes an id of 0 because its id field is still unset.
        /// </summary>
        public SkypeRequestConcrete(ulong id, string commandString, bool result)
        {
            this.id = id;
            this.commandString = commandString;
            this.result = result;
        }

        public string CommandString
        {
            get
            {
                return this.commandString;
            }

            set
            {
                this.commandString= value;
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

        public bool Result
        {
            get
            {
                return this.result;
            }

            set
            {
                this.result = value;
            }
        }

       
    }
}
