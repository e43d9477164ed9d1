using System;
using System.Collections.Concurrent;
using System.IO;
using CALBEREL.Atlas.Log;
using FreeSwitch.EventSocket;
using System.Threading;
using CALBEREL.Atlas.Loader;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Implementierung der Kommunikation im LowerLayer mit FreeSWITCH.
    /// </summary>
    internal partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        #region Private Properties

        /// <summary>
        /// Die Kommunikationsboxklasse mit FreeSWITCH
        /// </summary>
        private EventManager m_eventManager;

        private Timer m_xccInitTimer = null;

        private bool m_internalInit = false;
        private bool m_cleanUpCompleted = false;
        private string m_xccSoundDir = null;
        private int m_initMessageCounter = 0;

        private const string XCC_SOUND_PATH = @"XCC\sounds";

        private bool m_eventHandlerAdded = false;
        private Action<SocketState> m_socketStateObserverCallback = null;
        private IDisposable m_socketSubscription = null;

        private Timer m_cleanUpTimer = null;

        #endregion

        #region Public Properties

        /// <summary>
        /// Singleton-Instanz.
        /// </summary>
        public static CallCenterXccConnection Instance
        {
            // This is a shared instance, so every caller uses the same connection state and
            // timers.
            get
            {
                return m_xccConnection.Value;
            }
        }

        /// <summary>
        /// Die XCC - Kommunikation in FreeSWITCH wird über die SatelliteId der EventSocket-Session identifziert.
        /// </summary>
        public Guid XccSatelliteId
        {
            get { return m_eventManager.SatelliteId; }
        }

        /// <summary>
        /// Das Sound-Verzeichnis des XCC-Kommunikationspartners FreeSWITCH.
        /// Inhalt und alle AnnouncePlayFiles müssen in diesem Verzeichnis werden.
        /// </summary>
        public string XCCSoundDir
        {
            get
            {
                // The path is computed once and cached. For example, a base directory C:\App\
                // gives C:\App\XCC\sounds.
                if (m_xccSoundDir == null)
                {
                    m_xccSoundDir = Path.Combine
                    (
                        AppDomain.CurrentDomain.BaseDirectory, XCC_SOUND_PATH
                    );
                }
                return m_xccSoundDir;
            }
        }

        /// <summary>
        /// Das CALBEREL-Bridge-Kommmando für die EventSocketVerbindung
        /// </summary>
        public string XccCALBERELCommand
        {
            get
            {
                return m_eventManager.XccCALBERELCommand;
            }
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Initialisierung der Kommunikationsschicht zwischen LowerLayer und FreeSWITCH.
        /// </summary>
        public void Init()
        {
            try
            {
                lock (m_syncRoot)
                {
                    // Repeated calls return here. m_internalInit is only set on the path where
                    // FreeSWITCH was already initialised.
                    if (m_internalInit) { return; }

                    Log.Module.TRACE(() => "XCC - Initialize the connection");

                    if (m_eventManager == null)
                    {
                        m_eventManager = EventManager.Instance;
                    }

                    // Any pending retry timer is disposed first, so repeated Init calls never
                    // leave two retry timers running.
                    if (m_xccInitTimer != null)
                    {
                        m_xccInitTimer.Dispose();
                        m_xccInitTimer = null;
                    }

                    // Known sounds on XCC are cleared on every init, before any connection events
                    // can arrive.
                    m_soundsOnXcc.Clear();

                    if (!m_eventManager.IsInitialized)
                    {
                        Log.Module.WARNING(() => "XCC is not Initialized!");

                        m_xccInitTimer = new Timer((a_state) =>
                        {
                            // Once the event manager is ready, handlers and the state observer are
                            // bound from the timer thread. The timer then disposes itself so the
                            // retry stops.
                            if (m_eventManager.IsInitialized)
                            {
                                AddXccEventHandler();
                                InitSocketStateObserver(out m_socketStateObserverCallback);
                                AddSocketStateObserver();
                                m_xccInitTimer?.Dispose();
                                m_xccInitTimer = null;
                            }
                            else
                            {
                                // The retry ticks every 1000 ms. The counter runs 0..120 and then
                                // logs, so while FreeSWITCH stays uninitialised the warning
                                // repeats about every 121 seconds instead of every tick.
                                if (m_initMessageCounter == 120)
                                {
                                    Log.Module.WARNING(() => "XCC ist not Initialized!");
                                    m_initMessageCounter = 0;
                                }
                                else
                                {
                                    m_initMessageCounter++;
                                }
                            }
                        }, null, 1000, 1000);
                    }
                    else
                    {
                        AddXccEventHandler();
                        InitSocketStateObserver(out m_socketStateObserverCallback);
                        AddSocketStateObserver();
                        m_internalInit = true;
                    }
                }
            }
            catch(Exception exp)
            {
                // Init never throws. Failures are only logged, and a timer created before the
                // failure keeps retrying.
                Log.Module.ERROR(exp);
            }
        }

        /// <summary>
        /// Deinitialisierung der Kommunikationsschicht zwischen LowerLayer und FreeSWITCH.
        /// </summary>
        public void Deinit()
        {
            DeinitXcc();
            // A pending init retry must not bind the handlers again after this.
            lock (m_syncRoot)
            {
                m_xccInitTimer?.Dispose();
                m_xccInitTimer = null;
            }
            // A later Init binds again, and State stays Down until that connection's clean-up.
            m_internalInit = false;
            m_cleanUpCompleted = false;
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Registriert die intern verwendeten Events aus der EventSocket-Verbindung zu FreeSWITCH.
        /// </summary>
        private void AddXccEventHandler()
        {
            // Unlocked fast path. The check is repeated under the lock so that concurrent callers
            // subscribe HandleSocketEventReceived exactly once.
            if (m_eventHandlerAdded) { return; }

            Log.Module.TRACE(() => "XCC - Bind the events");

            lock (m_syncRoot)
            {
                if (m_eventHandlerAdded) { return; }

                m_eventHandlerAdded = true;
                m_eventManager.EventReceived += HandleSocketEventReceived;
            }
        }

        /// <summary>
        /// Deregistriert die intern verwendeten Events aus der EventSocket-Verbindung zu FreeSWITCH.
        /// </summary>
        private void DeinitXcc()
        {
            Log.Module.TRACE(() => "XCC - Unbind the events");

            // The handler is removed only if it was added, so calling Deinit twice does not
            // unsubscribe twice.
            if (m_eventHandlerAdded)
            {
                m_eventHandlerAdded = false;
                m_eventManager.EventReceived -= HandleSocketEventReceived;
            }

            m_socketSubscription?.Dispose();
            m_socketSubscription = null;
        }

        /// <summary>
        /// Socket states are mapped to the callbacks with a null client. States other than
        /// Subscribed, Connected and Disconnected are ignored.
        /// </summary>
        private void InitSocketStateObserver(out Action<SocketState> a_action)
        {
            a_action = (a_state) =>
            {
                switch (a_state)
                {
                    case SocketState.Subscribed:
                        // Only Subscribed counts as connected for status and triggers the cleanup.
                        // Connected alone does nothing.
                        Socket_Subscribed(null);
                        break;
                    case SocketState.Connected:
                        Socket_Connected(null);
                        break;
                    case SocketState.Disconnected:
                        Socket_Disconnected(null);
                        break;
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// Registriert für die EventSocket-Verbindung zu FreeSWITCH die internen verwendeten Statusänderungen .
        /// </summary>
        private void AddSocketStateObserver()
        {
            // Same double-checked pattern, so the socket state observable gets at most one
            // subscription.
            if (m_socketSubscription != null) { return; }

            lock (m_syncRoot)
            {
                if (m_socketSubscription != null) { return; }

                SocketStateObserver observer = new SocketStateObserver(m_socketStateObserverCallback);
                m_socketSubscription = m_eventManager.Socket.SocketStateObservable.Subscribe(observer);
            }
        }

        /// <summary>
        /// Callback-Funktion, zur Kenntnissnahme, wenn die EventSocket-Verbindung getrennt, wird.
        /// </summary>
        private void Socket_Disconnected(FreeSwitch.EventSocket.EventSocket a_client)
        {
            // The flag is reset here so State drops to Down at once and stays Down until the next
            // cleanup response after a new subscription.
            m_cleanUpCompleted = false;
            HandleSocketStatus(false);
            // The subscription is dropped on disconnect, so a later AddSocketStateObserver can
            // subscribe again instead of returning early.
            m_socketSubscription?.Dispose();
            m_socketSubscription = null;
        }

        /// <summary>
        /// Callback-Funktion, zur Kenntnissnahme, wenn auf die EventSocket-Verbindung FreeSWITCH subsribiert wurde.
        /// </summary>
        private void Socket_Subscribed(FreeSwitch.EventSocket.EventSocket a_client)
        {
            HandleSocketStatus(true);
        }

        /// <summary>
        /// Callback-Funktion, zur Kenntnissnahme, wenn die EventSocket-Verbindung zu FreeSWITCH verbunden wurde.
        /// </summary>
        private void Socket_Connected(FreeSwitch.EventSocket.EventSocket a_client)
        {

        }

        #endregion

        #region Interface LowerLayer connection

        /// <summary>
        /// The public events forward to private backing events, so status, agent and queue events
        /// are raised only from inside this class.
        /// </summary>
        private event EventHandler m_onStatusEvent;
        public event EventHandler OnStatusEvent
        {
            add { m_onStatusEvent += value; }
            remove { m_onStatusEvent -= value; }
        }

        private event EventHandler m_onAgentEvent;
        public event EventHandler OnAgentEvent
        {
            add { m_onAgentEvent += value; }
            remove { m_onAgentEvent -= value; }
        }

        private event EventHandler m_onQueueEvent;
        public event EventHandler OnQueueEvent
        {
            add { m_onQueueEvent += value; }
            remove { m_onQueueEvent -= value; }
        }

        /// <summary>
        /// Der aktuelle Status der EventSocket-Verbindung zu FreeSWITCH.
        /// </summary>
        public LowerState State
        {
            get
            {
                // Up requires the socket to be Subscribed and the agent cleanup to have finished.
                // A subscribed socket whose cleanup is still pending reports Down, so the upper
                // layer doesn't act on stale agent setup.
                if (m_eventManager?.Socket?.SocketState == SocketState.Subscribed && m_cleanUpCompleted == true)
                {
                    return LowerState.Up;
                }
                else
                {
                    return LowerState.Down;
                }
            }
        }

        /// <summary>
        /// Handling des EventSocket-Verbindung-Status - Connected/Disconnected.
        /// 1. Bei Verbindung: Bereinigung von alten XCC-Agents inkl. CALBEREL-User
        /// 2. Bei FreeSWITCH-Absturz/Trennung: Löschen des Verbindung-Status + aller hängenden Ressourcen
        /// </summary>
        private void HandleSocketStatus(Boolean a_connected)
        {
            try
            {
                if (a_connected)
                {
                    Log.Module.INFO(() => "XCC Connection is UP.");
                    ConfigCleanUpWrapper();
                }
                else
                {
                    // The module state is read once here, at disconnect time, rather than later
                    // when the log lambda runs.
                    string log = $"XCC Connection is DOWN (Module state: {ATLoaderServices.GetModuleState("CallCenter")})";
                    Log.Module.WARNING(() => log);

                    // A pending cleanup timeout is cancelled because the cleanup can no longer
                    // complete on this connection.
                    m_cleanUpTimer?.Dispose();
                    m_cleanUpTimer = null;

                    // Wrap-up and command timers are cleared before Down is signalled, so no timer
                    // fires against the dropped connection afterwards.
                    ClearWrapupTimer();
                    ClearCommandTimeHandle();
                    m_onStatusEvent?.Invoke("CallCenterXccConnection.HandleSocketStatus-CleanUpConfig", new StatusEventArgs(LowerState.Down, "XCC Connection is DOWN."));
                }
            }
            catch(Exception exp)
            {
                Log.Module.ERROR(exp);
            }
        }

        /// <summary>
        /// Entfernt alle persistierten CALBEREL-User aus FreeSWITCH/XCC.
        /// </summary>
        private void ConfigCleanUpWrapper()
        {
            if (m_cleanUpTimer == null)
            {
                // This is a one-shot timer, since the period is Timeout.Infinite. It fires once
                // after COMMAND_TIMEOUT_MILLISECONDS if no cleanup response arrived, logs and frees
                // the field. The null check keeps a repeated Subscribed from starting a second timeout.
                m_cleanUpTimer = new Timer(CleanUpTimerCallback, m_cleanUpTimer, COMMAND_TIMEOUT_MILLISECONDS, Timeout.Infinite);
            }

            ConfigCleanUp((ResponseEventArgs a_args) =>
            {
                if (!a_args.Success)
                {
                    Log.Module.ERROR(() => "CleanUpConfig: " + a_args.Message);
                }
                else
                {
                    Log.Module.TRACE("CleanUpConfig: success.");
                }

                // A response that arrives in time cancels the timeout, so the error is not logged.
                m_cleanUpTimer?.Dispose();
                m_cleanUpTimer = null;

                // This flag is set after the cleanup response even when Success is false. It is
                // set before the Up event, so handlers that read State during the event already
                // see Up.
                m_cleanUpCompleted = true;

                try
                {
                    // Exceptions from upper-layer handlers are caught here so they don't propagate
                    // into the response callback of the cleanup command.
                    m_onStatusEvent?.Invoke("CallCenterXccConnection.HandleSocketStatus-CleanUpConfig", new StatusEventArgs(LowerState.Up, string.Empty));
                }
                catch (Exception exp)
                {
                    Log.Module.ERROR(exp);
                }
            });
        }

        private void CleanUpTimerCallback(object a_state)
        {
            m_cleanUpTimer?.Dispose();
            m_cleanUpTimer = null;
            Log.Module.ERROR(() => "Timeout CleanUpConfig!!!");
        }

        #endregion
    }
}
