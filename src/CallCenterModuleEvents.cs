/*
 * Defines the event payloads for a call center module: a base argument type holding an event
 * category and a message, a state-change subtype that fixes the category to State, and a
 * job-result type with an id, a success flag and error text. The base and result constructors turn
 * a null message into an empty string.
 */
using System;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.CallCenter
{
    class CCModuleEventArgs : EventArgs
    {
        public ModuleEventType Type { get; private set; }
        public string Message;

        private CCModuleEventArgs() { }

        /// <summary>
        /// Protected, so instances come only through subclasses such as CCModuleStateEventArgs,
        /// each supplying its own event type.
        /// </summary>
        protected CCModuleEventArgs(ModuleEventType a_type, string a_message = "")
        {
            Type = a_type;
            Message = a_message == null ? "" : a_message;
        }

        public override string ToString()
        {
            // Gives the runtime subclass name, for example CCModuleStateEventArgs, not the message
            // or state.
            return this.GetType().Name;
        }
    }

    class CCModuleStateEventArgs : CCModuleEventArgs
    {
        public ModuleState State { get; private set; }

        public CCModuleStateEventArgs(ModuleState a_state, string a_message = "")
            : base(ModuleEventType.State, a_message)
        {
            State = a_state;
        }
    }

    
    /// <summary>
    /// This class represents the result of a processed job.
    /// </summary>
    public class CCResultEventArgs : EventArgs
    {
        /// <summary>
        /// Job id.
        /// </summary>
        public Guid JobId { get; private set; }

        /// <summary>
        /// Process job success status.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Error message of job.
        /// </summary>
        public string ErrorMsg { get; private set; }

        private CCResultEventArgs() { }

        public CCResultEventArgs(Guid a_jobId, bool a_success, string a_errorMsg = "")
        {
            JobId = a_jobId;
            Success = a_success;
            ErrorMsg = a_errorMsg == null ? "" : a_errorMsg;
        }
    }
}
