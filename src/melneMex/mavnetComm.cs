using System;

namespace melneMex
{
    /// <summary>
    /// This is a generic class for a message to mavnet.
    /// It stores what the message is and over which transports it can be dispatched.
    /// The actual type of message is used to later deserialize this.
    /// </summary>
    public class mavnetMessage
    {
        public commMsgTypes MessageType;
        // Which of these will the message be sent through?
        public byte AllowableTransferMethods;
        public DateTime msgEnqued { get; protected set; } // when the message is created, this timestamp is set
        public byte[] binMsg; // bytes of the mavlink2 message to be sent over the air
        private static readonly object _padlock = new object();
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public bool Sent;

        public mavnetMessage(commMsgTypes id)
        {
            this.MessageType = id;
            this.AllowableTransferMethods = 6;  // By default messages may go via cellular and satellite.
            this.msgEnqued = DateTime.UtcNow;
        }
    }
}
