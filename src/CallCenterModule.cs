/*
 * Defines event arguments for queue and gateway changes in a call center, and a singleton service
 * that keeps connected clients with their callback wrappers and broadcasts info events to them.
 * Clients are added and removed through the connection server interface. Connect must run before
 * FireInfoSnapshot, and Dispose stops further broadcasts. FireInfoEvent picks one of four callback
 * methods by the runtime type of the event arguments and sends it to each registered callback.
 * Agent state queries, state changes and forced break-outs are passed on to
 * CallCenterData.Instance.
 */
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Details of the queue container(s) the gateway participates in within a call center
    /// </summary>
    internal class CCQueueEvtArgs : EventArgs
    {
        public QueueGwChangedEventType Type { get; private set; }
        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }

        /// <summary>
        /// Protected, so only subclasses build these, and each subclass fixes its own Type.
        /// </summary>
        protected CCQueueEvtArgs( Guid a_queueID, Guid a_containerID, QueueGwChangedEventType a_type )
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
            Type = a_type;
        }
    }

    /// <summary>
    /// Implements the event args for a removed gateway from a queue
    /// </summary>
    internal class CCQueueGatewayRemovedEvtArgs : CCQueueEvtArgs
    {
        internal Guid Gateway { get; private set; }

        /// <summary>
        /// A gateway removal is not tied to a queue or container, so both IDs are passed as
        /// Guid.Empty.
        /// </summary>
        internal CCQueueGatewayRemovedEvtArgs( Guid a_gateway ) : base( Guid.Empty, Guid.Empty, QueueGwChangedEventType.GatewayRemoved )
        {
            Gateway = a_gateway;
        }
    }

    /// <summary>
    /// Implements the event args for a updated CallingNumber for a queue
    /// </summary>
    internal class CCQueueCallingNumberUpdateEvtArgs : CCQueueEvtArgs
    {
        internal List<(string number, string comment)> CallingDataList { get; private set; }

        /// <summary>
        /// Entries with a null or empty number are removed from the caller's own list, and that
        /// same list becomes CallingDataList. For example, [("100","a"),("","b")] leaves
        /// [("100","a")]. A null argument gives a new empty list.
        /// </summary>
        internal CCQueueCallingNumberUpdateEvtArgs( Guid a_queueID, Guid a_containerID, List<(string, string)> a_callingData = null ) : base( a_queueID, a_containerID, QueueGwChangedEventType.CallingNumberUpdate )
        {
            if( a_callingData != null )
            {
                // Iterates an array from ToArray because removing from a List while enumerating
                // that List with foreach throws.
                foreach( var call in a_callingData.ToArray() )
                {
                    if( string.IsNullOrEmpty( call.Item1 ) )
                    {
                        // Remove deletes the first equal tuple, but every matching entry is
                        // visited in the array, so duplicate empty entries are all removed.
                        a_callingData.Remove( call );
                    }
                }
                CallingDataList = a_callingData;
            }
            else { CallingDataList = new List<(string, string)>(); }
        }

        /// <summary>
        /// Adds a Calling Data to the list of CallingData
        /// </summary>
        internal void AddCallingData( (string, string) a_callingData )
        {
            // Applies the same filter as the constructor: an entry with an empty number is dropped
            // without notice.
            if( !string.IsNullOrEmpty( a_callingData.Item1 ) ) 
            {
                CallingDataList.Add( a_callingData );
            }
        }
    }

    internal class CallCenterInfoService : ICCInfoContract, IATConnectionServerControl<ICCInfoCallbackContract>, IDisposable
    {
        /// <summary>
        /// The private constructor makes this the only instance.
        /// </summary>
        public static CallCenterInfoService Instance { get; } = new CallCenterInfoService();

        /// <summary>
        /// AddClient and RemoveClient change ClientControl and Callbacks together, but broadcasting
        /// reads only Callbacks.
        /// </summary>
        readonly ATThreadSafeList<IATConnectionClientControl> ClientControl = new ATThreadSafeList<IATConnectionClientControl>();
        readonly ATThreadSafeList<ATCallbackContractWrapper<ICCInfoCallbackContract>> Callbacks = new ATThreadSafeList<ATCallbackContractWrapper<ICCInfoCallbackContract>>();
        /// <summary>
        /// Set only by Connect and cleared by Dispose. It is a single flag for the whole service,
        /// not one per client, and it gates FireInfoSnapshot.
        /// </summary>
        bool m_connected = false;
        bool m_disposed = false;

        private CallCenterInfoService()
        {
        }

        void IATConnectionServerControl<ICCInfoCallbackContract>.AddClient( IATConnectionClientControl a_client, ATCallbackContractWrapper<ICCInfoCallbackContract> a_callback )
        {
            if( null == a_client )
            {
                throw new ArgumentNullException( "a_client" );
            }
            if( null == a_callback )
            {
                throw new ArgumentNullException( "a_callback" );
            }

            // Nothing checks for duplicates, so a callback added twice is called twice for each
            // event.
            ClientControl.Add( a_client );
            Callbacks.Add( a_callback );
            // The message is built in a lambda, so the client properties are read only if the log
            // uses it.
            Log.Module.TRACE( () => string.Format( "Add Client User:{0}, Host:{1}, Version:{2}", a_client.User.Fullname, a_client.ComputerName, a_client.ClientVersion ) );
        }

        void IATConnectionServerControl<ICCInfoCallbackContract>.RemoveClient( IATConnectionClientControl a_client, ATCallbackContractWrapper<ICCInfoCallbackContract> a_callback )
        {
            if( null == a_client )
            {
                throw new ArgumentNullException( "a_client" );
            }
            if( null == a_callback )
            {
                throw new ArgumentNullException( "a_callback" );
            }

            ClientControl.Remove( a_client );
            Callbacks.Remove( a_callback );
            Log.Module.TRACE( () => string.Format( "Remove Client User:{0}, Host:{1}, Version:{2}", a_client.User.Fullname, a_client.ComputerName, a_client.ClientVersion ) );
        }

        // Implements ICCInfoContract.Connect
        public void Connect()
        {
            // Once disposed, the service cannot be connected again.
            if( m_disposed )
            {
                throw new InvalidOperationException( "Service disposed" );
            }

            m_connected = true;

            Log.Module.TRACE( "CallCenterInfoService Connect" );
        }

        public void FireInfoSnapshot()
        {
            // Calling this before Connect, or after Dispose, throws.
            if( !m_connected )
            {
                throw new InvalidOperationException( "Events not connected!" );
            }

            try
            {
                CallCenterData.Instance.FireInfoSnapshot();
            }
            catch( Exception e )
            {
                // Errors from the snapshot are logged and not rethrown, so the caller cannot tell
                // that it failed.
                Log.Module.ERROR( e );
            }
        }

        public ATCallCenterAgentSimpleState GetAgentState( ATGuid a_userGuid )
        {
            return CallCenterData.Instance.GetAgentState( a_userGuid );
        }

        public void SetAgentState( ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state )
        {
            // The change is always recorded with the cause ByUser, whatever the caller.
            CallCenterData.Instance.SetAgentState( a_userGuid, a_state, ATCallCenterAgentChangeStateCause.ByUser );
        }

        public void ForceAgentBreakOut( ATGuid a_userGuid, Guid a_containerID, Guid a_queueID, String a_callID, String a_newDestination, ATCallCenterQueueEndCause a_breakOutCause )
        {
            try
            {
                // Failures are logged and swallowed, so the caller gets no error.
                CallCenterData.Instance.ForceCallerBreakOut( a_userGuid, a_containerID, a_queueID, a_callID, a_newDestination, a_breakOutCause );
            }
            catch( Exception e )
            {
                Log.Module.ERROR( () => e );
            }
        }

        /// <summary>
        /// Registered clients are kept, but FireInfoEvent returns early from now on, and Connect
        /// throws.
        /// </summary>
        public void Dispose()
        {
            m_disposed = true;
            m_connected = false;

            Log.Module.TRACE( "InfoWcfSession Dispose" );
        }

        /// <summary>
        /// Sends to a single callback. An exception from one client is logged here, so the ForEach
        /// in the public overload goes on to the remaining callbacks.
        /// </summary>
        private void FireInfoEvent( ATCallbackContractWrapper<ICCInfoCallbackContract> a_cb, Action<ICCInfoCallbackContract> a_fire, EventArgs a_evt )
        {
            if( null == a_cb )
            {
                return;
            }
            try
            {
                a_fire( a_cb.Interface );
            }
            catch( Exception e )
            {
                Log.Module.ERROR( () => string.Format( "FireInfoEvent {0} to {1} failed: {2}", a_evt, a_cb?.ClientControl, e ) );
            }
        }

        public void FireInfoEvent( object a_sender, EventArgs a_evt )
        {
            // A null event throws even before the disposed check.
            if( null == a_evt )
            {
                throw new ArgumentNullException( "a_evt" );
            }

            if( m_disposed )
            {
                return;
            }

            // Takes a list from Callbacks at call time. With no callbacks, there is nothing to
            // send.
            List<ATCallbackContractWrapper<ICCInfoCallbackContract>> list = Callbacks.ToList();
            if( 0 == list.Count )
            {
                return;
            }
            try
            {
                // The type checks run in a fixed order, and the first match is sent and then
                // returns, so one event triggers at most one callback method.
                ATCallCenterAgentInfoEventArgs agentInfo = a_evt as ATCallCenterAgentInfoEventArgs;
                if( agentInfo != null )
                {
                    list.ForEach( cb => FireInfoEvent( cb, i => i.OnAgentInfo( agentInfo ), a_evt ) );
                    return;
                }
                ATCallCenterQueueInfoEventArgs queueInfo = a_evt as ATCallCenterQueueInfoEventArgs;
                if( queueInfo != null )
                {
                    list.ForEach( cb => FireInfoEvent( cb, i => i.OnQueueInfo( queueInfo ), a_evt ) );
                    return;
                }
                ATCallCenterQueueCallInfoEventArgs queueCallInfo = a_evt as ATCallCenterQueueCallInfoEventArgs;
                if( queueCallInfo != null )
                {
                    list.ForEach( cb => FireInfoEvent( cb, i => i.OnQueueCallInfo( queueCallInfo ), a_evt ) );
                    return;
                }
                ATCallCenterConfigChangedInfoEventArgs configChangedInfo = a_evt as ATCallCenterConfigChangedInfoEventArgs;
                if( configChangedInfo != null )
                {
                    list.ForEach( cb => FireInfoEvent( cb, i => i.OnConfigChangedInfo( configChangedInfo ), a_evt ) );
                    return;
                }
                // An event of any other type reaches no client and is only logged.
                Log.Module.ERROR( () => string.Format( "Unknown event: {0}", a_evt ) );
            }
            catch( Exception e )
            {
                Log.Module.ERROR( e );
            }
        }
    }
}
