/*
 * A message that adds the raw reply text, which SkypeDialogConcrete.IsError parses.
 */
using System;

namespace Jp.DrasaRa.Skype.Message
{
    public interface ISkypeResponse : ISkypeMessage
    {
        String ResponseString { get; set; }
    }
}
