/*
 * Keeps the shared call-center state: a map of users keyed by ATGuid and a map of active
 * containers keyed by configuration Guid, both kept in step with configuration and licence events.
 * Changes to either map run under one lock object, and most entry points first call Verify, which
 * throws ObjectDisposedException once the instance has been disposed. A user must be created with
 * GetOrAddUser before AddClient can attach a session, and RemoveUser only drops a user who is in
 * at most one container. Container additions and removals are reported as info events placed on a
 * task queue. Dispose deinitialises the containers and unsubscribes the handlers, and Renew then
 * replaces Instance.
 */
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.TPL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.CallCenter
{
  /// <summary>
  /// Reached only through the static Instance property because the constructor is private; each
  /// instance holds its own maps, lock and event subscriptions.
  /// </summary>
  sealed class CallCenterData : IDisposable
  {
    /// <summary>
    /// Set once, under m_syncRoot, in Dispose and never reset, so a disposed instance is replaced
    /// through Renew rather than reused.
    /// </summary>
    bool m_disposed;

    /// <summary>
    /// Instance created at type load, and anew by Renew at a start after Dispose; its constructor
    /// subscribes to configuration and licence events until Dispose.
    /// </summary>
    public static CallCenterData Instance { get; private set; } = new CallCenterData();

    /// <summary>
    /// A module start after a stop (Dispose) builds on a new instance.
    /// </summary>
    internal static void Renew()
    {
      // A live instance is kept, because a second live instance would subscribe a second set of
      // handlers to the same configuration and licence events.
      if (Instance.m_disposed)
      {
        Instance = new CallCenterData();
      }
    }

    /// <summary>
    /// Compared against SettingName after ToLowerInvariant in FetchGlobalSettingsFromConfiguration,
    /// so a setting named "AgentRejectDelayTime" in any letter case matches.
    /// </summary>
    const string AgentRejectDelayTime = "agentrejectdelaytime";
    const string AgentBusyDelayTime = "agentbusydelaytime";
    const string AgentNoAnswerDelayTime = "agentnoanswerdelaytime";
    const string AgentCallTimeout = "agentcalltimeout";

    /// <summary>
    /// Users keyed by their guid; every write to it happens under m_syncRoot. RemoveUser and
    /// Dispose leave entries in place unless the user's container count allows removal.
    /// </summary>
    readonly ConcurrentDictionary<ATGuid, CCUser> m_atGuidMap = new ConcurrentDictionary<ATGuid, CCUser>();
    /// <summary>
    /// Active containers keyed by configuration ID; AddContainer and OnConfigurationRemoved change
    /// it under m_syncRoot, while OnConfigurationUpdated, FireInfoSnapshot and the sound and
    /// exclusion handlers read it without taking the lock.
    /// </summary>
    ConcurrentDictionary<Guid, CCContainer> m_containers = new ConcurrentDictionary<Guid, CCContainer>();
    /// <summary>
    /// Single lock for both maps. C# lock is re-entrant on the same thread, so GetUser and
    /// GetAgentState can lock again when called from inside ForceCallerBreakOut or AddContainer.
    /// </summary>
    object m_syncRoot = new object();
    /// <summary>
    /// Info events and snapshots are enqueued here instead of being raised on the thread that
    /// changed the data.
    /// </summary>
    readonly ATTaskQueueEx m_infoEventQueue = new ATTaskQueueEx(null);

    #region Add

    /// <summary>
    /// Subscribes to every configuration and licence event this class handles; Dispose removes
    /// exactly this set of subscriptions.
    /// </summary>
    CallCenterData()
    {
      Services.CCConfigManager.CallCenterConfigurationAdded += OnConfigurationAdded;
      Services.CCConfigManager.CallCenterConfigurationUpdated += OnConfigurationUpdated;
      Services.CCConfigManager.CallCenterConfigurationRemoved += OnConfigurationRemoved;
      Services.CCConfigManager.SoundUpdated += OnSoundUpdated;
      Services.CCConfigManager.SoundRemoved += OnSoundRemoved;
      Services.CCConfigManager.ExclusionUpdated += OnExclusionUpdated;
      Services.CCConfigManager.ExclusionRemoved += OnExclusionRemoved;
      Services.CCConfigManager.CallCenterGlobalSettingsUpdated += OnCallCenterGlobalSettingsUpdated;

      Services.TeamDeskLicenseManager.OnCheckLicense += OnLicenseChanged;
    }

    /// <summary>
    /// The null check runs at once, so a caller gets ArgumentNullException immediately. Delivery to
    /// CallCenterInfoService happens later, when the queue runs the action, and any exception it
    /// raises is logged instead of propagating into the queue.
    /// </summary>
    internal void FireInfoEvent(EventArgs a_args)
    {
      if (a_args == null)
      {
        throw new ArgumentNullException(nameof(a_args));
      }

      m_infoEventQueue.EnqueueAction(
        () =>
        {
          try
          {
            CallCenterInfoService.Instance.FireInfoEvent(this, a_args);
          }
          catch (Exception ex)
          {
            Log.Module.ERROR(ex);
          }
        });
    }

    /// <summary>
    /// The container list is built when the queued action runs rather than at call time, so the
    /// snapshot shows the containers present at that moment.
    /// </summary>
    internal void FireInfoSnapshot()
    {
      m_infoEventQueue.EnqueueAction(
        () =>
        {
          try
          {
            // With no containers the list stays empty and a snapshot carrying an empty list is
            // still fired.
            List<ATCallCenterContainerDTO> containerList = new List<ATCallCenterContainerDTO>();
            foreach (CCContainer container in m_containers.Values)
            {
              containerList.Add(container.GetInterfaceObject());
            }

            ATCallCenterConfigSnapshotInfoEventArgs configSnapshot = (containerList != null) ? new ATCallCenterConfigSnapshotInfoEventArgs(containerList) : null;
            if (configSnapshot != null)
            {
              CallCenterInfoService.Instance.FireInfoEvent(this, configSnapshot);
            }
          }
          catch (Exception ex)
          {
            Log.Module.ERROR(ex);
          }
        });
    }

    /// <summary>
    /// Adds the specified session to the user with the given guid.<br />
    /// It is REQUIRED that the user was added before (see GetOrAddUser) for the respective a_userGuid!
    /// </summary>
    /// <param name="a_userGuid">The guid of the user the session belongs to.</param>
    /// <param name="a_session">The new Session that is to be added to the respective user object.</param>
    public void AddClient(ATGuid a_userGuid, ClientWcfSession a_session)
    {
      CCUser ccUser;

      if (a_session == null)
      {
        throw new ArgumentNullException(nameof(a_session));
      }

      if (a_userGuid == ATGuid.Empty)
      {
        throw new ArgumentException("'a_userGuid' may not be empty!");
      }

      try
      {
        lock (m_syncRoot)
        {
          // Checked inside the lock, so a Dispose that holds the lock is either finished or not
          // yet begun when the check runs.
          Verify();

          if (m_atGuidMap.TryGetValue(a_userGuid, out ccUser))
          {
            // A session that CCUser refuses is only logged; the caller is not told through an
            // exception or a return value.
            if (!ccUser.AddSession(a_session))
            {
              Log.Module.ERROR(() => "Could not add client " + a_session.ClientLocation + " for user " + ccUser.XPhoneDisplayName + "!");
            }
          }
          else
          {
            // An unknown user is an error here. It is caught below, logged and rethrown, so the
            // caller receives this ArgumentException and the log has an entry as well.
            throw new ArgumentException(string.Format("No user found for the guid '{0}'", a_userGuid));
          }
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    #endregion Add

    #region Remove

    /// <summary>
    /// <c>Removes</c> the specified session from the user with the given guid.<br />
    /// It is <c>NOT</c> required that the user exists, everything is <c>checked</c> before modification.
    /// </summary>
    /// <param name="a_userGuid">Guid of the user the session belongs to.</param>
    /// <param name="a_session">The Session we wish to remove.</param>
    public void RemoveClient(ATGuid a_userGuid, ClientWcfSession a_session)
    {
      if (a_session == null)
      {
        throw new ArgumentNullException("a_seesion may not be null!");
      }

      if (a_userGuid == ATGuid.Empty)
      {
        throw new ArgumentException("'a_userGuid' may not be empty!");
      }

      CCUser ccUser;

      try
      {
        lock (m_syncRoot)
        {
          Verify();

          // Unlike AddClient, an unknown user is silently ignored here.
          if (m_atGuidMap.TryGetValue(a_userGuid, out ccUser))
          {
            if (!ccUser.RemoveSession(a_session))
            {
              Log.Module.ERROR(() => "Could not remove client " + a_session.ClientLocation + " for user " + ccUser.XPhoneDisplayName + "!");
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    #endregion Remove

    #region Get

    /// <summary>
    /// Returns the number of <see cref="CCContainer"/> with <see cref="ATQueueKind.Agent"/> that the user with the given <paramref name="a_userID"/> is contained within.
    /// </summary>
    /// <param name="a_userID">The userGUID to get</param>
    /// <returns>The number of <see cref="CCContainer"/> with <see cref="ATQueueKind.Agent"/> that contain the user.</returns>
    public int GetUserAsQueueAgentCount(ATGuid a_userID)
    {
      // Verify is not called, so after Dispose this still answers from the retained user map; an
      // unknown guid, including ATGuid.Empty, yields 0.
      lock (m_syncRoot)
      {
        if (m_atGuidMap.TryGetValue(a_userID, out CCUser ccUser))
        {
          return ccUser.GetUserAsAgentCount();
        }
      }

      return 0;
    }

    /// <summary>
    /// Attempts to remove the user with the given guid from the <c>active user list</c>, if the user is in at most one container.
    /// It is <c>NO ERROR</c> if the user could not be localized, null will be returned.
    /// </summary>
    /// <param name="a_userGuid">Guid of the user we wish to remove.</param>
    /// <returns><c>The user found</c>, or <c>null</c>, if the user could not be found.</returns>
    public CCUser RemoveUser(ATGuid a_userGuid)
    {
      if (a_userGuid == ATGuid.Empty)
      {
        throw new ArgumentException("'a_userGuid' may not be empty!");
      }

      CCUser ccUser = null;

      try
      {
        bool statsUpdate = false;
        lock (m_syncRoot)
        {
          Verify();

          // The user is returned whether or not it is removed, so a caller cannot tell from the
          // result alone whether the entry is gone.
          if (m_atGuidMap.TryGetValue(a_userGuid, out CCUser user))
          {
            ccUser = user;
            // A user listed in more than one container stays in the map. For example,
            // ContainerCount 2 keeps the entry, while a count of 1 or 0 removes it and decrements
            // the user counter.
            if (user.ContainerCount <= 1)
            {
              if (!m_atGuidMap.TryRemove(a_userGuid, out user))
              {
                Log.Module.WARNING(() => string.Format("Could not remove the user {0}", a_userGuid));
              }
              else
              {
                statsUpdate = true;
              }
            }
          }
        }

        // The performance counter is updated after the lock is released, and only when TryRemove
        // actually removed the entry.
        if (statsUpdate)
        {
          PerformanceCounterServices.Instance.DecCountOfUser();
        }

        return ccUser;
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    /// <summary>
    /// <c>Searches</c> the map for a entry associated with the given Guid.
    /// </summary>
    /// <param name="a_userGuid">The Guid whose associated user we wish to obtain.</param>
    /// <returns>The associated user or null if no entry was found.</returns>
    internal CCUser GetUser(ATGuid a_userGuid)
    {
      if (a_userGuid == ATGuid.Empty)
      {
        throw new ArgumentException("'a_userGuid' may not be empty!");
      }

      try
      {
        CCUser ccUser = null;
        lock (m_syncRoot)
        {
          Verify();

          // The lookup runs under the lock and after Verify, so a disposed instance throws instead
          // of returning a user.
          if (!m_atGuidMap.TryGetValue(a_userGuid, out ccUser))
          {
            return null;
          }
        }

        return ccUser;
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    private void UpdateUserAgentParameters(
      string a_callTimeout,
      string a_rejectDelayTime,
      string a_busyDelayTime,
      string a_noAnswerDelayTime,
      AgentParameterChangeStatus a_agentParamsChanged)
    {
      try
      {
        lock (m_syncRoot)
        {
          Verify();
          // The values are copied to an array first so the loop works on a fixed set of users. A
          // user that rejects the parameters is logged, and the loop continues with the rest.
          var usersSnapshot = m_atGuidMap.Values.ToArray();
          foreach (var user in usersSnapshot)
          {
            if (!user.TryChangeAgentParameters(
              a_callTimeout,
              a_rejectDelayTime,
              a_busyDelayTime,
              a_noAnswerDelayTime,
              a_agentParamsChanged))
            {
              Log.Module.ERROR(() => "Could not change agent parameters of user:" + user.XPhoneDisplayName);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    /// <summary>
    /// <c>Searches</c> the map for a entry associated with the given user and returns it.<br />
    /// If <c>no</c> entry was <c>found</c> a new <c>entry</c> is created in the map and returned.
    /// </summary>
    /// <param name="a_user">The user we wish to obtain.</param>
    /// <returns>The associated user.</returns>
    internal CCUser GetOrAddUser(CCConfigurationUser a_user)
    {
      if (a_user == null)
      {
        throw new ArgumentNullException("'a_user' may not be null or empty!");
      }

      try
      {
        CCUser ccUser = null;
        // The XMPP address is resolved before the lock is taken, so the UserManager call never
        // runs while m_syncRoot is held. It is resolved even when the user already exists.
        ATGuid userGuid = new ATGuid(a_user.ID);

        ATUri xphoneXmppAddress = new ATUri(Services.UserManager.UserGetXmppAddress(userGuid, Services.ATUserIncludeFlags), ATUri.UriKind.Absolute);
        bool statsUpdate = false;

        lock (m_syncRoot)
        {
          Verify();

          if (!m_atGuidMap.TryGetValue(userGuid, out ccUser))
          {
            ATGuid userId = new ATGuid(a_user.ID);
            string displayName = Services.UserManager.UserGetDisplayName(userId, Services.ATUserIncludeFlags);
            Log.Module.TRACE(() => "Add user " + displayName);
            // Licence validity is read only when the user is created; later changes reach the user
            // through OnLicenseChanged.
            ccUser = new CCUser(userId, xphoneXmppAddress, displayName, Services.TeamDeskLicenseManager.HasValidLicense(userId));
            if (m_atGuidMap.TryAdd(userGuid, ccUser))
            {
              statsUpdate = true;
            }
            else
            {
              Log.Module.ERROR(() => "Could not add User:" + displayName);
            }
          }
          else
          {
            Log.Module.TRACE(() => "User " + ccUser.XPhoneDisplayName + " found!");
          }
        }

        // Only a user actually added by TryAdd raises the user counter. An existing user leaves it
        // unchanged.
        if (statsUpdate)
        {
          PerformanceCounterServices.Instance.IncCountOfUser();
        }

        // Each time new user is added, it checks if user has line and sets corresponding field in CCUser
        try
        {
          // The line lookup repeats on every call until a non-empty number has been stored, so a
          // failed lookup is retried the next time the user is requested. Failures are logged and
          // swallowed, and the user is still returned.
          if (string.IsNullOrEmpty(ccUser.AgentLineAddressNo))
          {
            Log.Module.TRACE(() => $"TryGetAgentLineAddress for agent guid:{ccUser.XPhoneUserGuid} xmpp:{ccUser.XPhoneXmppAddress}");
            if (TryGetAgentLineAddress(ccUser.XPhoneUserGuid, out string number, out string errorMessage))
            {
              Log.Module.TRACE(() => $"TryGetAgentLineAddress succeeded. Agent guid:{ccUser.XPhoneUserGuid} xmpp:{ccUser.XPhoneXmppAddress} line:{number}");
              ccUser.SetAgentLineAddressNo(number);
            }
            else
            {
              Log.Module.ERROR(() => $"TryGetAgentLineAddress for agent guid:{ccUser.XPhoneUserGuid} xmpp:{ccUser.XPhoneXmppAddress} failed!");
            }
          }
        }
        catch (Exception ex)
        {
          Log.Module.ERROR(ex);
        }

        return ccUser;
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        throw;
      }
    }

    /// <summary>
    /// Gets the call center-wide status of the given user.
    /// </summary>
    /// <param name="a_userGuid">The user to get the state.</param>
    /// <returns>The user status or <see cref="ATCallCenterAgentSimpleState.Unknown"/>, in case the user does not exist (e.g. not logged in).</returns>
    public ATCallCenterAgentSimpleState GetAgentState(ATGuid a_userGuid)
    {
      // Verify runs before the guid check, so a disposed instance throws ObjectDisposedException
      // even for an empty guid. An empty guid otherwise throws ArgumentNullException here, not the
      // ArgumentException that GetUser would throw.
      Verify();

      if (ATGuid.Empty.Equals(a_userGuid))
      {
        throw new ArgumentNullException(nameof(a_userGuid));
      }

      ATCallCenterAgentSimpleState state = ATCallCenterAgentSimpleState.Unknown;
      CCUser ccUser = GetUser(a_userGuid);

      if (ccUser != null)
      {
        state = ccUser.GetAgentState();
      }

      return state;
    }

    /// <summary>
    /// Sets the user status.<br />
    /// If the user was logged out via supervisor, the user is marked as having no device.
    /// </summary>
    /// <param name="a_userGuid">The Guid of the user whose state we wish to change.</param>
    /// <param name="a_state">The new state.</param>
    /// <param name="a_cause">The cause.</param>
    /// <returns>True if the new status a_state <c>HAS</c> been set, false otherwise. Throws if a_userGuid was not found.</returns>
    public bool SetAgentState(ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state, ATCallCenterAgentChangeStateCause a_cause = ATCallCenterAgentChangeStateCause.Unknown)
    {
      // An empty guid is rejected by GetUser with ArgumentException.
      Verify();

      CCUser ccUser = GetUser(a_userGuid);
      if (ccUser != null)
      {
        // The state is always changed with cause Unknown; a_cause only decides whether the
        // device flag is cleared afterwards.
        bool success = ccUser.TryChangeAgentState(a_state, ATCallCenterAgentChangeStateCause.Unknown);
        if (a_cause == ATCallCenterAgentChangeStateCause.LogoutUserViaSuperVisor)
        {
          // This runs after the state change whatever it returned, so a supervisor logout clears
          // the device flag even when TryChangeAgentState reports failure.
          ccUser.SetHasAnyDevice(false);
        }

        return success;
      }
      else
      {
        // Unlike GetAgentState, an unknown user is an error here rather than the state Unknown.
        throw new ArgumentOutOfRangeException(nameof(a_userGuid));
      }
    }

    public IDisposable GetOrAddAutoBreak(ATGuid a_userGuid)
    {
      Verify();

      // Returns null for an unknown user; otherwise the IDisposable comes from the user's own
      // auto-break handling.
      CCUser ccUser = GetUser(a_userGuid);
      if (ccUser != null)
      {
        return ccUser.GetOrAddAutoBreak();
      }

      return null;
    }

    /// <summary>
    /// Resolves the user and the container under the lock. A missing user or container is logged
    /// and the call returns without an exception, and errors from the break-out itself are logged
    /// rather than rethrown.
    /// </summary>
    public void ForceCallerBreakOut(
      ATGuid a_userGuid,
      Guid a_containerID,
      Guid a_queueID,
      string a_callID,
      string a_newDestination,
      ATCallCenterQueueEndCause a_breakOutCause)
    {
      lock (m_syncRoot)
      {
        Verify();

        CCUser ccUser = GetUser(a_userGuid);
        if (ccUser == null)
        {
          Log.Module.ERROR(() => string.Format("For the guid '{0}' no user found!", a_userGuid));
          return;
        }

        CCContainer container;

        if (!m_containers.TryGetValue(a_containerID, out container))
        {
          Log.Module.ERROR(() => string.Format("For the guid '{0}' no container found!", a_containerID));
          return;
        }

        try
        {
          // The container identifies the agent by the user's XMPP address, not by its guid.
          container.DoForceAgentBreakOut(ccUser.XPhoneXmppAddress, a_queueID, a_callID, a_breakOutCause, a_newDestination);
        }
        catch (Exception ex)
        {
          Log.Module.ERROR(() => ex);
        }
      }
    }

    #endregion Get

    #region Containers

    /// <summary>
    /// Writes the four values straight into CCGlobalSettings. Unlike
    /// OnCallCenterGlobalSettingsUpdated, it neither compares them with the old values nor pushes
    /// them to existing users.
    /// </summary>
    public void PopulateGlobalSettings(List<CCConfigurationGlobalSetting> a_globalSettings)
    {
      lock (m_syncRoot)
      {
        Verify();
        (CCGlobalSettings.Instance.AgentRejectDelayTime, CCGlobalSettings.Instance.AgentBusyDelayTime, CCGlobalSettings.Instance.AgentNoAnswerDelayTime, CCGlobalSettings.Instance.AgentCallTimeout)
          = FetchGlobalSettingsFromConfiguration(a_globalSettings);
      }
    }

    /// <summary>
    /// An existing container ID is logged as an error and left unchanged. A new container is
    /// skipped when it is inactive or has no call-center user. Otherwise it is created, added,
    /// counted and initialised, and an added-event is fired after the lock is released.
    /// </summary>
    public void AddContainer(CCConfigurationContainer a_container, bool a_moduleStart = false)
    {
      CCContainer container = null;
      ATCallCenterConfigContainerAddedInfoEventArgs info = null;

      lock (m_syncRoot)
      {
        Verify();

        if (!m_containers.TryGetValue(a_container.ID, out container))
        {
          if (!a_container.IsActiveCallCenter)
          {
            return;
          }

          // For example, a container whose users all have IsCallCenterUser false is never created,
          // so later updates to it take the activation path in OnConfigurationUpdated.
          if (a_container.Users.Where(x => x.IsCallCenterUser).Count() == 0)
          {
            // on empty container log debug info and stop
            Log.Module.TRACE(() => "Container '" + a_container.Name + "' includes no call center user!");
            return;
          }

          container = new CCContainer(a_container);

          // On module start agents are not touched; otherwise every agent already known in another
          // state than Unknown or LoggedOut is pushed into the new container with its mapped
          // state.
          if (!a_moduleStart)
          {
            if (container.User != null
                && container.User.Count > 0)
            {
              foreach (CCContainerUser containerUser in container.User.Values)
              {
                if (containerUser.Agent != null)
                {
                  // Treverse all agents in the container.
                  ATCallCenterAgentSimpleState currentState = GetAgentState(containerUser.XPhoneUserGuid);
                  switch (currentState)
                  {
                    case ATCallCenterAgentSimpleState.Unknown:
                    case ATCallCenterAgentSimpleState.LoggedOut: // Do nothing.
                      continue;

                    case ATCallCenterAgentSimpleState.Available:
                    case ATCallCenterAgentSimpleState.OnBreak:
                    // The default branch sends every state other than Unknown and LoggedOut
                    // through the same mapping.
                    default:
                      // Agents in these states are changed to ready state when the container is added/updated.
                      AgentState aState = CCHelper.ATCallCenterAgentSimpleStateToAgentState(currentState);
                      containerUser.Agent.ChangeState(aState);
                      continue;
                  }
                }
              }
            }
          }

          // The counter, Init and the info event follow only a successful TryAdd, so they run at
          // most once for a given container ID.
          if (m_containers.TryAdd(container.ID, container))
          {
            PerformanceCounterServices.Instance.IncCountOfContainer();
            container.Init();
            info = new ATCallCenterConfigContainerAddedInfoEventArgs(container.ID, container.GetInterfaceObject());
          }
        }
        else
        {
          Log.Module.ERROR(() => "Container '" + a_container.Name + "' already exists!");
          return;
        }
      }

      // The event is queued outside the lock, so the queue's work is not started while m_syncRoot
      // is held.
      if (info != null)
      {
        FireInfoEvent(info);
      }
    }
    #endregion Containers

    /// <summary>
    /// Asks CallCenter for the agent's line. On success it also stores whether the agent has any
    /// device on the user held in the map. Exceptions are logged and reported as false, and the out
    /// values start as empty strings.
    /// </summary>
    internal bool TryGetAgentLineAddress(ATGuid a_userGuid, out string a_number, out string a_errorMessage)
    {
      a_number = "";
      a_errorMessage = "";
      try
      {
        if (CallCenter.Instance.TryGetAgentLineAddress(a_userGuid, out a_number, out bool hasAnyDevice, out a_errorMessage))
        {
          var user = GetUser(a_userGuid);
          user.SetHasAnyDevice(hasAnyDevice);
          return true;
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(() => ex);
      }
      return false;
    }
    #region Events

    private void OnConfigurationAdded(object a_sender, ATEventArg<CCConfigurationContainer> a_container)
    {
      if (a_container == null)
      {
        Log.Module.ERROR(() => "a_container may not be null!");
        return;
      }

      // The message lambda has its own try/catch, so a failure while building the text falls back
      // to a fixed message instead of throwing from the logging call.
      Log.Module.TRACE(
        () =>
        {
          try
          {
            return $"OnConfigurationAdded() Adding container {a_container.Data.Name} ({a_container.Data.ID})";
          }
          catch { }
          return "OnConfigurationAdded() Adding container...";
        });

      // a_moduleStart defaults to false here, so agents who are already known are pushed into the
      // new container.
      AddContainer(a_container.Data);
    }

    private void OnCallCenterGlobalSettingsUpdated(object a_sender, ATEventArg<List<CCConfigurationGlobalSetting>> a_configurationGlobalSettings)
    {
      // A null argument or an empty list stops the update, and the logged message is the same in
      // both cases.
      if (a_configurationGlobalSettings == null
          || a_configurationGlobalSettings.Data.Count <= 0)
      {
        Log.Module.ERROR(() => "a_configurationGlobalSettings may not be null!");
        return;
      }

      // Flags are OR-ed together, one for each value that differs. If only the call timeout
      // changed, the result is AgentCallTimeoutChanged alone, but all four current values are
      // still passed on to every user.
      AgentParameterChangeStatus agentParamsChanged = AgentParameterChangeStatus.Unknown;

      var (agentRejectDelayTime, agentBusyDelayTime, agentNoAnswerDelayTime, agentCallTimeout) = FetchGlobalSettingsFromConfiguration(a_configurationGlobalSettings.Data);
      if (CCGlobalSettings.Instance.AgentCallTimeout != agentCallTimeout)
      {
        CCGlobalSettings.Instance.AgentCallTimeout = agentCallTimeout;
        agentParamsChanged |= AgentParameterChangeStatus.AgentCallTimeoutChanged;
      }

      if (CCGlobalSettings.Instance.AgentRejectDelayTime != agentRejectDelayTime)
      {
        CCGlobalSettings.Instance.AgentRejectDelayTime = agentRejectDelayTime;
        agentParamsChanged |= AgentParameterChangeStatus.AgentRejectDelayTimeChanged;
      }

      if (CCGlobalSettings.Instance.AgentBusyDelayTime != agentBusyDelayTime)
      {
        CCGlobalSettings.Instance.AgentBusyDelayTime = agentBusyDelayTime;
        agentParamsChanged |= AgentParameterChangeStatus.AgentBusyDelayTimeChanged;
      }

      if (CCGlobalSettings.Instance.AgentNoAnswerDelayTime != agentNoAnswerDelayTime)
      {
        CCGlobalSettings.Instance.AgentNoAnswerDelayTime = agentNoAnswerDelayTime;
        agentParamsChanged |= AgentParameterChangeStatus.AgentNoAnswerDelayTimeChanged;
      }

      // This is called even when no flag was set, so every user still receives the parameters
      // together with status Unknown.
      UpdateUserAgentParameters(
        CCGlobalSettings.Instance.AgentCallTimeout,
        CCGlobalSettings.Instance.AgentRejectDelayTime,
        CCGlobalSettings.Instance.AgentBusyDelayTime,
        CCGlobalSettings.Instance.AgentNoAnswerDelayTime,
        agentParamsChanged
      );
    }

    private void OnConfigurationUpdated(object a_sender, CCConfigurationEventArgs a_configurationEventArgs)
    {
      if (a_configurationEventArgs == null)
      {
        Log.Module.ERROR(() => "a_configurationEventArgs may not be null!");
        return;
      }

      // Four cases: a known container that became inactive goes through the removal path; a known
      // active container is updated in place; an unknown container that is now active goes through
      // the add path; an unknown inactive container is ignored.
      if (m_containers.TryGetValue(a_configurationEventArgs.After.ID, out CCContainer container))
      {
        if (!a_configurationEventArgs.After.IsActiveCallCenter)
        {
          Log.Module.TRACE(() => string.Format("OnConfigurationUpdated() Deactivating container {0} ({1})", container.Name, container.ID));
          this.OnConfigurationRemoved(a_sender, new ATEventArg<CCConfigurationContainer>(a_configurationEventArgs.After));
          return;
        }

        Log.Module.TRACE(() =>
        {
          try
          {
            return "OnConfigurationUpdated() Starting update for container(" + container.Name + ")";
          }
          catch { }
          return "OnConfigurationUpdated() Starting update for container...";
        });

        container.ConfigChangeName(a_configurationEventArgs.After.Name);

        // Added users who are not call-center users are skipped, so they never enter the
        // container.
        foreach (CCConfigurationUser user in a_configurationEventArgs.UsersAdded)
        {
          if (user.IsCallCenterUser)
          {
            container.ConfigAddOrUpdateContainerUser(user);
          }
        }

        foreach (CCConfigurationUser user in a_configurationEventArgs.UsersUpdated)
        {
          // An updated user who is no longer a call-center user is removed from the container
          // instead of being updated.
          if (!user.IsCallCenterUser)
          {
            container.ConfigRemoveContainerUser(user.ID);
            continue;
          }

          container.ConfigAddOrUpdateContainerUser(user);
        }

        foreach (CCConfigurationUser user in a_configurationEventArgs.UsersRemoved)
        {
          container.ConfigRemoveContainerUser(user.ID);
        }

        foreach (CCConfigurationQueue queue in a_configurationEventArgs.QueuesAdded)
        {
          container.ConfigAddOrUpdateQueue(queue);
        }

        foreach (CCConfigurationQueue queue in a_configurationEventArgs.QueuesUpdated)
        {
          container.ConfigAddOrUpdateQueue(queue);
        }

        List<Guid> queuesRemoved = new List<Guid>();
        // Before a queue is removed, fallback forwarding to it is cleared in every container, this
        // one included. The SIP gateways are then told once, with the full list of removed IDs.
        foreach (CCConfigurationQueue queue in a_configurationEventArgs.QueuesRemoved)
        {
          foreach (CCContainer c in m_containers.Values)
          {
            c.RemoveQueueFallbackFwdToQueue(queue.ID);
          }
          queuesRemoved.Add(queue.ID);
          container.ConfigRemoveQueue(queue.ID);
        }
        if (queuesRemoved.Count > 0)
        {
          CallCenter.Instance.RemoveQueuesFromSipGateways(container.ID, queuesRemoved);
        }
      }
      else
      {
        if (a_configurationEventArgs.After.IsActiveCallCenter)
        {
          Log.Module.TRACE(
            () => string.Format(
                      "Activating container {0} ({1})",
                      a_configurationEventArgs.After.Name,
                      a_configurationEventArgs.After.ID));
          this.OnConfigurationAdded(a_sender, new ATEventArg<CCConfigurationContainer>(a_configurationEventArgs.After));
        }
      }
    }

    /// <summary>
    /// Removes the container under the lock. TryRemove makes a repeated removal a no-op, and errors
    /// are logged instead of being thrown back into the event source.
    /// </summary>
    private void OnConfigurationRemoved(object a_sender, ATEventArg<CCConfigurationContainer> a_container)
    {
      if (a_container == null || a_container.Data == null)
      {
        Log.Module.ERROR(() => "a_container may not be null!");
        return;
      }

      try
      {
        ATCallCenterConfigContainerRemovedInfoEventArgs info = null;
        lock (m_syncRoot)
        {
          CCContainer container;
          if (m_containers.TryRemove(a_container.Data.ID, out container))
          {
            // Every queue of the removed container is cleared as a fallback-forwarding target in
            // each remaining container, so no container still forwards to a queue that is gone.
            foreach (CCContainer c in m_containers.Values)
            {
              foreach (Guid queueGuid in container.QueueIDs)
              {
                c.RemoveQueueFallbackFwdToQueue(queueGuid);
              }
            }
            // The whole container is passed with null instead of a list of queue IDs.
            CallCenter.Instance.RemoveQueuesFromSipGateways(container.ID, null);
            Log.Module.TRACE(
              () => string.Format(
                        "Removing container {0} ({1})",
                        container.Name,
                        container.ID));

            PerformanceCounterServices.Instance.DecCountOfContainer();
            container.Deinit();

            info = new ATCallCenterConfigContainerRemovedInfoEventArgs(container.ID);
          }
        }

        if (info != null)
        {
          FireInfoEvent(info);
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }

    /// <summary>
    /// Reapplies the queue data carried by the event to the availability of its container. A queue
    /// whose container is not active is logged.
    /// </summary>
    private void OnSoundUpdated(object a_sender, ATEventArg<CCConfigurationQueue> a_queue)
    {
      if (a_queue == null)
      {
        Log.Module.ERROR(() => "a_queue may not be null!");
        return;
      }

      try
      {
        if (m_containers.TryGetValue(a_queue.Data.ContainerID, out CCContainer container))
        {
          container.AddOrUpdateAvailability(a_queue.Data, false);
        }
        else
        {
          Log.Module.ERROR(() => string.Format("Could not find container '{0}'", a_queue.Data.ContainerID));
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }

    /// <summary>
    /// Removal takes the same path as an update: the event's queue data is reapplied with the same
    /// false argument.
    /// </summary>
    private void OnSoundRemoved(object a_sender, ATEventArg<CCConfigurationQueue> a_queue)
    {
      try
      {
        if (m_containers.TryGetValue(a_queue.Data.ContainerID, out CCContainer container))
        {
          container.AddOrUpdateAvailability(a_queue.Data, false);
        }
        else
        {
          Log.Module.ERROR(() => string.Format("Could not find container '{0}'", a_queue.Data.ContainerID));
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }

    /// <summary>
    /// Reapplies the queue's scheduled collection to its container; the removal handler below does
    /// the same.
    /// </summary>
    private void OnExclusionUpdated(object a_sender, ATEventArg<CCConfigurationQueue> a_queue)
    {
      if (a_queue == null)
      {
        Log.Module.ERROR(() => "a_queue may not be null!");
        return;
      }

      try
      {
        if (m_containers.TryGetValue(a_queue.Data.ContainerID, out CCContainer container))
        {
          container.AddOrUpdateScheduledCollection(a_queue.Data);
        }
        else
        {
          Log.Module.ERROR(() => string.Format("Could not find container '{0}'", a_queue.Data.ContainerID));
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }

    private void OnExclusionRemoved(object a_sender, ATEventArg<CCConfigurationQueue> a_queue)
    {
      try
      {
        if (m_containers.TryGetValue(a_queue.Data.ContainerID, out CCContainer container))
        {
          container.AddOrUpdateScheduledCollection(a_queue.Data);
        }
        else
        {
          Log.Module.ERROR(() => string.Format("Could not find container '{0}'", a_queue.Data.ContainerID));
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }

    /// <summary>
    /// Licence validity is queried outside the lock for each guid, and only the map update runs
    /// under it. Guids that have no user in the map are skipped.
    /// </summary>
    private void OnLicenseChanged(object a_sender, ATTeamDeskOnCheckLicenseEventArgs a_evt)
    {
      if (a_evt == null)
      {
        Log.Module.ERROR("'a_evt' may not be null!");
        return;
      }

      if (a_evt.Users == null || a_evt.Users.Count == 0)
      {
        Log.Module.WARNING("Nothing todo because 'a_evt.Users' is null or empty!");
        return;
      }

      try
      {
        foreach (ATGuid userGuid in a_evt.Users)
        {
          bool hasValidLicense = Services.TeamDeskLicenseManager.HasValidLicense(userGuid);
          lock (m_syncRoot)
          {
            CCUser user;

            if (!m_atGuidMap.TryGetValue(userGuid, out user))
            {
              continue;
            }

            user.SetLicense(hasValidLicense);
          }
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
    }
    #endregion

    #region IDisposable

    public void Dispose()
    {
      this.Dispose(true);
    }

    private void Dispose(bool a_disposing)
    {
      // The unlocked check is a quick exit. The same check is repeated under the lock so that two
      // concurrent Dispose calls deinitialise the containers only once.
      if (m_disposed)
        return;

      // Only the explicit Dispose path passes true; with false nothing is released.
      if (!a_disposing)
        return;

      lock (m_syncRoot)
      {
        if (m_disposed)
          return;

        // The containers go down as on removal, while their users can still be looked up.
        foreach (CCContainer container in m_containers.Values)
        {
          container.Deinit();
        }

        // The flag is set while the lock is still held, so any later Verify under the lock throws.
        // Both maps keep their entries after disposal.
        m_disposed = true;
        Services.CCConfigManager.CallCenterConfigurationAdded -= OnConfigurationAdded;
        Services.CCConfigManager.CallCenterConfigurationUpdated -= OnConfigurationUpdated;
        Services.CCConfigManager.CallCenterConfigurationRemoved -= OnConfigurationRemoved;
        Services.CCConfigManager.SoundUpdated -= OnSoundUpdated;
        Services.CCConfigManager.SoundRemoved -= OnSoundRemoved;
        Services.CCConfigManager.ExclusionUpdated -= OnExclusionUpdated;
        Services.CCConfigManager.ExclusionRemoved -= OnExclusionRemoved;
        Services.CCConfigManager.CallCenterGlobalSettingsUpdated -= OnCallCenterGlobalSettingsUpdated;
        Services.TeamDeskLicenseManager.OnCheckLicense -= OnLicenseChanged;
      }
    }
    #endregion

    #region Helper

    /// <summary>
    /// Picks each of the four settings by case-insensitive name. A name that appears twice makes
    /// SingleOrDefault throw InvalidOperationException, which reaches the caller.
    /// </summary>
    private (string, string, string, string) FetchGlobalSettingsFromConfiguration(IReadOnlyCollection<CCConfigurationGlobalSetting> a_globalSettings)
    {
      return (
        a_globalSettings.Where(a_s => a_s.SettingName.ToLowerInvariant() == AgentRejectDelayTime).Select(a_s => a_s.SettingValue).SingleOrDefault().ToString(),
        a_globalSettings.Where(a_s => a_s.SettingName.ToLowerInvariant() == AgentBusyDelayTime).Select(a_s => a_s.SettingValue).SingleOrDefault().ToString(),
        a_globalSettings.Where(a_s => a_s.SettingName.ToLowerInvariant() == AgentNoAnswerDelayTime).Select(a_s => a_s.SettingValue).SingleOrDefault().ToString(),
        a_globalSettings.Where(a_s => a_s.SettingName.ToLowerInvariant() == AgentCallTimeout).Select(a_s => a_s.SettingValue).SingleOrDefault()
        .ToString());
    }

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has set m_disposed. Callers that check before
    /// changing state invoke it inside m_syncRoot.
    /// </summary>
    private void Verify()
    {
      if (m_disposed)
      {
        throw new ObjectDisposedException("CallCenterData");
      }
    }

    #endregion
  }
}
