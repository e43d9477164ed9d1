using System;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using System.Reflection;
using CALBEREL.Atlas.CallCenter.Info;


namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Class handles connection between XPhone Server and Client.
    /// </summary>
    ///
    internal class ClientWcfSession : ICCServiceContract, IATConnectionServerControlEvents, IDisposable
    {
        // Access to the connection client. It contains User and Server properties.
        private readonly IATConnectionClientControl m_clientControl;

        /// <summary>
        /// Client version threshold: older clients know neither the queue agent position nor the
        /// added-agent event.
        /// </summary>
        private readonly int _addQueueAgentPositionVersion = 94;

        // Reference to the Wcf Callback Contract.
        private readonly ATCallbackContractWrapper<ICCServiceCallbackContract> m_callback;

        // XPhone CCUser changes during runtime. Property access needs a mutex.
        private CCUser m_ccUser;

        // Reference to the Xphone Callcenter Module
        private CallCenterModuleInfo m_root;

        // Is this client session disposed
        private bool m_disposed;

        /// <summary>
        /// <see cref="IATConnectionServerControlEvents"/>
        /// </summary>
        /// <param name="a_clientControl"></param>
        /// <param name="a_callback"></param>
        public ClientWcfSession(IATConnectionClientControl a_clientControl, ATCallbackContractWrapper<ICCServiceCallbackContract> a_callback)
        {
            m_clientControl = a_clientControl;
            m_callback = a_callback;
        }

        /// <summary>
        /// Changing Root unregisters this session from the old module before registering with the
        /// new one, so it is never listed on two.
        /// </summary>
        public CallCenterModuleInfo Root
        {
            get
            {
                return m_root;
            }
            set
            {
                if (m_root != null)
                {
                    m_root.RemoveService(this);
                }
                m_root = value;
                if (m_root != null)
                {
                    m_root.AddService(this);
                }
            }
        }

        /// <summary>
        /// <see cref="IATConnectionServerControlEvents"/>
        /// </summary>
        /// <param name="a_client"></param>
        /// <returns></returns>
        public bool OnInit(IATConnectionClientControl a_client)
        {
            // Clients are refused until the module is initialized; returning false rejects the
            // connection.
            if (Root.State != ATModuleState.Initialized)
            {
                return false;
            }
            try
            {
                // A failed registration is logged and reported as false rather than passed to the
                // connection layer.
                CallCenterData.Instance.AddClient(a_client.User.UserGuid, this);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// <see cref="IATConnectionServerControlEvents"/>
        /// </summary>
        /// <param name="a_client"></param>
        /// <param name="a_reason"></param>
        public void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason)
        {
            // Set first so the Fire methods stop sending callbacks even when the cleanup below
            // throws.
            m_disposed = true;
            
            try
            {
                CallCenterData.Instance.RemoveClient(m_clientControl.User.UserGuid, this);
                // Uses m_root directly; a null root throws here and is only logged.
                m_root.RemoveService(this);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
            }
        }

        #region WCF-interface methods (called from client)

        /// <summary>
        /// <see cref="ICCServiceContract"/>
        /// </summary>
        /// <param name="a_detail"></param>
        public void AgentChange(ATCallCenterAgentActionDetail a_detail)
        {
            if (a_detail == null)
            {
                throw new ArgumentNullException("a_detail");
            }
            // m_ccUser is set only by Connect, so changes before a successful Connect are refused.
            if (m_ccUser == null)
            {
                throw new ApplicationException("User access authorisation error 'User'!");
            }
            try
            {
                // The result is reported back asynchronously through FireOnResult, not as a return
                // value.
                m_ccUser.ChangeAgent(a_detail,FireOnResult);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="ICCServiceContract"/>
        /// </summary>
        /// <param name="a_detail"></param>
        public void QueueChange(ATCallCenterQueueActionDetail a_detail)
        {
            if (a_detail == null)
            {
                throw new ArgumentNullException("'a_detail' may not be null!");
            }
            // Every queue change needs a job id so that its result can be matched to the request.
            if (a_detail.JobId == Guid.Empty)
            {
                throw new ArgumentException("'a_jobId' may not be null or empty!");
            }
            if (Guid.Empty.Equals(a_detail.ContainerID) ||
                Guid.Empty.Equals(a_detail.QueueID))
            {
                throw new ArgumentException("'a_detail.ContainerID' and 'a_detail.QueueID' may not be empty!");
            }
            if (m_ccUser == null)
            {
                throw new ApplicationException("User access authorisation error 'User'!");
            }

            // QueueAgentPosition is added with XPCC Version 9.0.19
            if((int)m_callback.ClientControl.ClientVersion < _addQueueAgentPositionVersion
                && a_detail.ActionType == ATCallCenterQueueChangeAction.AddAgents)
            {
                if(a_detail is ATCallCenterQueueActionAddAgents addAgents)
                {
                    foreach (var agent in addAgents.Agents)
                    {
                        var propertyInfo = agent.GetType().GetProperty("QueueAgentPosition");
                        propertyInfo?.GetSetMethod(true).Invoke(agent, new object[]{0});
                    }
                }
            }

            try
            {
                // Exceptions are logged and rethrown so the WCF caller sees the fault.
                m_ccUser.ChangeQueue(a_detail, FireOnResult);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }

        #endregion

        #region IDisposable Implementierung
        // is called by VDir through IWcfSession when a client is removed
        public void Dispose()
        {
        }
        #endregion IDisposable Implementierung

        #region IWcfSession

        /// <summary>
        /// <see cref="API.IATWcfSession"/> and <see cref="IATConnectionClientControl"/>
        /// </summary>
        /// <returns></returns>
        public string SessionId
        {
            get { return m_clientControl.WcfSessionId; }
        }

        /// <summary>
        /// <see cref="API.IATWcfSession"/> and <see cref="IATConnectionClientControl"/>
        /// </summary>
        /// <returns></returns>
        public string ClientLocation
        {
            get { return m_clientControl.ComputerName; }
        }

        /// <summary>
        /// <see cref="API.IATWcfSession"/> and <see cref="IATConnectionClientControl"/>
        /// </summary>
        /// <returns></returns>
        public string UserName
        {
            get { return m_clientControl.User.Fullname; }
        }

        /// <summary>
        /// <see cref="API.IATWcfSession"/> and <see cref="IATConnectionClientControl"/>
        /// </summary>
        /// <returns></returns>
        public ATGuid UserGuid
        {
            get { return m_clientControl.User.UserGuid; }
        }
        #endregion

        /// <summary>
        /// This is the entry point for establishing a connection between the client and the XPhone Server.
        /// The result is the Client becomes a wcf callback contract for the XPServer.
        /// The Module calls FireOnInitialized() with its result.
        /// </summary>
        public void Connect()
        {
            try
            {
                // Fetches the user and sends the initial snapshot; an unknown user throws so the
                // client cannot continue without one.
                m_ccUser = CallCenterData.Instance.GetUser(m_clientControl.User.UserGuid);
                if (m_ccUser != null)
                {
                    var snapShot = m_ccUser.GetATCallCenterUserSnapShot();
                    ATCallCenterInitializedEventArgs evt =
                        new ATCallCenterInitializedEventArgs(m_ccUser.XPhoneXmppAddress, snapShot);
                    // Called directly, so the snapshot reaches this client before any later change
                    // event.
                    FireOnInitialized(this, evt);
                }
                else
                {
                    Log.Module.ERROR(() => "Could not get user " + m_clientControl.User.Fullname);
                    throw new ApplicationException("Could not get user " + m_clientControl.User.Fullname);
                }

            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => m_clientControl.User.Fullname +" " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Interface for service module - ATCallCenterModuleBase 
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnAgentChange(string a_sender, ATCallCenterAgentChangedEventArgs a_evt)
        {
            // Events for a disposed session are dropped silently; callback failures are only
            // logged so one broken client cannot stop the broadcast.
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                m_callback.Interface.OnAgentChanged(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        /// Interface for service module - ATCallCenterModuleBase 
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnQueueChange(string a_sender, ATCallCenterQueueChangedEventArgs a_evt)
        {
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                // XPCC Client Version < 9.0.19 doesnt support ATCallCenterQueueAgentAddedEventArgs:
                // XPCC Client Version < 9.0.19 supports not ATCallCenterQueueAgentsChangedEventArgs since version 9.0.19:
                if ((int)m_clientControl.ClientVersion < _addQueueAgentPositionVersion
                  && a_evt is ATCallCenterQueueAgentsChangedEventArgs 
                  || (int)m_clientControl.ClientVersion >= _addQueueAgentPositionVersion
                  && a_evt is ATCallCenterQueueAgentAddedEventArgs)
                {
                    return;
                }

                m_callback.Interface.OnQueueChanged(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        /// Interface for service module - ATCallCenterModuleBase 
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnContainerChange(string a_sender, ATCallCenterContainerChangedEventArgs a_evt)
        {
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                m_callback.Interface.OnContainerChanged(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        /// Interface for service module - ATCallCenterModuleBase 
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnUserChange(string a_sender, ATCallCenterUserEventArgs a_evt)
        {
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                m_callback.Interface.OnUserChanged(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        ///  Interface for Wcf Service - ICCServicecontract
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnResult(string a_sender, ATCallCenterResultEventArgs a_evt)
        {
            // Results for a disposed session are dropped, since the callback channel is gone.
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                m_callback.Interface.OnChangeResult(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        ///  Interface for Wcf Service - ICCServicecontract
        /// </summary>
        /// <param name="a_sender">Sender of this event. This will always be  the name of the 
        /// module. The sender is added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.</param>
        /// <param name="a_evt">Event arguments. This will always be the ConnectionEventArgs.
        /// The arguments are added so the signature equals the other Fire methods and
        /// can easily handled by the event handler list.
        /// </param>
        public void FireOnInitialized(object a_sender, ATCallCenterInitializedEventArgs a_evt)
        {
            if (m_disposed)
            {
                return;
            }
            if (a_evt == null)
            {
                throw new ArgumentNullException("a_evt");
            }
            try
            {
                m_callback.Interface.OnInitialized(a_evt);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
        }
    }
}
