/*
 * A message that adds the command text a dialog is built with.
 */
using System;

namespace Jp.DrasaRa.Skype.Message
{
    public interface ISkypeRequest : ISkypeMessage
    {
        String CommandString { get; set; }
    }
}
