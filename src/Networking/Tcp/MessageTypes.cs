namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Defines keys used to encode/decode TCP messages.
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>
        /// A simple text message being sent to a client.
        /// </summary>
        public static string	c_strTextMessage	= "TEXT";

        /// <summary>
        /// A data message being sent to a client.
        /// </summary>
        public static string	c_strDataMessage	= "DATA";

        /// <summary>
        /// A text message requesting some data.
        /// </summary>
        public static string	c_strGetRequestMessage	= "GETREQUEST";

        /// <summary>
        /// A simple string message being returned as a result of a request.
        /// </summary>
        public static string	c_strGetResultMessage	= "GETRESULT";
    }
}
