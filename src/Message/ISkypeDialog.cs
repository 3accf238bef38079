/*
 * Contract pairing a request with its response under one id.
 */
namespace Jp.DrasaRa.Skype.Message
{
    public interface ISkypeDialog
    {
        ulong ID{get ;set;}
        ISkypeRequest Request { get; set;}
        ISkypeResponse Response { get; set;}
    }
}
