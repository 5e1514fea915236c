using System;

namespace WebSocketsServer
{
    /// <summary>
    /// Message Info class, contains username and message
    /// </summary>
    public class MessageInfo
    {
        /// <summary>
        /// Connection identity
        /// </summary>
        public Guid Identity
        {
            get;
            set;
        }
        /// <summary>
        /// Message sender username
        /// </summary>
        public string UserName
        {
            get;
            set;
        }
        /// <summary>
        /// Message type text, binary etc.
        /// </summary>
        public MessageType MsgType
        {
            get;
            set;
        }
        /// <summary>
        /// Plain message
        /// </summary>
        public string Message
        {
            get;
            set;
        }
    }
}
