using System;
using System.Text;

namespace Calmezo.Connector.Modularity.Fias
{
    /// <summary>
    /// Parent class for all fias messages
    /// </summary>
    public abstract class FiasMessage
    {
        /// <summary>
        /// Gets the that can be send through channel.
        /// </summary>
        /// <returns></returns>
        public Byte[] GetValue()
        {
            // Each subclass defines its frame through ToString. The frames are ASCII, so UTF-8
            // gives one byte per character.
            return Encoding.UTF8.GetBytes(this.ToString());
        }
    }

    /// <summary>
    /// Message for fias response which means that connection is alive.
    /// </summary>
    public class FiasStayAliveMessage : FiasMessage
    {
        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override String ToString()
        {
            // Local time is read once, so the DA and TI fields come from the same instant and
            // cannot straddle midnight.
            var now = DateTime.Now;

            // Frame layout: STX, record type LA, then |-separated fields DA (yyMMdd) and TI
            // (HHmmss), a trailing |, then ETX and CR.
            return $"{'\x02'}LA|DA{now.ToString("yyMMdd")}|TI{now.ToString("HHmmss")}|{'\x03'}{'\r'}";
        }
    }

    /// <summary>
    /// Message type of fias which indicates, the connection has been established. It should be responded by PMS with stay alive message.
    /// </summary>
    public class FiasLinkStartMessage : FiasMessage
    {
        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override String ToString()
        {
            var now = DateTime.Now;

            // Same layout as the stay-alive frame, with record type LS.
            return $"{'\x02'}LS|DA{now.ToString("yyMMdd")}|TI{now.ToString("HHmmss")}|{'\x03'}{'\r'}";
        }
    }

    /// <summary>
    /// Link end message tells PMS that the interface is going to be shut down.
    /// </summary>
    public class FiasLinkEndMessage : FiasMessage
    {
        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override String ToString()
        {
            var now = DateTime.Now;

            // Same layout as the stay-alive frame, with record type LE.
            return $"{'\x02'}LE|DA{now.ToString("yyMMdd")}|TI{now.ToString("HHmmss")}|{'\x03'}{'\r'}";
        }
    }
}
