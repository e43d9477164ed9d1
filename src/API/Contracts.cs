/*
 * Declares the two sides of a client session: ICCServiceContract is what the client calls through
 * session.Service, and ICCServiceCallbackContract is what the client implements to receive events
 * and job results.
 */
namespace CALBEREL.Atlas.CallCenter.API
{
    /// <summary>
    /// Service contract of a client session.
    /// </summary>
    public interface ICCServiceContract
    {
        void Connect();
        /// <summary>
        /// Takes any agent request; the concrete subclass and its Mask tell which change is meant.
        /// </summary>
        void AgentChange(ATCallCenterAgentActionDetail a_detail);
        void QueueChange(ATCallCenterQueueActionDetail a_detail);
    }

    /// <summary>
    /// Callbacks to a connected client.
    /// </summary>
    public interface ICCServiceCallbackContract
    {
        void OnAgentChanged(ATCallCenterAgentChangedEventArgs a_evt);
        void OnQueueChanged(ATCallCenterQueueChangedEventArgs a_evt);
        void OnContainerChanged(ATCallCenterContainerChangedEventArgs a_evt);
        void OnUserChanged(ATCallCenterUserEventArgs a_evt);
        void OnChangeResult(ATCallCenterResultEventArgs a_evt);
        void OnInitialized(ATCallCenterInitializedEventArgs a_evt);
    }
}
