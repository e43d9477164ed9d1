/*
 * Keeps one user's call-center view: the containers the user belongs to, the user's client WCF
 * sessions, a license flag, AnyDevice line status and agent timing parameters. Container, user,
 * queue and agent events are pushed through a serial queue to every client session. When the user
 * has no license, events are filtered and container and queue DTOs are masked first. Agent state
 * and parameter changes are routed to the first container where the user has an agent entry, and
 * the caller blocks until the result callback fires or a 20 second timeout passes. An auto-break
 * switches the agent to WrapUp after a configured delay and can later roll back to the previous
 * state. All auto-break fields are shared between caller threads and background tasks under
 * m_syncAutoBreak.
 */
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.ScheduleCollection.Public;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.TPL;

namespace CALBEREL.Atlas.CallCenter;

/// <summary>
/// A user-level facade over the containers. It never changes agent or queue state itself; it
/// forwards actions to CCContainer.DoAgentChange or DoQueueChange and fans events out to the
/// registered sessions.
/// </summary>
internal class CCUser : CCBaseUserData
{
    /// <summary>
    /// Containers are keyed by container ID, so adding a second container with the same ID fails
    /// instead of replacing the first.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CCContainer> m_containers = new ConcurrentDictionary<Guid, CCContainer>();
    /// <summary>
    /// Sessions are keyed by SessionId. The values are copied to an array each time an event is
    /// delivered, so adding or removing a session never disturbs a delivery that is already
    /// running.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientWcfSession> m_clientSessions = new ConcurrentDictionary<string, ClientWcfSession>();
    /// <summary>
    /// Serializes session add/remove, the user snapshot and license changes. Monitor locks are
    /// reentrant, so SetLicense can build the snapshot while it already holds this lock.
    /// </summary>
    private readonly object m_syncRoot = new object();
    /// <summary>
    /// Guards m_autoBreak, m_autoBreakRollback, m_autoBreakTime and m_autoBreakTag, which are read
    /// and written both by callers and by the delayed background tasks.
    /// </summary>
    private readonly object m_syncAutoBreak = new object();
    private readonly ATTaskQueueEx m_eventQueue = new ATTaskQueueEx(null);
    /// <summary>
    /// Stays Unknown until SetHasAnyDevice is called. Only the value No triggers the Params
    /// rejection and the OnBreak cause rewrite; Unknown is treated like Yes.
    /// </summary>
    private HasAnyDeviceStatus m_hasAnyDevice;

    /// <summary>
    /// The active auto-break handle, or null. The background tasks compare their own handle against
    /// this field by reference, so clearing or replacing it is how a pending activation or rollback
    /// is told to stop.
    /// </summary>
    private IDisposable m_autoBreak;

    /// <summary>
    /// UTC time at which WrapUp was set successfully. The rollback uses it to work out how much of
    /// the rollback delay is still left.
    /// </summary>
    private DateTime m_autoBreakTime = DateTime.MinValue;

    /// <summary>
    /// The state the agent had before the auto-break. Unknown means the switch to WrapUp has not
    /// happened (yet), so there is nothing to restore.
    /// </summary>
    private ATCallCenterAgentSimpleState m_autoBreakRollback;
    /// <summary>
    /// A local-time string that identifies one auto-break across its log lines.
    /// </summary>
    private string m_autoBreakTag;
    /// <summary>
    /// Milliseconds that each synchronous agent change waits for its result callback: 20000 ms,
    /// that is 20 seconds.
    /// </summary>
    private const int Timeout = 20000;

    private const string AutoBreakTimeFormat = "HH:mm:ss.fff";

    /// <summary>
    /// When false, FireEvent filters and masks events, snapshots are masked, and ChangeAgent and
    /// ChangeQueue throw.
    /// </summary>
    internal bool HasLicense { get; private set; }

    public CCUser(ATGuid a_userGuid, ATUri a_xmppAddress, string a_userDisplayName, bool a_hasLicense) : base(a_userGuid, a_xmppAddress, a_userDisplayName)
    {
        HasLicense = a_hasLicense;
    }

    /// <summary>
    /// Read without taking m_syncAutoBreak, so the value can change right after it is returned.
    /// </summary>
    public IDisposable AutoBreak => m_autoBreak;

    /// <summary>
    /// These four agent timing values are reloaded from CCGlobalSettings on every ChangeAgent call.
    /// CheckAndUpdateAgentParameters overwrites only the ones that a change request flags.
    /// </summary>
    private string AgentCallTimeout { get; set; }

    private string AgentRejectDelayTime { get; set; }

    private string AgentBusyDelayTime { get; set; }

    private string AgentNoAnswerDelayTime { get; set; }

    /// <summary>
    /// Returns the current auto-break handle if one exists. Otherwise it creates a handle, stores
    /// it, and starts a task that switches the agent to WrapUp after CallCenterAutoBreakDelay. The
    /// callback given to ATDisposeOnce carries out the matching rollback. Repeated calls while a
    /// handle is active return that same handle and start nothing new.
    /// </summary>
    public IDisposable GetOrAddAutoBreak()
    {
        lock (m_syncAutoBreak)
        {
            // AutoBreak is already active?
            if (null != m_autoBreak)
            {
                return m_autoBreak;
            }

            // Reset so that a rollback that runs before the activation succeeds only clears the
            // handle and leaves the agent state alone.
            m_autoBreakRollback = ATCallCenterAgentSimpleState.Unknown;

            // Create the auto-break when there is no active auto-break yet
            ATDisposeOnce autoBreak = new ATDisposeOnce(self =>
            {
                // Try to rollback x time after actual start
                // Wait with the whole "reset" activity until the rollback time is reached

                Task.Run(async () =>
                {
                    TimeSpan delay = TimeSpan.Zero;
                    lock (m_syncAutoBreak)
                    {
                        // If another handle has replaced this one, or CancelAutoBreak has cleared
                        // it, delay stays zero and the second lock block returns early.
                        if (self == m_autoBreak)
                        {
                            // Activation not done yet?
                            if (m_autoBreakRollback == ATCallCenterAgentSimpleState.Unknown)
                            {
                                // Clearing the field makes the pending activation task see a
                                // mismatch, so it logs "canceled" and does not switch to WrapUp.
                                m_autoBreak = null;

                                Log.Module.TRACE(() => string.Format("AutoBreak({0}) - Activate for user '{1}' canceled by Rollback", m_autoBreakTag, XPhoneXmppAddress));

                                return;
                            }

                            // Check the delay
                            delay = (DateTime.UtcNow - m_autoBreakTime);

                            // Rollback faster than configured?
                            // Delay is not reached? Wait for the rest of it.
                            if (delay < ATConfigFile.CallCenterAutoBreakRollbackDelay)
                            {
                                delay = ATConfigFile.CallCenterAutoBreakRollbackDelay - delay;
                            }
                            else
                            {
                                delay = TimeSpan.Zero;
                            }
                            Log.Module.TRACE(() => string.Format("AutoBreak({0}) - Rollback for user '{1}' delayed by {2} ms", m_autoBreakTag, XPhoneXmppAddress, delay.TotalMilliseconds));
                        }
                    }

                    // The wait happens outside the lock, so other auto-break calls and state
                    // changes are not blocked during it.
                    await Task.Delay(delay).ConfigureAwait(false);

                    // Do agent change synchronized with other activities to avoid changes while setting the agent state
                    lock (m_syncAutoBreak)
                    {
                        try
                        {
                            // Checked again because CancelAutoBreak or a new auto-break may have
                            // replaced the handle during the delay.
                            if (self != m_autoBreak)
                            {
                                return;
                            }

                            // Cleared before any of the checks below, so every early return still
                            // leaves no active auto-break.
                            m_autoBreak = null;

                            if (m_autoBreakRollback == ATCallCenterAgentSimpleState.Unknown)
                            {
                                return;
                            }

                            // The rollback only happens while the agent is still in WrapUp or
                            // NotReachable. If the agent has moved to another state in the
                            // meantime, that state is kept.
                            ATCallCenterAgentSimpleState state = GetAgentState();
                            if (state != ATCallCenterAgentSimpleState.WrapUp &&
                                state != ATCallCenterAgentSimpleState.NotReachable)
                            {
                                return;
                            }

                            Log.Module.TRACE(() => string.Format("AutoBreak({0}) - Rollback to '{1}' for user '{2}'", m_autoBreakTag, m_autoBreakRollback, XPhoneXmppAddress));

                            // The cause is not AutoBreak, so TryChangeAgentState calls
                            // CancelAutoBreak, which takes m_syncAutoBreak again on this thread.
                            // The wait of up to Timeout for the result happens while this lock is
                            // held.
                            if (TryChangeAgentState(m_autoBreakRollback, ATCallCenterAgentChangeStateCause.AutoBreakRollback))
                            {
                                Log.Module.TRACE(() => string.Format("AutoBreak({0}) - Rollback for user '{1}' done", m_autoBreakTag, XPhoneXmppAddress));
                            }
                            else
                            {
                                Log.Module.WARNING(() => string.Format("AutoBreak({0}) - Rollback to '{1}' for user '{2}' failed", m_autoBreakTag, m_autoBreakRollback, XPhoneXmppAddress));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Module.ERROR(() => string.Format("AutoBreak reset for user '{0}' failed: {1}", XPhoneXmppAddress, ex), ATLogLevel.INFO);
                        }
                    }
                });
            }, null);

            // The tag has the form "14:03:27.512": local clock time to the millisecond.
            string autoBreakTag = DateTime.Now.ToString(AutoBreakTimeFormat);

            // Stored before the activation task starts, so the task's identity check can match
            // this handle.
            m_autoBreak = autoBreak;
            m_autoBreakTag = autoBreakTag;

            Task.Run(async () =>
            {
                // During this delay, a rollback or CancelAutoBreak can clear m_autoBreak and so
                // stop the activation.
                await Task.Delay(ATConfigFile.CallCenterAutoBreakDelay).ConfigureAwait(false);
                lock(m_syncAutoBreak)
                {
                    // Set to true as soon as this handle is found to be current, and set back to
                    // false only after WrapUp succeeds. If the state is not eligible, the change
                    // fails or an exception occurs, the finally block clears the handle so that a
                    // later GetOrAddAutoBreak starts fresh.
                    bool resetAutoBreak = false;
                    try
                    {
                        if (autoBreak == m_autoBreak)
                        {
                            resetAutoBreak = true;
                            ATCallCenterAgentSimpleState state = GetAgentState();
                            // Only agents in Available, AvailableWithWrapUp or WrapUp are
                            // switched. Any other state, for example OnBreak, is skipped and the
                            // handle is dropped.
                            if (state == ATCallCenterAgentSimpleState.Available ||
                                state == ATCallCenterAgentSimpleState.AvailableWithWrapUp ||
                                state == ATCallCenterAgentSimpleState.WrapUp)
                            {
                                Log.Module.TRACE(() => string.Format("AutoBreak({0}) - TryChangeAgentState 'WrapUp' for user '{1}'", autoBreakTag, XPhoneXmppAddress));

                                // The cause AutoBreak makes TryChangeAgentState (and ChangeAgent)
                                // leave this auto-break in place instead of cancelling it.
                                if (TryChangeAgentState(ATCallCenterAgentSimpleState.WrapUp, ATCallCenterAgentChangeStateCause.AutoBreak))
                                {
                                    resetAutoBreak = false;
                                    // The state before the switch is remembered; for example, an
                                    // agent in Available goes to WrapUp and the rollback restores
                                    // Available.
                                    m_autoBreakRollback = state;
                                    m_autoBreakTime = DateTime.UtcNow;

                                    Log.Module.TRACE(() => string.Format("AutoBreak({0}) - 'WrapUp' for user '{1}' active", autoBreakTag, XPhoneXmppAddress));
                                }
                                else
                                {
                                    Log.Module.WARNING(() => string.Format("AutoBreak({0}) - TryChangeAgentState to 'WrapUp' for user '{1}' failed", autoBreakTag, XPhoneXmppAddress));
                                }
                            }
                            else
                            {
                                Log.Module.WARNING(() => string.Format("AutoBreak({0}) - Activate for user '{1}' skipped, state={2}", autoBreakTag, XPhoneXmppAddress, state));
                            }
                        }
                        else
                        {
                            // The handle was cleared or replaced during the delay, by a rollback
                            // before activation or by CancelAutoBreak.
                            Log.Module.WARNING(() => string.Format("AutoBreak({0}) - Activate for user '{1}' canceled", autoBreakTag, XPhoneXmppAddress));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(() => string.Format("AutoBreak({0}) for user '{1}' failed: {2}", autoBreakTag, XPhoneXmppAddress, ex), ATLogLevel.INFO);
                    }
                    finally
                    {
                        if (resetAutoBreak)
                        {
                            m_autoBreak = null;
                        }
                    }
                }
            });

            // Still inside the lock, so this is the handle created above: the activation task
            // cannot clear it until the lock is released.
            return m_autoBreak;
        }
    }

    /// <summary>
    /// Clears the handle under the lock. Both the pending activation task and the rollback task
    /// then see a mismatch and do nothing, so the agent state stays as it is. The handle itself is
    /// not disposed here. The log line is written outside the lock, and only if a handle existed.
    /// </summary>
    public void CancelAutoBreak()
    {
        string autoBreakTag;
        IDisposable autoBreak;

        lock (m_syncAutoBreak)
        {
            autoBreak = m_autoBreak;
            autoBreakTag = m_autoBreakTag;
            m_autoBreak = null;

        }
        if (null != autoBreak)
        {
            Log.Module.TRACE(() => string.Format("AutoBreak({0}) - Activate/Rollback for user '{1}' canceled", autoBreakTag, XPhoneXmppAddress));
        }
    }

    /// <summary>
    /// Throws if a_container is null. Returns false, with a log entry, when a container with the
    /// same ID is already registered or the add throws.
    /// </summary>
    public bool TryAddContainer(CCContainer a_container)
    {
        if (a_container == null)
        {
            throw new ArgumentNullException("a_container");
        }

        try
        {
            if (!m_containers.TryAdd(a_container.ID, a_container))
            {
                Log.Module.ERROR(() => string.Format("{0} Could not add the container '{1}' ({2})", this, a_container.Name, a_container.ID));
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(ex);
        }

        return false;
    }

    /// <summary>
    /// Counts only the registered containers; GetUserAsAgentCount counts agent queues.
    /// </summary>
    public int ContainerCount => m_containers.Count;

    /// <summary>
    /// Throws if a_container is null. Removal goes by ID alone, so a different instance with the
    /// same ID removes the registered one. Returns false when the ID is not present.
    /// </summary>
    public bool TryRemoveContainer(CCContainer a_container)
    {
        if (a_container == null)
        {
            throw new ArgumentNullException("a_container");
        }

        try
        {
            if (!m_containers.TryRemove(a_container.ID, out var _))
            {
                Log.Module.ERROR(() => string.Format("{0} Could not remove the container '{1}' ({2})", this, a_container.Name, a_container.ID));
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(ex);
        }

        return false;
    }

    /// <summary>
    /// Returns false when a session with the same SessionId is already registered; the existing
    /// session is kept.
    /// </summary>
    public bool AddSession(ClientWcfSession a_session)
    {
        if (a_session == null)
        {
            throw new ArgumentNullException(string.Format("{0} a_seesion may not be null!", this));
        }

        lock (m_syncRoot)
        {
            Log.Module.INFO(() => string.Format("{0} Add session for Host'{1}'.", this, a_session.ClientLocation), ATLogLevel.BUSINESS);
            return m_clientSessions.TryAdd(a_session.SessionId, a_session);
        }
    }

    /// <summary>
    /// Returns false when the SessionId is not registered.
    /// </summary>
    public bool RemoveSession(ClientWcfSession a_session)
    {
        if (a_session == null)
        {
            throw new ArgumentNullException("a_seesion may not be null!");
        }

        lock (m_syncRoot)
        {
            Log.Module.INFO(() => string.Format("{0} Remove session for Host'{1}'.", this, a_session.ClientLocation), ATLogLevel.BUSINESS);
            return m_clientSessions.TryRemove(a_session.SessionId, out var _);
        }
    }

    /// <summary>
    /// Set only by SetAgentLineAddressNo. It is passed along with every agent change and used as
    /// the line address in a contact change.
    /// </summary>
    public string AgentLineAddressNo { get; private set; }

    /// <summary>
    /// Sums the queue counts of the user's agent over every container where the user is a queue
    /// agent. Example: queue agent in two containers with 3 and 2 queues gives 5. It is not a count
    /// of containers.
    /// </summary>
    internal int GetUserAsAgentCount()
    {
        int agentQueueCount = 0;
        foreach (CCContainer ccContainer in m_containers.Values)
        {
            if (ccContainer.User.TryGetValue(XPhoneXmppAddress, out var ccContainerUser)&& ccContainerUser.IsQueueAgent)
            {
                agentQueueCount += ccContainerUser.Agent.Queues.Count;
            }
        }

        return agentQueueCount;
    }

    /// <summary>
    /// Events are delivered on the user's serial queue, in the order they were fired, so the caller
    /// never waits for WCF clients. Exceptions inside the queue are logged there.
    /// </summary>
    public void FireEvent(EventArgs a_evt, SessionEventType a_type)
    {
        if (a_evt == null)
        {
            throw new ArgumentNullException("a_evt");
        }

        try
        {
            m_eventQueue.EnqueueAction(delegate
            {
                // The snapshot is taken when the queued action runs, not when the event is fired.
                // Sessions added in between therefore also receive the event.
                ClientWcfSession[] sessionSnapshot = m_clientSessions.Values.ToArray();
                for (int i = 0; i < sessionSnapshot.Length; i++)
                {
                    // The switch runs once per session. Any return in it leaves the whole queued
                    // action, so a suppressed event reaches no session at all.
                    switch (a_type)
                    {
                        case SessionEventType.Container:
                            {
                                // For unlicensed users, added containers and added queues are
                                // masked in place on the event's DTO before sending. With several
                                // sessions, the masking is applied again on each pass.
                                if (!HasLicense)
                                {
                                    ATCallCenterContainerChangedEventArgs aTCallCenterContainerChangedEventArgs = a_evt as ATCallCenterContainerChangedEventArgs;
                                    switch (aTCallCenterContainerChangedEventArgs.Type)
                                    {
                                        case ATCallCenterContainerEventType.Added:
                                            {
                                                ContainerLicenseAdaption((a_evt as ATCallCenterContainerAddedEventArgs).Container);
                                                break;
                                            }
                                        case ATCallCenterContainerEventType.QueueAdded:
                                            {
                                                QueueLicenseAdaption((a_evt as ATCallCenterContainerQueueAddedEventArgs).Queue);
                                                break;
                                            }
                                    }
                                }

                                sessionSnapshot[i].FireOnContainerChange("CCUser.FireEvent", a_evt as ATCallCenterContainerChangedEventArgs);
                                break;
                            }
                        case SessionEventType.Queue:
                            {
                                // Unlicensed users get no live queue statistics, state, caller,
                                // threshold, interval or report events. Other queue event types
                                // still pass.
                                if (!HasLicense)
                                {
                                    ATCallCenterQueueChangedEventArgs aTCallCenterQueueChangedEventArgs = a_evt as ATCallCenterQueueChangedEventArgs;
                                    switch (aTCallCenterQueueChangedEventArgs.Type)
                                    {
                                        case ATCallCenterQueueEventType.CurrentUserWaitingChanged:
                                        case ATCallCenterQueueEventType.CurrentAgentWaitingChanged:
                                        case ATCallCenterQueueEventType.CurrentUserTalkingChanged:
                                        case ATCallCenterQueueEventType.CurrentAgentTalkingChanged:
                                        case ATCallCenterQueueEventType.StateChanged:
                                        case ATCallCenterQueueEventType.CallerChanged:
                                        case ATCallCenterQueueEventType.CallerLongestWaitingTimeChanged:
                                        case ATCallCenterQueueEventType.TotalWarningThresholdChanged:
                                        case ATCallCenterQueueEventType.TotalAlarmThresholdChanged:
                                        case ATCallCenterQueueEventType.IntervalChanged:
                                        case ATCallCenterQueueEventType.StartTimeChanged:
                                        case ATCallCenterQueueEventType.IntervalSteppingLimitChanged:
                                        case ATCallCenterQueueEventType.IntervalStepChanged:
                                        case ATCallCenterQueueEventType.ReportMetricDisplayOptionsChanged:
                                            {
                                                return;
                                            }
                                    }
                                }

                                sessionSnapshot[i].FireOnQueueChange("CCUser.FireEvent", a_evt as ATCallCenterQueueChangedEventArgs);
                                break;
                            }
                        case SessionEventType.Agent:
                            {
                                ATCallCenterAgentChangedEventArgs aTCallCenterAgentChangedEventArgs = a_evt as ATCallCenterAgentChangedEventArgs;
                                // Unlicensed users receive only their own agent state changes, and
                                // no capability changes at all.
                                if (!HasLicense)
                                {
                                    switch (aTCallCenterAgentChangedEventArgs.Type)
                                    {
                                        case ATCallCenterAgentEventType.StateChanged:
                                            if (aTCallCenterAgentChangedEventArgs.XmppAddress != XPhoneXmppAddress)
                                            {
                                                return;
                                            }

                                            break;
                                        case ATCallCenterAgentEventType.CapabilitiesChanged:
                                            return;
                                    }
                                }

                                // With no AnyDevice line, an OnBreak state change gets its cause
                                // rewritten to NoAnyDeviceLine on the shared event object itself.
                                // This is not done while the status is Unknown.
                                if (m_hasAnyDevice == HasAnyDeviceStatus.No &&
                                    aTCallCenterAgentChangedEventArgs.Type == ATCallCenterAgentEventType.StateChanged)
                                {
                                    ATCallCenterAgentStateChangedEventArgs stateChangedEvt = aTCallCenterAgentChangedEventArgs as ATCallCenterAgentStateChangedEventArgs;
                                    if (stateChangedEvt.State == ATCallCenterAgentSimpleState.OnBreak)
                                    {
                                        stateChangedEvt.UpdateCause(ATCallCenterAgentChangeStateCause.NoAnyDeviceLine);
                                    }
                                }

                                sessionSnapshot[i].FireOnAgentChange("CCUser.FireEvent", aTCallCenterAgentChangedEventArgs);
                                break;
                            }
                        case SessionEventType.User:
                            {
                                // The user's own Added event is turned into a ContainerAdded event
                                // that carries the full container DTO from m_containers. If that
                                // container is not registered, nothing is sent. All other user
                                // events are forwarded unchanged.
                                ATCallCenterUserEventArgs userEvt = a_evt as ATCallCenterUserEventArgs;
                                //User added to Container (on subscribe to Container)
                                if (userEvt.Type == ATCallCenterUserEventType.Added && userEvt.XmppAddress == XPhoneXmppAddress)
                                {
                                    if (m_containers.TryGetValue((userEvt as ATCallCenterUserAddedEventArgs).ContainerID, out var ccContainer))
                                    {
                                        ATCallCenterContainerDTO containerDTO = ccContainer.GetInterfaceObject();
                                        ATCallCenterContainerAddedEventArgs evt = new ATCallCenterContainerAddedEventArgs(containerDTO.ID, XPhoneXmppAddress, containerDTO);
                                        sessionSnapshot[i].FireOnContainerChange("CCUser.FireEvent", evt);
                                    }
                                }
                                else
                                {
                                    sessionSnapshot[i].FireOnUserChange("CCUser.FireEvent", userEvt);
                                }

                                break;
                            }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Catches only failures to queue the action. Failures inside the action are handled by
            // the queue.
            Log.Module.ERROR(() => string.Format("{0} {1}", this, ex.Message));
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate or change the list without affecting the registered
    /// sessions.
    /// </summary>
    internal List<ClientWcfSession> GetClientSessions()
    {
        return new List<ClientWcfSession>(m_clientSessions.Values.ToArray());
    }

    /// <summary>
    /// Routes an agent action to the container named by a_detail.ContainerID and passes
    /// a_resultAction on to it. Throws for a null detail, a missing license, or a Params action
    /// while the user is known to have no AnyDevice line. If no container matches, the action is
    /// only logged and a_resultAction is not called.
    /// </summary>
    public void ChangeAgent(ATCallCenterAgentActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction)
    {
        // Any state change that does not come from the auto-break cancels it. This runs before the
        // null check because the pattern match is false for null.
        if (a_detail is ATCallCenterAgentActionChangeState atCallCenterAgentActionChangeState &&
            atCallCenterAgentActionChangeState.ChangeCause != ATCallCenterAgentChangeStateCause.AutoBreak)
        {
                CancelAutoBreak();
        }

        if (a_detail == null)
        {
            throw new ArgumentNullException("a_detail");
        }

        if (!HasLicense)
        {
            throw new InvalidOperationException(this.XPhoneDisplayName + " - No license available!");
        }

        if (a_detail.ActionType == ATCallCenterAgentChangeAction.Params && m_hasAnyDevice == HasAnyDeviceStatus.No)
        {
            Log.Module.ERROR(() => $"{this} Agent {this.XPhoneDisplayName} has no AnyDevice line!");
            throw new ATException(StringHelper.AgentHasNoAnyDeviceLineResourceString);
        }

        try
        {
            // Reloaded on every call, so any value stored earlier by CheckAndUpdateAgentParameters
            // is replaced by the global settings here.
            AgentCallTimeout = CCGlobalSettings.Instance.AgentCallTimeout;
            AgentRejectDelayTime = CCGlobalSettings.Instance.AgentRejectDelayTime;
            AgentBusyDelayTime = CCGlobalSettings.Instance.AgentBusyDelayTime;
            AgentNoAnswerDelayTime = CCGlobalSettings.Instance.AgentNoAnswerDelayTime;

            if (m_containers.TryGetValue(a_detail.ContainerID, out var ccContainer))
            {
                ccContainer.DoAgentChange(base.XPhoneXmppAddress, a_detail, AgentLineAddressNo, a_resultAction);
            }
            else
            {
                Log.Module.ERROR(() => $"{this} No container found!");
            }
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(() => $"{this} {ex.Message}");
            // Logged and rethrown, so callers such as TryChangeAgentState see the original
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Synchronously changes the agent state through the first container where the user has an
    /// agent entry. Returns false if there is no such container, on timeout or failure, or if
    /// ChangeAgent throws (for example without a license); exceptions are logged, not rethrown.
    /// Unless the cause is AutoBreak, a pending auto-break is cancelled first.
    /// </summary>
    internal bool TryChangeAgentState(ATCallCenterAgentSimpleState a_state, ATCallCenterAgentChangeStateCause a_cause = ATCallCenterAgentChangeStateCause.Unknown)
    {
        bool changeAgentResult = false;

        try
        {
            if (a_cause != ATCallCenterAgentChangeStateCause.AutoBreak)
            {
                CancelAutoBreak();
            }

            // We search for a valid container user (there is actually only one for each user) - Maybe in line callcenter not started yet?
            foreach (CCContainer ccContainer in m_containers.Values.ToList())
            {
                if (ccContainer.User.TryGetValue(XPhoneXmppAddress, out CCContainerUser tempContainerUser) && (null != tempContainerUser.Agent))
                {
                    // Bridges the asynchronous result callback to a blocking wait. TrySetResult
                    // does not throw if the callback arrives after the result is already set.
                    TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
                    ChangeAgent(new ATCallCenterAgentActionChangeState(Guid.NewGuid(), ccContainer.ID, a_state, a_cause), (string a_ID, ATCallCenterResultEventArgs a_args) => completionSource.TrySetResult(a_args.Success));

                    // Wait until task complete or timeout; returns false on timeout or failure
                    changeAgentResult = completionSource.Task.Wait(Timeout) && completionSource.Task.Result;

                    // Only the first container with an agent entry is used. Success, failure or
                    // timeout all end the search.
                    if (changeAgentResult)
                    {
                        break;
                    }

                    Log.Module.ERROR(() => string.Format("Timeout or failure while setting state '{0}' for user '{1}'", a_state, XPhoneXmppAddress));
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(() => $"{this} {ex.Message}");
        }

        return changeAgentResult;
    }

    /// <summary>
    /// Stores the flagged parameter values, then sends up to two agent actions to the first
    /// container where the user has an agent entry: a contact change when the call timeout flag is
    /// set, and a params change when any delay flag is set. Each is awaited for up to Timeout, and
    /// the first failure returns false. If the agent has no Contact, or no relevant flag is set,
    /// nothing is sent and false is returned.
    /// </summary>
    internal bool TryChangeAgentParameters(string a_agentCallTimeout, string a_agentRejectDelayTime, string a_agentBusyDelayTime, string a_agentNoAnswerDelayTime, AgentParameterChangeStatus a_agentParamsChangedStatus)
    {
        bool changeAgentResult = false;
        // With status Unknown, nothing is stored or sent.
        if (a_agentParamsChangedStatus == AgentParameterChangeStatus.Unknown)
        {
            return changeAgentResult;
        }

        // We search for a valid container user (there is actually only one for each user) - Maybe in line callcenter not started yet?
        CCContainerUser containerUserTemp = null;
        CCContainer containerTemp = null;

        foreach (CCContainer ccContainer in m_containers.Values.ToList())
        {
            if (ccContainer.User.TryGetValue(XPhoneXmppAddress, out CCContainerUser tempContainerUser) && (null != tempContainerUser.Agent))
            {
                containerUserTemp = tempContainerUser;
                containerTemp = ccContainer;
                break;
            }
        }

        // Without a container user that has an agent entry, nothing is changed, not even the
        // stored parameters.
        if (null == containerUserTemp || null == containerTemp)
        {
            Log.Module.ERROR(() => $"No valid container user found for user '{XPhoneXmppAddress}'");
            return changeAgentResult;
        }

        // Only the changedParameters should be overwritten
        (string agentCallTimeout, string agentRejectDelayTime, string agentBusyDelayTime, string agentNoAnswerDelayTime) agentParameters = (a_agentCallTimeout, a_agentRejectDelayTime, a_agentBusyDelayTime, a_agentNoAnswerDelayTime);
        // Stored before the actions are built, because the params action reads the values from
        // these properties.
        this.CheckAndUpdateAgentParameters(agentParameters, a_agentParamsChangedStatus);

        TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
        // Check if login exists, this applies to contact profiles already here, are bound to profiles
        if (!string.IsNullOrEmpty(containerUserTemp.Agent.Contact))
        {
            if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AgentCallTimeoutChanged) != 0)
            {
                // The contact change carries only the container ID and AgentLineAddressNo; the
                // call timeout value is not part of this action.
                ChangeAgent(new ATCallCenterAgentActionChangeContact(Guid.NewGuid(), containerTemp.ID, this.AgentLineAddressNo), (string a_ID, ATCallCenterResultEventArgs a_args) => completionSource.TrySetResult(a_args.Success));

                // Wait until task complete or timeout; returns false in case of timeout or failure
                changeAgentResult = completionSource.Task.Wait(Timeout) && completionSource.Task.Result;
                if (!changeAgentResult)
                {
                    Log.Module.ERROR(() => string.Format("Timeout or failure while setting agent call timeout '{0}' for user '{1}'", a_agentCallTimeout, XPhoneXmppAddress));
                    return changeAgentResult;
                }
            }

            // A bitwise test against AnyDelayTimeParameterChanged. The delay values go out in one
            // params action, even when only one of them is flagged.
            if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AnyDelayTimeParameterChanged) != 0)
            {
                // A separate completion source, because the first one may already be completed by
                // the contact change.
                TaskCompletionSource<bool> paramsCompletionSource = new TaskCompletionSource<bool>();
                ChangeAgent(new ATCallCenterAgentActionChangeParams(Guid.NewGuid(), containerTemp.ID, this.AgentCallTimeout, this.AgentRejectDelayTime, this.AgentBusyDelayTime, this.AgentNoAnswerDelayTime), (string a_ID, ATCallCenterResultEventArgs a_args) => paramsCompletionSource.TrySetResult(a_args.Success));

                // Wait until task complete or timeout; returns false in case of timeout or failure
                changeAgentResult = paramsCompletionSource.Task.Wait(Timeout) && paramsCompletionSource.Task.Result;
                if (!changeAgentResult)
                {
                    Log.Module.ERROR(() => string.Format("Timeout or failure while setting reject_delay_time '{0}', reject_busy_time '{1}', no_answer_delay_time '{2}' for user '{3}'", a_agentRejectDelayTime, a_agentBusyDelayTime, a_agentNoAnswerDelayTime, XPhoneXmppAddress));
                    return changeAgentResult;
                }
            }
        }

        return changeAgentResult;
    }

    /// <summary>
    /// Reads the agent state from every container where the user is an agent. If there is more than
    /// one, the container enumerated last wins. Returns Unknown when there is none or when an
    /// exception occurs.
    /// </summary>
    internal ATCallCenterAgentSimpleState GetAgentState()
    {
        ATCallCenterAgentSimpleState state = ATCallCenterAgentSimpleState.Unknown;

        try
        {
            foreach (CCContainer ccContainer in m_containers.Values)
            {
                if (ccContainer.User.TryGetValue(XPhoneXmppAddress, out var ccContainerUser) && ccContainerUser.IsAgent)
                {
                    state = CCHelper.AgentStateToATCallCenterAgentSimpleState(ccContainerUser.Agent.State);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(() => $"{this} {ex.Message}");
        }

        return state;
    }

    /// <summary>
    /// Forwards a queue action to the container with a matching ID. If none matches, the call does
    /// nothing and a_resultAction is not called. Exceptions are logged and rethrown.
    /// </summary>
    public void ChangeQueue(ATCallCenterQueueActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction)
    {
        if (a_detail == null)
        {
            throw new ArgumentNullException($"{this} 'a_detail' may not be null!");
        }

        if (!this.HasLicense)
        {
            throw new InvalidOperationException(this.XPhoneDisplayName + " - No license available!");
        }

        try
        {
            if (m_containers.TryGetValue(a_detail.ContainerID, out var ccContainer))
            {
                ccContainer.DoQueueChange(base.XPhoneXmppAddress, a_detail, a_resultAction);
            }
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(() => $"{this} {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh container DTO for each registered container and masks each one when the user
    /// has no license. The result is built under m_syncRoot, so it is consistent with license
    /// changes.
    /// </summary>
    public ATCallCenterUserDTO GetATCallCenterUserSnapShot()
    {
        try
        {
            lock (m_syncRoot)
            {
                List<ATCallCenterContainerDTO> list = new List<ATCallCenterContainerDTO>();
                foreach (CCContainer ccContainer in m_containers.Values)
                {
                    ATCallCenterContainerDTO interfaceObject = ccContainer.GetInterfaceObject();
                    if (!HasLicense)
                    {
                        ContainerLicenseAdaption(interfaceObject);
                    }

                    list.Add(interfaceObject);
                }

                return new ATCallCenterUserDTO
                {
                    DisplayName = base.XPhoneDisplayName,
                    XmppAddress = base.XPhoneXmppAddress,
                    Container = list,
                    HasLicense = this.HasLicense
                };
            }
        }
        catch (Exception ex)
        {
            Log.Module.ERROR(() => $"{this} {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// The first check is a cheap early exit and the check inside the lock stops two callers from
    /// both applying the change. The event's snapshot is built after the flag changes, so it is
    /// already masked when the license is revoked. The event is fired after the lock is released.
    /// </summary>
    internal void SetLicense(bool a_hasLicense)
    {
        if (this.HasLicense == a_hasLicense)
        {
            return;
        }

        ATCallCenterUserChangedLicenseEventArgs evt = null;
        lock (m_syncRoot)
        {
            if (this.HasLicense == a_hasLicense)
            {
                return;
            }

            this.HasLicense = a_hasLicense;
            evt = new ATCallCenterUserChangedLicenseEventArgs(base.XPhoneXmppAddress, a_hasLicense, GetATCallCenterUserSnapShot());
            if (!this.HasLicense)
            {
                // On revocation, each container where the user is an agent is told to set OnBreak
                // without waiting for the result; failures are only traced. DoAgentChange is
                // called directly because ChangeAgent would now throw, HasLicense being false
                // already.
                m_containers.Values.ForEach(delegate (CCContainer c)
                {
                    try
                    {
                        if (c.User.TryGetValue(base.XPhoneXmppAddress, out var value) && value.IsAgent)
                        {
                            Guid actionId = Guid.NewGuid();
                            c.DoAgentChange(base.XPhoneXmppAddress, new ATCallCenterAgentActionChangeState(actionId, c.ID, ATCallCenterAgentSimpleState.OnBreak, ATCallCenterAgentChangeStateCause.Unknown), this.AgentLineAddressNo, delegate (string a_ID, ATCallCenterResultEventArgs a_args)
                            {
                                if (!a_args.Success)
                                {
                                    Log.Module.TRACE(() => "'" + this.XPhoneDisplayName + "' Message:" + a_args.ErrorMsg);
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.TRACE(() => ex);
                    }
                });
            }
        }

        if (evt != null)
        {
            this.FireEvent(evt, SessionEventType.User);
        }
    }

    /// <summary>
    /// After the first call the status is Yes or No and never returns to Unknown.
    /// </summary>
    internal void SetHasAnyDevice(bool a_hasAnyDevice)
    {
        m_hasAnyDevice = ((!a_hasAnyDevice) ? HasAnyDeviceStatus.No : HasAnyDeviceStatus.Yes);
    }

    internal void SetAgentLineAddressNo(string a_agentLineAddressNo)
    {
        this.AgentLineAddressNo = a_agentLineAddressNo;
    }

    /// <summary>
    /// Masks every queue of the container in place; a null Queues list is skipped.
    /// </summary>
    private void ContainerLicenseAdaption(ATCallCenterContainerDTO a_container)
    {
        a_container.Queues?.ForEach(delegate (ATCallCenterQueueDTO x)
        {
            QueueLicenseAdaption(x);
        });
    }

    /// <summary>
    /// Masks a queue DTO in place: callers are cleared, the state becomes Closed, both schedule
    /// fields are replaced from a fresh factory instance, calling-number data is emptied, and every
    /// agent is shown OnBreak with no capabilities.
    /// </summary>
    private void QueueLicenseAdaption(ATCallCenterQueueDTO a_queue)
    {
        IATScheduledWeekConfig anInstance = ATScheduledWeekConfigFactory.GetAnInstance();
        a_queue.Caller?.Clear();
        a_queue.State = ATCallCenterQueueState.Closed;
        a_queue.ScheduledWeekReadonly = anInstance.CreateReadonly();
        a_queue.ScheduledWeek = anInstance.GetOldObjForClientCompability();
        a_queue.CallingNumberData = new List<Tuple<string, string>>();
        a_queue.Agents?.ForEach(delegate (ATCallCenterAgentDTO a)
        {
            a.State = ATCallCenterAgentSimpleState.OnBreak;
            a.MaxCapabilities = ATCallCenterAgentCaps.None;
        });
    }

    /// <summary>
    /// Overwrites only fields whose flag is set and whose value differs. Example: with only
    /// AgentBusyDelayTimeChanged set, a busy time of "30" against a stored "20" updates the busy
    /// time, and the three other fields keep their values.
    /// </summary>
    private void CheckAndUpdateAgentParameters((string agentCallTimeout, string agentRejectDelayTime, string agentBusyDelayTime, string agentNoAnswerDelayTime) a_agentParameters, AgentParameterChangeStatus a_agentParamsChangedStatus)
    {
        if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AgentCallTimeoutChanged) != 0 &&
            a_agentParameters.agentCallTimeout != this.AgentCallTimeout)
        {
            this.AgentCallTimeout = a_agentParameters.agentCallTimeout;
        }

        if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AgentRejectDelayTimeChanged) != 0 &&
            a_agentParameters.agentRejectDelayTime != this.AgentRejectDelayTime)
        {
            this.AgentRejectDelayTime = a_agentParameters.agentRejectDelayTime;
        }

        if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AgentBusyDelayTimeChanged) != 0 &&
            a_agentParameters.agentBusyDelayTime != this.AgentBusyDelayTime)
        {
            this.AgentBusyDelayTime = a_agentParameters.agentBusyDelayTime;
        }

        if ((a_agentParamsChangedStatus & AgentParameterChangeStatus.AgentNoAnswerDelayTimeChanged) != 0 &&
            a_agentParameters.agentNoAnswerDelayTime != this.AgentNoAnswerDelayTime)
        {
            this.AgentNoAnswerDelayTime = a_agentParameters.agentNoAnswerDelayTime;
        }
    }

    /// <summary>
    /// The default, Unknown, covers users for whom SetHasAnyDevice has not been called yet.
    /// </summary>
    private enum HasAnyDeviceStatus
    {
        Unknown,
        Yes,
        No
    }
}
