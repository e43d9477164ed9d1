/*
 * Keeps call-center teams, queue contact entries and per-user call-center flags in step with
 * call-center configuration containers. Init subscribes to the configuration added, removed and
 * updated events and to queue calling-number changes, and creates the presence service that the
 * agent path of SetCallCenterInterface uses. Deinit undoes both, so Init must run before any
 * handler fires. An added active container with call-center users gets one contact entry per
 * queue, one working-group team listing those entries and its call-center users, and enabled and
 * agent flags per user. Removal deletes the team and queue entries and clears flags unless another
 * active container still lists the user. Updates sort users and queues by what changed and rebuild
 * the team only when membership, queues or the name changed.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.ContactList.Team;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserPresence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.CallCenter
{
    internal sealed class CallCenterTeamConfiguration
    {
        /// <summary>
        /// Single shared instance; the handlers are only ever subscribed on this object through
        /// Init.
        /// </summary>
        public static readonly CallCenterTeamConfiguration Instance = new CallCenterTeamConfiguration();

        /// <summary>
        /// Set by Init and cleared by Deinit; only read when a user's agent flag is newly switched
        /// on.
        /// </summary>
        private AUPUserPresenceServices m_userPresence;

        /// <summary>
        /// Each call adds another delegate to every event, so handlers would run once per Init
        /// call; pair each Init with one Deinit.
        /// </summary>
        public void Init()
        {
            Services.CCConfigManager.CallCenterConfigurationAdded += HandleConfigurationAdded;
            Services.CCConfigManager.CallCenterConfigurationRemoved += HandleConfigurationRemoved;
            Services.CCConfigManager.CallCenterConfigurationUpdated += HandleConfigurationUpdated;
            CallCenter.Instance.OnQueueCallingNumberChanged += HandleQueueCallingNumberChanged;
            m_userPresence = new AUPUserPresenceServices();
        }

        public void Deinit()
        {
            Services.CCConfigManager.CallCenterConfigurationAdded -= HandleConfigurationAdded;
            Services.CCConfigManager.CallCenterConfigurationRemoved -= HandleConfigurationRemoved;
            Services.CCConfigManager.CallCenterConfigurationUpdated -= HandleConfigurationUpdated;
            CallCenter.Instance.OnQueueCallingNumberChanged -= HandleQueueCallingNumberChanged;
            m_userPresence = null;
        }

        /// <summary>
        /// Creates or updates a contact entry whose user ID is the queue ID, with the queue name as
        /// last name, the queue's calling numbers as phones, categories "cc;queue" and the
        /// container as provider. A null container or queue returns without touching a_userGuids.
        /// </summary>
        private void AddOrUpdateQueueUser(TeamDesk.CCConfigurationContainer a_container, TeamDesk.CCConfigurationQueue a_queue, HashSet<ATGuid> a_userGuids = null)
        {
            if (a_container == null || a_queue == null) return;

            try
            {
                // Null when CallCenter has no calling numbers for the queue; that null is passed
                // on as the phone list.
                var callingNumbers = CallCenter.Instance.GetQueueCallingNumber(a_queue.ID)?.Select(x => x.CallingNumber).ToArray();

                var guid = new ATGuid(a_queue.ID);
                if (Services.UserManager.CCUserAddOrUpdate(
                    userUID: guid,
                    photoUri: null,
                    photoETag: null,
                    lastName: a_queue.Name,
                    phone: callingNumbers,
                    mail: null,
                    categories: "cc;queue",
                    providerObjectGuid: new ATGuid(a_container.ID),
                    providerDisplayName: a_container.Name
                    ))
                {
                    Log.Module.TRACE(() => string.Format("CallCenterUser {0}, {1} created/modified", a_queue.Name, guid), nameof(AddOrUpdateQueueUser));
                }

                // The guid is collected whether or not anything changed, so the set ends up
                // listing every queue of the container. An exception above skips this, and that
                // queue then drops out of the team's observer group.
                a_userGuids?.Add(guid);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(AddOrUpdateQueueUser));
            }
        }

        /// <summary>
        /// Only refreshes the phone numbers of an existing queue entry, keeping its last name; when
        /// no entry exists for the queue ID it returns without creating one.
        /// </summary>
        private void UpdateQueueUser(Guid a_queueID, CCQueueEvtArgs a_evt = null)
        {
            try
            {
                var guid = new ATGuid(a_queueID);

                var user = Services.UserManager.CCUserGet(guid);
                if (user == null) return;

                string[] callingNumbers = null;
                // Three cases decide the numbers. Without a calling-number update event, including
                // a null one, the current numbers are read from CallCenter. An update event with a
                // non-empty list supplies them directly, so entries "100" and "200" give ["100",
                // "200"]. An update event with a null or empty list leaves the value null.
                if (!(a_evt is CCQueueCallingNumberUpdateEvtArgs cn))
                {
                    callingNumbers = CallCenter.Instance.GetQueueCallingNumber(a_queueID)?.Select(x => x.CallingNumber).ToArray();
                }
                else if (cn.CallingDataList != null && cn.CallingDataList.Count > 0)
                {
                    callingNumbers = cn.CallingDataList.Select(x => x.number).ToArray();
                }

                if (Services.UserManager.CCUserAddOrUpdate(
                    userUID: guid,
                    photoUri: null,
                    photoETag: null,
                    lastName: user.LastName,
                    phone: callingNumbers,
                    mail: null,
                    categories: "cc;queue",
                    providerObjectGuid: null,
                    providerDisplayName: null
                    ))
                {
                    Log.Module.TRACE(() => string.Format("CallCenterUser {0}, {1} modified", user.LastName, guid), nameof(UpdateQueueUser));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(UpdateQueueUser));
            }
        }

        /// <summary>
        /// Deletes the contact entry keyed by the queue ID. A false result only skips the trace, so
        /// removing an entry that is already gone is harmless.
        /// </summary>
        private void RemoveQueueUser(TeamDesk.CCConfigurationQueue a_queue)
        {
            if (a_queue == null) return;

            try
            {
                var guid = new ATGuid(a_queue.ID);

                if (Services.UserManager.CCUserDelete(guid))
                {
                    Log.Module.TRACE(() => string.Format("CallCenterUser {0}, {1} removed", a_queue.Name, guid), nameof(RemoveQueueUser));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(RemoveQueueUser));
            }
        }

        /// <summary>
        /// Stores two client-data flags as the strings bool.ToString gives, "True" or "False". The
        /// variable update is a bit mask: 1 means the enabled flag differs, 2 means the agent flag
        /// differs, and 4 means the auto-break key is missing or not "True".
        /// </summary>
        private void SetCallCenterInterface(ATGuid a_user, bool a_enable, bool a_isAgent)
        {
            // An agent must be enabled, so disabling always clears the agent flag too.
            if (!a_enable) a_isAgent = false;

            try
            {
                // Captured by the callback and read again after ClientDataUpdate to decide whether
                // the presence profile is set up.
                int update = 0;
                Services.UserManager.ClientDataUpdate(a_user, data =>
                {
                    if (data.TryGetValue("CallCenterEnabled", out var value))
                    {
                        if (value != a_enable.ToString())
                            update |= 1;
                    }
                    else
                    {
                        // A missing key counts as a change only when the new value is true.
                        // Disabling a user who never had the flags therefore writes nothing.
                        if (a_enable) update |= 1;
                    }
                    if (data.TryGetValue("CallCenterAgent", out value))
                    {
                        if (value != a_isAgent.ToString())
                            update |= 2;
                    }
                    else
                    {
                        if (a_isAgent) update |= 2;
                    }
                    // Nothing is written when neither flag differs, so repeated calls with the
                    // same values leave the data untouched.
                    if (update == 0) return false;
                    // Both keys are written together even if only one differs, so they always
                    // exist as a pair after the first real change.
                    data["CallCenterEnabled"] = a_enable.ToString();
                    data["CallCenterAgent"] = a_isAgent.ToString();
                    Log.Module.TRACE(() => string.Format("SetCallCenterInterface for user '{0}' changed: enable={1}, isAgent={2}",
                        Services.TraceUserName(a_user), a_enable, a_isAgent), nameof(SetCallCenterInterface));

                    // Auto-break is checked only when the agent flag has just turned on. For
                    // example, stored "True"/"False" with enable=true and isAgent=true gives
                    // update=2; a missing auto-break key then adds 4 and the client template is
                    // consulted.
                    if (a_isAgent && (update & 2) != 0)
                    {
                        if (data.TryGetValue("CallCenterTelephoneBusyAutoBreak", out value))
                        {
                            if (value != "True")
                                update |= 4;
                        }
                        else
                        {
                            update |= 4;
                        }
                        if ((update & 4) != 0)
                        {
                            try
                            {
                                var config = Services.ClientConfigSrvManager.GetClientTemplateForUser(a_user);
                                // The key is set to "True" only when the template says so; this
                                // method never writes "False" to it.
                                if (CCHelper.GetBool(config.Item2, "TeamDesk.TelephoneBusyAutoBreak"))
                                {
                                    data["CallCenterTelephoneBusyAutoBreak"] = "True";
                                    Log.Module.TRACE(() => "TeamDesk.AutoBreak enabled for user '" + Services.TraceUserName(a_user) + "'", nameof(SetCallCenterInterface));
                                }
                            }
                            catch (Exception ex)
                            {
                                // A template failure is only logged; the callback still returns
                                // true, so the two flags are saved anyway.
                                Log.Module.ERROR(() => $"TeamDesk.AutoBreak for user '{Services.TraceUserName(a_user)}' failed: {ex}", nameof(SetCallCenterInterface));
                            }
                        }
                    }
                    return true;
                });

                if (a_isAgent && (update & 2) != 0)
                {
                    // Runs only when the agent flag actually changed to true; a failed presence
                    // setup is logged and the flags already written stay.
                    if (m_userPresence.AutoConfigProfileAgentData(a_user, presenceSrcName: "TeamDesk", foreColor: null, backColor: null) == false)
                        Log.Module.ERROR(() => "AutoConfigProfileAgentData for user '" + Services.TraceUserName(a_user) + "' failed", nameof(SetCallCenterInterface));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"SetCallCenterInterface for user '{Services.TraceUserName(a_user)}' failed: {ex}", nameof(SetCallCenterInterface));
            }
        }

        /// <summary>
        /// Collects the IDs of call-center users across active containers, skipping
        /// a_ignoreContainer, then removes a_ignoreUser. The container list is loaded on first need
        /// and handed back through the ref parameter for reuse. On failure it returns whatever had
        /// been gathered so far.
        /// </summary>
        private HashSet<Guid> GetActiveUserGuids(ref List<TeamDesk.CCConfigurationContainerBase> a_containers, Guid? a_ignoreContainer = null, IEnumerable<Guid> a_ignoreUser = null)
        {
            var ret = new HashSet<Guid>();

            try
            {
                if (a_containers == null)
                    a_containers = Services.CCConfigManager.GetContainers();

                foreach (var container in a_containers)
                {
                    if (!container.IsActiveCallCenter) continue;

                    if (a_ignoreContainer != null && a_ignoreContainer.Value == container.ID)
                        continue;

                    try
                    {
                        // An exception here stops only this container's loop; users added before
                        // it stay in the set and later containers are still scanned.
                        container.Users.ForEach(x => { if (x.IsCallCenterUser) ret.Add(x.ID); });
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex, nameof(GetActiveUserGuids));
                    }
                }

                if (a_ignoreUser != null)
                {
                    a_ignoreUser.ForEach(x => ret.Remove(x));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(GetActiveUserGuids));
            }

            return ret;
        }

        /// <summary>
        /// Returns true right away when the user is already agent-capable in the current container.
        /// Otherwise it returns true only if another active container lists the user with the agent
        /// role, and false on any exception. The container list is cached through the ref parameter
        /// as in GetActiveUserGuids.
        /// </summary>
        private bool VerifyAgent(ref List<TeamDesk.CCConfigurationContainerBase> a_containers, Guid? a_ignoreContainer, Guid a_user, bool a_agent)
        {
            if (a_agent) return true;

            try
            {
                if (a_containers == null)
                    a_containers = Services.CCConfigManager.GetContainers();

                foreach (var container in a_containers)
                {
                    if (!container.IsActiveCallCenter) continue;

                    if (a_ignoreContainer != null && a_ignoreContainer.Value == container.ID)
                        continue;

                    // Only the first entry with the user's ID in each container is checked, and a
                    // container without a user list is skipped.
                    if (container.Users?.FirstOrDefault(x => x.ID == a_user)?.CanBeAssignedAgentRole == true) return true;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(VerifyAgent));
            }

            return false;
        }

        private void HandleQueueCallingNumberChanged(object sender, CCQueueEvtArgs e)
        {
            try
            {
                // Gateway removals leave the queue entry's numbers unchanged; every other change
                // type refreshes them.
                if (e.Type == QueueGwChangedEventType.GatewayRemoved) return;

                UpdateQueueUser(e.QueueID, e);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(HandleQueueCallingNumberChanged));
            }
        }

        private void HandleConfigurationUpdated(object sender, TeamDesk.CCConfigurationEventArgs e)
        {
            try
            {
                var container = e.After;

                // An inactive container keeps no team, queue users or interface flags, as on add
                // and removal; one that becomes active gets them as on add.
                if (!container.IsActiveCallCenter)
                {
                    HandleConfigurationRemoved(sender, new ATEventArg<TeamDesk.CCConfigurationContainer>(container));
                    return;
                }
                if (!e.Before.IsActiveCallCenter)
                {
                    HandleConfigurationAdded(sender, new ATEventArg<TeamDesk.CCConfigurationContainer>(container));
                    return;
                }

                // Every current queue is upserted on each update, changed or not, so the set
                // covers all queues for the observer group.
                var queueUsers = new HashSet<ATGuid>();

                container.Queues.ForEach(q => AddOrUpdateQueueUser(container, q, queueUsers));

                // Updated users are split by their current flag. Those still marked as call-center
                // users are reapplied like added ones, which also picks up a changed agent role.
                // Those no longer marked are handled like removed users.
                var addedUsers = e.UsersAdded.Where(x => x.IsCallCenterUser).ToList();
                addedUsers.AddRange(e.UsersUpdated.Where(x => x.IsCallCenterUser));

                var removedUsers = e.UsersRemoved.ToList();
                removedUsers.AddRange(e.UsersUpdated.Where(x => !x.IsCallCenterUser));

                // Any non-zero count triggers a rebuild. For example, one removed queue and
                // nothing else gives 0 + 0 + 0 + 1 = 1, which is enough.
                var rebuildTeam = (addedUsers.Count + removedUsers.Count + e.QueuesAdded.Count + e.QueuesRemoved.Count) > 0;
                var renameTeam = e.Before.Name != e.After.Name;

                if (rebuildTeam || renameTeam)
                {
                    try
                    {
                        // Teams are matched by provider and container ID; the first match is
                        // reused and a new team is created only when there is none.
                        var teams = Services.TeamManager.GetAllTeams(new[] { "CallCenter" })
                                .Where(x => x.ProviderObjectGuid == container.ID).ToList();

                        Log.Module.TRACE(() => string.Format("Found {0} CallCenterTeams", teams.Count), nameof(HandleConfigurationUpdated));

                        CLTeamContainerSerial team = null;
                        if (teams.Count > 0)
                        {
                            team = Services.TeamManager.GetTeam(teams[0].ObjectGuid);
                        }
                        else
                        {
                            team = Services.TeamManager.CreateNewTeam(CLTeamType.WorkingGroupTeam);
                        }

                        team.Provider = "CallCenter";
                        team.ProviderObjectGuid = container.ID;
                        team.ViewOption = CLTeamViewOption.WorkingGroup;
                        team.RoleFirst = ATUserRelationshipType.WorkingGroup;

                        team.Name = container.Name;

                        // The observer group is rebuilt from scratch: all queue entries first,
                        // then every current call-center user of the container, not only the added
                        // ones.
                        team.ObserverGroup = queueUsers.ToList();
                        team.ObserverGroup.AddRange(container.Users.Where(x => x.IsCallCenterUser).Select(x => new ATGuid(x.ID)));

                        Services.TeamManager.SaveOrUpdate(team);
                        Log.Module.TRACE(() => string.Format("CallCenterTeam {0}, {1} updated", team.Name, team.ObjectGuid), nameof(HandleConfigurationUpdated));
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex, nameof(HandleConfigurationUpdated));
                    }
                }

                List<TeamDesk.CCConfigurationContainerBase> containers = null;
                // The container list starts null and is filled by the first VerifyAgent call that
                // needs it, then shared by the later calls.
                addedUsers.ForEach(x => SetCallCenterInterface(new ATGuid(x.ID), true, VerifyAgent(ref containers, container.ID, x.ID, x.CanBeAssignedAgentRole)));

                if (removedUsers.Count > 0)
                {
                    // A removed user still active in another container stays enabled. If the user
                    // had the agent role here, the role is recomputed from the other containers
                    // only, which is why false is passed for this container. A user still active
                    // elsewhere without the agent role here keeps the flags unchanged.
                    var activeUsers = GetActiveUserGuids(ref containers, container.ID);
                    foreach (var item in removedUsers)
                    {
                        if (!activeUsers.Contains(item.ID))
                        {
                            SetCallCenterInterface(new ATGuid(item.ID), false, false);
                        }
                        else if (item.CanBeAssignedAgentRole)
                        {
                            SetCallCenterInterface(new ATGuid(item.ID), true, VerifyAgent(ref containers, container.ID, item.ID, false));
                        }
                    }
                }

                // Removed queues are deleted after the team rebuild, which already left them out
                // because it reads the container's current queues.
                e.QueuesRemoved.ForEach(q => RemoveQueueUser(q));
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(HandleConfigurationUpdated));
            }
        }

        private void HandleConfigurationAdded(object sender, ATEventArg<TeamDesk.CCConfigurationContainer> e)
        {
            try
            {
                var container = e.Data;
                var queueUsers = new HashSet<ATGuid>();

                // Inactive containers, and containers without call-center users, get no team,
                // queue entries or flags.
                if (!container.IsActiveCallCenter) return;

                // Pairs each user's ATGuid with its configuration entry so team membership and
                // agent checks use the same list.
                var callCenterUsers = container.Users.Where(x => x.IsCallCenterUser).Select(x => Tuple.Create<ATGuid, TeamDesk.CCConfigurationUser>(new ATGuid(x.ID), x)).ToList();
                if (callCenterUsers.Count == 0) return;

                container.Queues.ForEach(q => AddOrUpdateQueueUser(container, q, queueUsers));

                try
                {
                    var team = Services.TeamManager.CreateNewTeam(CLTeamType.WorkingGroupTeam);

                    team.Provider = "CallCenter";
                    team.ProviderObjectGuid = container.ID;
                    team.ViewOption = CLTeamViewOption.WorkingGroup;
                    team.RoleFirst = ATUserRelationshipType.WorkingGroup;

                    team.Name = container.Name;

                    team.ObserverGroup = queueUsers.ToList();
                    team.ObserverGroup.AddRange(callCenterUsers.Select(x => x.Item1));

                    Services.TeamManager.SaveOrUpdate(team);
                    Log.Module.TRACE(() => string.Format("CallCenterTeam {0}, {1} created", team.Name, team.ObjectGuid), nameof(HandleConfigurationAdded));
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex, nameof(HandleConfigurationAdded));
                }

                List<TeamDesk.CCConfigurationContainerBase> containers = null;
                // Every call-center user is enabled. The agent flag comes from this container's
                // role or, failing that, from any other active container.
                callCenterUsers.ForEach(x => SetCallCenterInterface(x.Item1, true, VerifyAgent(ref containers, container.ID, x.Item2.ID, x.Item2.CanBeAssignedAgentRole)));
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(HandleConfigurationAdded));
            }
        }

        /// <summary>
        /// Also runs from the update handler with the updated container when it becomes inactive,
        /// so the team, the queue entries and the flags are cleared the same way in both cases.
        /// </summary>
        private void HandleConfigurationRemoved(object sender, ATEventArg<TeamDesk.CCConfigurationContainer> e)
        {
            try
            {
                var container = e.Data;

                try
                {
                    var teams = Services.TeamManager.GetAllTeams(new[] { "CallCenter" })
                        .Where(x => x.ProviderObjectGuid == container.ID).ToList();

                    Log.Module.TRACE(() => string.Format("Found {0} CallCenterTeams", teams.Count), nameof(HandleConfigurationRemoved));

                    // Each team removal is isolated, so one failure does not stop the others and
                    // does not skip the queue and flag cleanup below.
                    foreach (var team in teams)
                    {
                        try
                        {
                            Services.TeamManager.RemoveTeam(team.ObjectGuid);
                            Log.Module.TRACE(() => string.Format("CallCenterTeam {0}, {1} removed", team.Name, team.ObjectGuid), nameof(HandleConfigurationRemoved));
                        }
                        catch (Exception ex)
                        {
                            Log.Module.ERROR(ex, nameof(HandleConfigurationRemoved));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex, nameof(HandleConfigurationRemoved));
                }

                // Queue entries are deleted for the queues this container lists at this point.
                container.Queues.ForEach(q => RemoveQueueUser(q));

                List<TeamDesk.CCConfigurationContainerBase> containers = null;
                // Flags are cleared only for users not active in another container. Users active
                // elsewhere who had the agent role here get their agent flag recomputed without
                // this container. Other users keep their current flags.
                var users = GetActiveUserGuids(ref containers, container.ID);
                foreach (var item in container.Users)
                {
                    if (!users.Contains(item.ID))
                    {
                        SetCallCenterInterface(new ATGuid(item.ID), false, false);
                    }
                    else if (item.CanBeAssignedAgentRole)
                    {
                        SetCallCenterInterface(new ATGuid(item.ID), true, VerifyAgent(ref containers, container.ID, item.ID, false));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex, nameof(HandleConfigurationRemoved));
            }
        }
    }
}
