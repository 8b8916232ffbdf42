/*
 * Base for fixed-size binary requests, where each subclass states its total size and fills in the
 * stream that CreateHeader starts. CreateHeader pre-sizes that stream with zeros and writes two
 * marker values, the protocol version, the message type and the payload length.
 */
using System.IO;
using System.Text;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages
{
    public abstract class VisionMessage
    {
        protected static readonly int HeaderOne = 0x55555555;
        protected static readonly uint HeaderTwo = 0xAAAAAAAA;
        protected static readonly int HeaderLength = 18;
        protected static readonly int ProtocolVersion = 1;
        protected static readonly byte RecordSeparator = 0x1E;

        public abstract int MessageSize { get; }

        public abstract MemoryStream GetValue();

        public string GetStringValue()
        {
            // With the ASCII encoding, bytes above 0x7F decode as '?'.
            return Encoding.ASCII.GetString(this.GetValue().ToArray());
        }

        protected MemoryStream CreateHeader(int type, int messageLength)
        {
            var message = new MemoryStream();
            message.SetLength(messageLength);
            message.Write(HeaderOne);
            message.Write(HeaderTwo);
            message.Write((char)ProtocolVersion);
            message.Write(type);
            // The length field excludes the header, giving 583 - 18 = 565 for a check-in and 62 -
            // 18 = 44 for a register message.
            message.Write(messageLength - HeaderLength);
            return message;
        }
    }
}
