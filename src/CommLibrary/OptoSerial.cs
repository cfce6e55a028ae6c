using System.ComponentModel;
using CommLibrary.Protocols;

namespace CommLibrary
{
    /// <summary>
    /// The line to the bank of Opto count controllers.
    /// </summary>
    public class OptoSerial : SerialDevice
    {
        public OptoSerial(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// With mustReply set (the polls and Z commands) a reply that does not come is a failure.
        /// </summary>
        public bool Write(string cmd, out string response, bool mustReply)
        {
            return Transact(cmd, out response, mustReply);
        }
    }
}
