/*
 * Members shared by requests and responses: an id and a result flag.
 */
namespace Jp.DrasaRa.Skype.Message
{
    public interface ISkypeMessage
    {
        ulong ID { get; set; }

        bool Result { get; set; }
    }
}
