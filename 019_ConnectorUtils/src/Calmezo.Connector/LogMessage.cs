/*
 * Immutable pair of a fingerprint string and a message text, whose ToString returns only the
 * message.
 */
namespace Calmezo.Connector
{
    public class LogMessage
    {
        public LogMessage(string fingerprint, string msg)
        {
            FingerPrint = fingerprint;
            Message = msg;
        }

        public string FingerPrint { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
