using System.ComponentModel;
using CommLibrary.Protocols;

namespace CommLibrary
{
    /// <summary>
    /// The LINX terminal network's master line. A reply that does not come in time is an empty
    /// one, which the handler takes as the network's time-out.
    /// </summary>
    public class LinxSerial : SerialDevice
    {
        public LinxSerial(IContainer container)
            : base(container)
        {
        }
    }
}
