/*
 * Receiver contract for leveled messages and for error messages.
 */
namespace Logger
{
    public interface IMessageSubscriber
    {

        void HandleMessage(int level, string outputMessage);
        void HandleError(string outputMessage);
    }
}
