/*
 * Holds one reply as plain mutable state: an id, the raw reply text and a result flag, which
 * SkypeDialogConcrete exposes through its Response property.
 */
using System;

using Jp.DrasaRa.Skype.Message;

namespace Jp.DrasaRa.Skype.Core
{
   internal class SkypeResponseConcrete : ISkypeResponse
    {
        private ulong id;
        private String responseString;
        private bool result;

        public SkypeResponseConcrete(ulong id, string responseString ,bool result)
        {
            this.id = id;
            this.responseString = responseString;
            this.result = result;
        }

        /// <summary>
        /// SkypeDialogConcrete.IsError splits this text on spaces and tests the word at index 1, so
        /// "#5 ERROR 12" gives ["#5", "ERROR", "12"] and counts as an error.
        /// </summary>
        public string ResponseString
        {
            get
            {
                return this.responseString;
            }

            set
            {
                this.responseString = value;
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
