using System;
using System.ComponentModel;
using System.IO.Ports;

namespace CommLibrary.Protocols
{
    /// <summary>
    /// A device on a plain 8N1 serial line: a command goes out and one reply ending in '\r' comes
    /// back within ReplyTimeout. What is waiting on the line before a command is dropped, so a
    /// late reply is never taken for the next one.
    /// </summary>
    public class SerialDevice : Component
    {
        public const int BaudRate = 9600;
        public const int ReplyTimeout = 2000;

        private SerialPort port = null;
        private string lastError = string.Empty;

        public SerialDevice(IContainer container)
        {
            container.Add(this);
        }

        public SerialPort Port
        {
            get { return port; }
            set { port = value; }
        }
        public string LastError
        {
            get { return lastError; }
        }

        public bool Open(string portName)
        {
            try
            {
                port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One);
                port.ReadTimeout = ReplyTimeout;
                port.WriteTimeout = ReplyTimeout;
                port.Open();
                return true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                port = null;
                return false;
            }
        }

        public void Close()
        {
            if ((port != null) && port.IsOpen)
                port.Close();
        }

        /// <summary>
        /// Sends cmd with no reply read.
        /// </summary>
        public bool RawWrite(string cmd)
        {
            try
            {
                port.Write(cmd);
                return true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends cmd and reads its reply; a reply that does not come in time is an empty one.
        /// </summary>
        public bool Write(string cmd, out string response)
        {
            return Transact(cmd, out response, false);
        }

        /// <summary>
        /// Sends cmd and reads its reply without the '\r'. A time-out gives an empty reply, and is
        /// a failure only when mustReply is set; a port that fails is always one.
        /// </summary>
        protected bool Transact(string cmd, out string response, bool mustReply)
        {
            response = string.Empty;
            try
            {
                port.DiscardInBuffer();
                port.Write(cmd);
                response = port.ReadTo("\r");
                return true;
            }
            catch (TimeoutException ex)
            {
                lastError = ex.Message;
                return !mustReply;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}
