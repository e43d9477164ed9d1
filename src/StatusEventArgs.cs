using System;

namespace CALBEREL.Atlas.CallCenter
{
    //*************************************************************************
    /// <summary>
    /// A general status event should be inheritted from <see cref="EventArgs"/>
    /// and should contain information that is the lower state and a message
    /// </summary>
    internal class StatusEventArgs : EventArgs
    {
        public LowerState State { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Hidden so that an instance always carries a state.
        /// </summary>
        private StatusEventArgs() { }

        /// <summary>
        /// The message is an empty string, not null, when the caller omits it.
        /// </summary>
        public StatusEventArgs(LowerState a_state, string a_message = "")
        {
            State = a_state;
            Message = a_message;

        }
    }
}
