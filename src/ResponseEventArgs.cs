using System;

namespace CALBEREL.Atlas.CallCenter
{
    //*************************************************************************
    /// <summary>
    /// A general response event should be inheritted from <see cref="EventArgs"/>
    /// and should contain information that is the success state flag and a message
    /// </summary>
    internal class ResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Both properties are set only by the public constructor.
        /// </summary>
        public bool Success { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Hidden so that an instance cannot be created without a success flag and a message.
        /// </summary>
        private ResponseEventArgs() { }

        public ResponseEventArgs(bool a_success, string a_message)
        {
            Success = a_success;
            Message = a_message;
        }
    }
}
