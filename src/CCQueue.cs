/*
 * Models one call-center queue in memory and keeps its agents, waiting calls, sounds, forwarding
 * fallbacks, business-hours schedule and KPI thresholds in step with the configuration objects
 * passed in. The constructor and TryUpdateQueueConfig copy settings from a CCConfigurationQueue,
 * and separate Try/AddOrUpdate methods reconcile agents, sounds, forwardings and the schedule,
 * most of them returning whether anything changed. Callers add, update and remove waiting calls by
 * ID, and TryGetNewWaitingTimeData turns that list into the longest-wait KPI. Every read of State
 * re-derives the queue state from the calling data, business hours and agent states, and also
 * refreshes CurrentExclusionSoundID. GetQueueDto and TryGetLowerConfig export the queue, one as a
 * client DTO and one as string key/value settings.
 */
namespace CALBEREL.Atlas.CallCenter
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using CALBEREL.Atlas;
	using CALBEREL.Atlas.CallCenter.API;
	using CALBEREL.Atlas.CallCenter.Info;
	using CALBEREL.Atlas.CallCenter.Objects;

	using CALBEREL.Atlas.ScheduleCollection.Public;
	using CALBEREL.Atlas.TeamDesk;
	using CALBEREL.Atlas.User;

	/// <summary>
	/// Agents are shared with other queues: each CCAgent holds one CCQueueAgent entry per queue ID,
	/// and this class adds or removes only the entry for its own ID.
	/// </summary>
	internal class CCQueue
	{
		/// <summary>
		/// Maps a schedule exclusion ID to the sound ID used while that exclusion is active;
		/// TryGetQueueState reads it to set CurrentExclusionSoundID.
		/// </summary>
		private readonly Dictionary<Guid, Guid> m_exclusionSoundMap = new Dictionary<Guid, Guid>();
		internal IATScheduledWeekConfig ScheduledWeek { get; private set; }
		internal Guid CurrentExclusionSoundID { get; private set; }
		/// <summary>
		/// Returns a new list on each call, so callers cannot change the map through it.
		/// </summary>
		public IReadOnlyList<Guid> ExclusionSoundIDs => m_exclusionSoundMap.Values.ToList();

		internal string Name { get; private set; }
		internal Guid ID { get; private set; }
		internal CCContainer Container { get; private set; }
		/// <summary>
		/// Pairs of (observed, callsign) numbers. While this is empty, State reports
		/// DisabledNoCalledNumberGiven whatever the agents or hours are.
		/// </summary>
		private readonly List<Tuple<string, string>> m_callingData = new List<Tuple<string, string>>();

		/// <summary>
		/// Hands out a copy, so changes go only through ChangeCallingData.
		/// </summary>
		internal List<Tuple<string, string>> CallingData => m_callingData.ToList();
		internal ATUri XmppAddress { get; private set; }
		internal ATGuid CnoServiceGuid { get; private set; }
		internal ATCallCenterQueueStrategy Strategy { get; private set; }
		internal ATCallCenterQueueCaps MaxCapabilities { get; private set; }
		internal WrapupMode WrapupSetting { get; private set; }
		internal bool AddAgentsAutomatically { get; private set; }
		internal TimeSpan CriticalCallerWaitingTimeThreshold { get; private set; }
		internal uint CriticalCallerCountThreshold { get; private set; }
		internal uint CriticalAvailableAgentThreshold { get; private set; }
		internal ATCallCenterJournalInfoControl JournalControlInfo { get; private set; }
		internal bool ExtendedLogging { get; private set; }
		internal bool AudioRecordingEnabled { get; private set; }
		internal string AudioRecordingTargetPath { get; private set; }

		internal IReadOnlyCollection<CCQueuePostAction> PostActionInBusiness => m_postActionsInBusiness.Values.ToList();

		internal IReadOnlyCollection<CCQueuePostAction> PostActionOutOfBusiness => m_postActionsOutOfBusiness.Values.ToList();

		/// <summary>
		/// Keyed by the user's XPhoneXmppAddress; every lookup and removal below uses that same
		/// key.
		/// </summary>
		private readonly ConcurrentDictionary<ATUri, CCAgent> m_agents = new ConcurrentDictionary<ATUri, CCAgent>();
		/// <summary>
		/// Builds a snapshot list on each access, so loops over it are not disturbed by concurrent
		/// adds or removes.
		/// </summary>
		internal IReadOnlyCollection<CCAgent> Agents => new List<CCAgent>(this.m_agents.Values).AsReadOnly();

		/// <summary>
		/// These three fields cache the last result of TryGetNewWaitingTimeData so it can report
		/// whether anything changed; TimeSpan.MinValue together with an empty ID means no
		/// unconnected call is waiting.
		/// </summary>
		private TimeSpan m_waitingTime = TimeSpan.MinValue;
		private bool m_isCriticalWaitingTime;
		private string m_longestWaitingCallID = string.Empty;
		private Dictionary<string, string> m_extensions;
		/// <summary>
		/// SortedList keys are the forwarding Order values, so enumeration yields post actions in
		/// ascending order, and two forwardings with the same Order cannot both be stored.
		/// </summary>
		private readonly SortedList<int, CCQueuePostAction> m_postActionsInBusiness = new SortedList<int, CCQueuePostAction>();
		private readonly SortedList<int, CCQueuePostAction> m_postActionsOutOfBusiness = new SortedList<int, CCQueuePostAction>();
		private readonly List<CCQueueCall> m_caller = new List<CCQueueCall>();
		private readonly Dictionary<Guid, CCQueueSound> m_sounds = new Dictionary<Guid, CCQueueSound>();
		internal IReadOnlyDictionary<Guid, CCQueueSound> Sounds => m_sounds;
		private int m_maxWaitTime;
		private int m_maxWaitTimeNoAgent;
		private int m_maxWaitTimeNoAgentTimeReached;
		private int m_maxMissedCalls;
		private int m_tierRuleWaitSeconds;
		private int m_discardAbandonedAfter;
		private int m_announcementFrequency;
		private string m_timeBaseScore = "system";
		private string m_recordTemplate = "";
		private bool m_tierRulesApply;
		private bool m_tierRuleWaitMultiplyLevel;
		private bool m_tierRuleNoAgentNoWait;
		private bool m_abandonedResumeAllowed;

		/// <summary>
		/// The calling data list is reset to empty here, so a new queue stays in
		/// DisabledNoCalledNumberGiven until ChangeCallingData is called.
		/// </summary>
		internal CCQueue(CCConfigurationQueue a_queue, CCContainer a_container)
		{
			Name = a_queue.Name;
			ID = a_queue.ID;
			Container = a_container;
			m_callingData = new List<Tuple<string, string>>();
			WrapupSetting = CCHelper.PostProcessingTimeToWrapupMode(a_queue.PostProcessingTime);
			CnoServiceGuid = a_queue.CnoServiceGuid;
			AddAgentsAutomatically = a_queue.ContainerUserAsAgent;
			XmppAddress = Services.UserManager.CCUserFormatXmppAddress(new ATGuid(ID));
			Strategy = a_queue.DistributionStrategy;
			CriticalAvailableAgentThreshold = (uint)a_queue.KPIAvailableAgent;
			CriticalCallerCountThreshold = (uint)a_queue.KPIQueueCaller;
			CriticalCallerWaitingTimeThreshold = TimeSpan.FromSeconds(a_queue.KPILongestWaitingCaller);
			// The exclusion sound map is copied before it is stored, so later changes to the
			// configuration object's map do not reach this queue.
			AddOrUpdateScheduledWeek(a_queue.ScheduledWeek, new Dictionary<Guid, Guid>(a_queue.ScheduledExclusionsSoundMap));
			// A fixed capability set; ChangeStrategy checks requested strategies against it.
			MaxCapabilities = ATCallCenterQueueCaps.ListCalls | ATCallCenterQueueCaps.AddRemoveAgents | ATCallCenterQueueCaps.ListAgents | ATCallCenterQueueCaps.ChangeStrategy | ATCallCenterQueueCaps.ReportKPIsPosition | ATCallCenterQueueCaps.ReportKPIsWaitingTime | ATCallCenterQueueCaps.ReportKPIsValue;
			foreach (var configuredAgent in a_queue.Agents)
			{
				// The configured agent ID is turned into an XMPP address only to find the
				// container user; the agent is then stored under that user's XPhoneXmppAddress.
				var xmpp = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(configuredAgent.ID)), ATUri.UriKind.DISPLAY_NAME);
				if (!Container.User.TryGetValue(xmpp, out var queueUser))
				{
					Log.Module.ERROR(() => $"{this} Could not find CCContainerUser for the XMPP address '{xmpp.Value}'");
					continue;
				}
				// Users without the ProspectiveAgent role bit are logged and skipped, so they
				// never become members of the queue.
				if ((queueUser.Role & UserRole.ProspectiveAgent) == 0)
				{
					Log.Module.ERROR(() => $"{this} ProspectiveAgents and SuperVisor only could be an Agent - '{xmpp.Value}'");
					continue;
				}
				CCAgent memberAgent;
				// A user without the Agent bit gets a new CCAgent that starts LoggedOut, already
				// holds this queue's membership, and is attached to the user. A user who is
				// already an agent keeps their CCAgent and only gains this queue's level and
				// priority entry.
				if ((queueUser.Role & UserRole.Agent) == 0)
				{
					var dictionary = new ConcurrentDictionary<Guid, CCQueueAgent>();
					dictionary.TryAdd(ID, new CCQueueAgent(configuredAgent.AgentLevel, configuredAgent.AgentPriority, this));
					memberAgent = new CCAgent(queueUser, dictionary, AgentState.LoggedOut, null);
					queueUser.SetAgent(memberAgent);
				}
				else
				{
					memberAgent = queueUser.Agent;
					queueUser.Agent.Queues.TryAdd(ID, new CCQueueAgent(configuredAgent.AgentLevel, configuredAgent.AgentPriority, this));
				}
				this.m_agents.TryAdd(queueUser.XPhoneXmppAddress, memberAgent);
			}
			foreach (var s in a_queue.Sounds)
			{
				// When two configured sounds share an ID, the first one is kept and each later one
				// is logged and skipped.
				if (m_sounds.TryGetValue(s.ID, out var _))
				{
					Log.Module.ERROR(() => $"The sound for the ID '{s.ID}' already exsists!");
					continue;
				}
				m_sounds.Add(s.ID, new CCQueueSound(s.ID, s.SoundUsage));
			}
			UpdatePostActionLists(a_queue);
			UpdateJournalInfoFlags(a_queue.JournalDetails);
			m_maxWaitTime = a_queue.MaxWaitTime;
			m_maxWaitTimeNoAgent = a_queue.MaxWaitTimeNoAgent;
			m_maxMissedCalls = a_queue.MaxMissedCalls;
			m_maxWaitTimeNoAgentTimeReached = a_queue.MaxWaitTimeNoAgentTimeReached;
			m_tierRuleWaitSeconds = a_queue.TierRuleWaitSeconds;
			m_discardAbandonedAfter = a_queue.DiscardAbandonedAfter;
			m_announcementFrequency = a_queue.AnnouncementFrequency;
			m_timeBaseScore = a_queue.TimeBaseScore;
			m_recordTemplate = a_queue.RecordTemplate;
			m_tierRulesApply = a_queue.TierRulesApply;
			m_tierRuleWaitMultiplyLevel = a_queue.TierRuleWaitMultiplyLevel;
			m_tierRuleNoAgentNoWait = a_queue.TierRuleNoAgentNoWait;
			m_abandonedResumeAllowed = a_queue.AbandonedResumeAllowed;
			if (a_queue.Extensions != null)
			{
				m_extensions = new Dictionary<string, string>(a_queue.Extensions);
			}
			else
			{
				m_extensions = new Dictionary<string, string>();
			}
			bool ignoredChange = false;
			// The change flag is discarded here; a freshly built queue has no earlier state to
			// compare against.
			ParseExtensions(m_extensions, ref ignoredChange);
			// The AllAtTheSameTime strategy forces max missed calls to 0, overriding the
			// configured value; TryUpdateQueueConfig enforces the same rule.
			if (Strategy == ATCallCenterQueueStrategy.AllAtTheSameTime)
			{
				m_maxMissedCalls = 0;
			}
			Log.Module.INFO(() => ToQueueInfoString());
		}

		/// <summary>
		/// Replaces the calling data completely. A null or empty list leaves the queue with no
		/// calling data, and entries whose observed number is null or empty are dropped. For
		/// example, [("", "x"), ("123", "A")] keeps only ("123", "A").
		/// </summary>
		internal void ChangeCallingData(List<(string observed, string callsign)> a_callingData)
		{
			this.m_callingData.Clear();

			if (a_callingData == null || a_callingData.Count == 0)
				return;
			
			foreach (var cI in a_callingData)
			{
				if (string.IsNullOrEmpty(cI.observed)) continue;
				this.m_callingData.Add(new Tuple<string, string>(cI.observed, cI.callsign));
			}
		}

		internal void ChangeStrategy(ATCallCenterQueueStrategy a_strategy)
		{
			// Throws instead of returning false, so callers must expect an ApplicationException
			// when the capability check rejects the strategy.
			if (!MaxCapabilities.CanSetStrategy(a_strategy))
			{
				// ReSharper disable once ThrowingSystemException
				throw new System.ApplicationException($"'{Name}' -> Strategy {a_strategy} is not allowed!");
			}

			this.Strategy = a_strategy;
		}
		/// <summary>
		/// Always stores the new value; the result tells only whether it differed from the old one.
		/// </summary>
		internal bool TryChangeAddAgentsBehaviour(bool a_addAgentsAutomatically)
		{
			var result = this.AddAgentsAutomatically != a_addAgentsAutomatically;
			this.AddAgentsAutomatically = a_addAgentsAutomatically;
			return result;
		}
		/// <summary>
		/// Compares the configured list with the current members by user GUID and changes nothing
		/// itself. For example, with current agents {A, B} and new list {B, C}: C is to be added, B
		/// to be updated, and A to be removed. On any exception all three out lists stay null and
		/// false is returned.
		/// </summary>
		internal bool TryUpdateQueueAgents(IReadOnlyCollection<CCConfigurationAgent> newAgentList, out List<CCAgent> agentsToRemove, out List<CCConfigurationAgent> agentsToAdd, out List<CCConfigurationAgent> agentsToUpdate)
		{
			agentsToRemove = null;
			agentsToAdd = null;
			agentsToUpdate = null;

			try
			{
				var roAgentsToRemove = new List<CCAgent>();
				var roAgentsToAdd = new List<CCConfigurationAgent>();
				var roAgentsToUpdate = new List<CCConfigurationAgent>();
				foreach (CCConfigurationAgent ccConfAgent in newAgentList)
				{
					var cAgent = Agents.FirstOrDefault(x => x.User.XPhoneUserGuid.Guid == ccConfAgent.ID);
					if (cAgent == null)
					{
						roAgentsToAdd.Add(ccConfAgent);
					}
				}

				foreach (CCConfigurationAgent ccConfAgent in newAgentList)
				{
					var cAgent = Agents.FirstOrDefault(x => x.User.XPhoneUserGuid.Guid == ccConfAgent.ID);
					if (cAgent != null)
					{
						roAgentsToUpdate.Add(ccConfAgent);
					}
				}

				// Agents is a snapshot, so this pass sees the same members as the two passes
				// above.
				foreach (var ccAgent in Agents)
				{
					var newAgent = newAgentList.FirstOrDefault(x => x.ID == ccAgent.User.XPhoneUserGuid.Guid);
					if (newAgent == null)
					{
						roAgentsToRemove.Add(ccAgent);
					}
				}

				agentsToRemove = roAgentsToRemove;
				agentsToAdd = roAgentsToAdd;
				agentsToUpdate = roAgentsToUpdate;
				return true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
				return false;
			}
		}
		internal void AddAgent(CCAgent a_agent)
		{
			// Adding an address that is already present leaves the existing agent in place and
			// only writes a trace.
			if (!this.m_agents.TryAdd(a_agent.User.XPhoneXmppAddress, a_agent))
				Log.Module.TRACE(() => $"{this} agent '{a_agent.User.XPhoneDisplayName}' exists!");
		}
		/// <summary>
		/// Changes only this queue's level and position on the stored agent, found by its XMPP
		/// address. The passed agent is used only to find the key, and an unknown agent or a
		/// missing queue entry changes nothing.
		/// </summary>
		internal void UpdateAgent(CCAgent a_agent, int a_level, int a_position)
		{
			if (this.m_agents.TryGetValue(a_agent.User.XPhoneXmppAddress, out var cAgent))
			{
				if (cAgent.Queues.TryGetValue(this.ID, out var agentsConfig))
				{
					agentsConfig.Position = a_position;
					agentsConfig.Level = a_level;
				}
				else
				{
					Log.Module.TRACE(() => $"{this} agent '{a_agent.User.XPhoneDisplayName}' does not exist!");
				}
			}
			else
			{
				Log.Module.TRACE(() => $"{this} agent '{a_agent.User.XPhoneDisplayName}' does not exist!");
			}
		}
		/// <summary>
		/// Drops every in-business and out-of-business forwarding of type OtherQueue that targets
		/// the given queue ID. Returns true if at least one was removed; if an exception occurs it
		/// is logged and whatever was removed before it stays removed.
		/// </summary>
		internal bool TryRemoveFallbackFwdToQueue(Guid a_id)
		{
			bool result = false;
			try
			{
				// Iterating over a ToArray snapshot lets entries be removed from the SortedList
				// inside the loop.
				foreach (var postAction in this.m_postActionsInBusiness.ToArray())
				{
					if (postAction.Value.Type == TargetType.OtherQueue && postAction.Value.QueueID == a_id)
					{
						this.m_postActionsInBusiness.Remove(postAction.Key);
						result = true;
					}
				}

				foreach (var postAction in this.m_postActionsOutOfBusiness.ToArray())
				{
					if (postAction.Value.Type == TargetType.OtherQueue && postAction.Value.QueueID == a_id)
					{
						this.m_postActionsOutOfBusiness.Remove(postAction.Key);
						result = true;
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}

			return result;
		}
		/// <summary>
		/// Unlike the queue variant, this matches on the gateway of any forwarding type, so both
		/// queue and dial targets using that gateway are removed.
		/// </summary>
		internal bool TryRemoveFallbackFwdToGw(Guid a_id)
		{
			bool result = false;
			try
			{
				foreach (var postAction in this.m_postActionsInBusiness.ToArray())
				{
					if (postAction.Value.Gateway == a_id)
					{
						this.m_postActionsInBusiness.Remove(postAction.Key);
						result = true;
					}
				}

				foreach (var postAction in this.m_postActionsOutOfBusiness.ToArray())
				{
					if (postAction.Value.Gateway == a_id)
					{
						this.m_postActionsOutOfBusiness.Remove(postAction.Key);
						result = true;
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}

			return result;
		}
		/// <summary>
		/// Removes the agent from this queue's map and also drops this queue's entry from the
		/// agent's own queue table. The agent object itself remains attached to its user.
		/// </summary>
		internal bool TryRemoveAgent(ATUri a_xmpp, out CCAgent a_agent)
		{
			a_agent = null;
			if (!this.m_agents.TryRemove(a_xmpp, out a_agent))
			{
				Log.Module.ERROR(() => $"{this} Could not remove agent '{a_xmpp.Value}'!");
				return false;
			}
			a_agent.TryRemoveQueue(ID, out _);
			return true;
		}
		internal CCAgent GetAgent(ATUri a_xmpp)
		{
			TryGetAgent(a_xmpp, out CCAgent agent);
			return agent;
		}
		internal void RemoveAgent(ATUri a_xmpp)
		{
			TryRemoveAgent(a_xmpp, out _);
		}
		/// <summary>
		/// Finds the agent by user GUID with a linear scan, then removes it through the XMPP-keyed
		/// overload so the agent's queue entry is cleaned up the same way.
		/// </summary>
		internal bool TryRemoveAgent(ATGuid a_userID, out CCAgent a_agent)
		{
			a_agent = null;
			var cAgent = this.m_agents.Values.FirstOrDefault(x => x.User.XPhoneUserGuid == a_userID);
			if (cAgent == null)
				return false;
			return TryRemoveAgent(cAgent.User.XPhoneXmppAddress, out a_agent);
		}

		internal bool TryGetAgent(ATUri a_xmpp, out CCAgent a_agent)
		{
			a_agent = null;
			return this.m_agents.TryGetValue(a_xmpp, out a_agent);
		}
		/// <summary>
		/// A linear scan finds the agent; it is then looked up again by its XMPP key, which fails
		/// if the agent was removed between the two steps.
		/// </summary>
		internal bool TryGetAgent(ATGuid a_userID, out CCAgent a_agent)
		{
			a_agent = null;
			var cAgent = this.m_agents.Values.FirstOrDefault(x => x.User.XPhoneUserGuid == a_userID);
			if (cAgent == null)
				return false;
			return TryGetAgent(cAgent.User.XPhoneXmppAddress, out a_agent);
		}
		internal void AddCall(CCQueueCall a_call)
		{
			if (a_call == null)
				throw new ArgumentNullException(nameof(a_call));

			// Calls are appended in arrival order; nothing here checks for duplicate IDs.
			m_caller.Add(a_call);
		}
		/// <summary>
		/// Only the transition to connected is applied. A false flag, or an ID with no matching
		/// call, changes nothing.
		/// </summary>
		internal void UpdateCallState(string a_id, bool a_connected)
		{
			var qCall = this.m_caller.FirstOrDefault(x => x.ID == a_id);
			if (qCall != null)
			{
				if (a_connected)
				{
					qCall.SetAsConnected();
				}
			}
		}
		internal void UpdateCallerNo(string a_id, string a_callerName, string a_callerNo)
		{
			var qCall = this.m_caller.FirstOrDefault(x => x.ID == a_id);
			if (qCall != null)
			{
				qCall.UpdateCaller(a_callerName, a_callerNo);
			}
		}
		/// <summary>
		/// Returns false when the configuration is for another queue ID. Otherwise a_configChanged
		/// is only ever set to true, never cleared, so the caller decides its starting value.
		/// Sounds, agents, forwardings and thresholds are not touched here; the other update
		/// methods handle them.
		/// </summary>
		internal bool TryUpdateQueueConfig(CCConfigurationQueue a_queue, ref bool a_configChanged)
		{
			if (a_queue == null || a_queue.ID != ID) return false;
			try
			{
				if (a_queue.Extensions != null)
				{
					m_extensions = new Dictionary<string, string>(a_queue.Extensions);
				}
				else
				{
					m_extensions = new Dictionary<string, string>();
				}

				// Extensions are parsed before the strategy comparison, and the strategy is
				// applied before the missed-calls rule below, which depends on the new strategy.
				this.ParseExtensions(m_extensions, ref a_configChanged);

				if (a_queue.DistributionStrategy != Strategy)
				{
					a_configChanged = true;
					Strategy = a_queue.DistributionStrategy;
				}
				if (m_maxMissedCalls != 0 && Strategy == ATCallCenterQueueStrategy.AllAtTheSameTime)
				{
					a_configChanged = true;
					m_maxMissedCalls = 0;
				}
				// For example, switching to AllAtTheSameTime with a configured value of 3 leaves
				// m_maxMissedCalls at 0; any other strategy takes the configured 3.
				int maxMissedCalls = Strategy == ATCallCenterQueueStrategy.AllAtTheSameTime ? 0 : a_queue.MaxMissedCalls;
				if (m_maxMissedCalls != maxMissedCalls)
				{
					a_configChanged = true;
					m_maxMissedCalls = maxMissedCalls;
				}
				if (m_announcementFrequency != a_queue.AnnouncementFrequency)
				{
					a_configChanged = true;
					m_announcementFrequency = a_queue.AnnouncementFrequency;
				}
				if (m_maxWaitTime != a_queue.MaxWaitTime)
				{
					a_configChanged = true;
					m_maxWaitTime = a_queue.MaxWaitTime;
				}
				if (m_maxWaitTimeNoAgent != a_queue.MaxWaitTimeNoAgent)
				{
					a_configChanged = true;
					m_maxWaitTimeNoAgent = a_queue.MaxWaitTimeNoAgent;
				}

				var newWrapupMode = CCHelper.PostProcessingTimeToWrapupMode(a_queue.PostProcessingTime);
				if (this.WrapupSetting != newWrapupMode)
				{
					a_configChanged = true;
					this.WrapupSetting = newWrapupMode;
				}

				Log.Module.INFO(() => ToQueueInfoString());
				return true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => e);
			}
			return false;
		}
		/// <summary>
		/// Rebuilds both fallback lists from scratch. Inactive forwardings, forwardings whose time
		/// type is switched off on the queue, and forwardings whose gateway data cannot be resolved
		/// are skipped. A queue target keeps the target queue and container, and any other target
		/// gets the resolved dial string and duration.
		/// </summary>
		internal void UpdatePostActionLists(CCConfigurationQueue a_queue)
		{
			m_postActionsInBusiness.Clear();
			m_postActionsOutOfBusiness.Clear();
			foreach (var configForwarding in a_queue.Forwardings)
			{
				if (!configForwarding.IsActive)
					continue;

				if (configForwarding.TimeType == ATCallCenterForwardingTimeType.InsideBusiness && !a_queue.ForwardingInsideBusinessActive)
					continue;

				if (configForwarding.TimeType == ATCallCenterForwardingTimeType.OutsideBusiness && !a_queue.ForwardingOutsideBusinessActive)
					continue;

				try
				{

					CCQueuePostAction postAction = null;
					var type = CCHelper.ATCallCenterForwardingTimeTypeToPostActionType(configForwarding.TimeType);
					if (!CallCenter.Instance.TryGetSipGwData(configForwarding.TargetGateway, configForwarding.TargetNumber, out string sipGw, out string sipDial))
					{
						Log.Module.ERROR(() => $"{this} Gateway data are not completable -> Guid:'{configForwarding.TargetGateway}'!");
						continue;
					}
					if (configForwarding.TargetType == ATCallCenterForwardingTargetType.Queue)
					{
						postAction = new CCQueuePostAction(configForwarding.TargetQueue, configForwarding.TargetContainerID, sipGw, configForwarding.TargetGateway);
					}
					else
					{
						postAction = new CCQueuePostAction(sipDial, sipGw, configForwarding.TargetGateway, configForwarding.Duration);
					}
					// Adding an Order that is already used makes SortedList.Add throw; the catch
					// below logs it and drops that forwarding, and the remaining forwardings are
					// still processed.
					switch (type)
					{
						case PostActionType.InsideBusiness:
							m_postActionsInBusiness.Add(configForwarding.Order, postAction);
							break;
						case PostActionType.OutsideBusiness:
							m_postActionsOutOfBusiness.Add(configForwarding.Order, postAction);
							break;
						default:
							Log.Module.ERROR(() => $"{this} Invalid post action Type '{type}'!");
							break;
					}

				}
				catch (Exception e)
				{
					Log.Module.ERROR(() => e);
				}

			}
		}
		/// <summary>
		/// Starts from None on each call, so flags from an earlier call do not carry over. Only the
		/// three detail flags checked here are mapped, and any other detail bits are ignored.
		/// </summary>
		internal void UpdateJournalInfoFlags(ATCallCenterJournalDetails a_journalDetails)
		{
			JournalControlInfo = ATCallCenterJournalInfoControl.None;
			if ((a_journalDetails & ATCallCenterJournalDetails.StateChanged) != 0)
			{
				JournalControlInfo |= ATCallCenterJournalInfoControl.StateChangeEvent;
			}
			if ((a_journalDetails & ATCallCenterJournalDetails.NewConnection) != 0)
			{
				JournalControlInfo |= ATCallCenterJournalInfoControl.NewConnectionEvent;
			}
			if ((a_journalDetails & ATCallCenterJournalDetails.MissedConnectionsStatus) != 0)
			{
				JournalControlInfo |= ATCallCenterJournalInfoControl.MissedConnectionsOverview;
			}
		}
		/// <summary>
		/// Null or empty IDs return null without searching; otherwise the first call with that ID
		/// is returned.
		/// </summary>
		internal CCQueueCall GetCall(string a_id)
		{
			if (string.IsNullOrEmpty(a_id)) return null;

			return m_caller.FirstOrDefault(x => x.ID == a_id);
		}
		internal CCQueueCall GetCallBySessionID(string a_sessionID)
		{
			if (string.IsNullOrEmpty(a_sessionID)) return null;

			return m_caller.FirstOrDefault(x => x.SessionID == a_sessionID);
		}
		/// <summary>
		/// Returns false and leaves the name unchanged when either argument is empty, no call has
		/// the ID, or the name is already the same.
		/// </summary>
		internal bool TryUpdateCallerName(string a_id, string a_name)
		{
			if (string.IsNullOrEmpty(a_id) || string.IsNullOrEmpty(a_name)) return false;

			var qCall = m_caller.FirstOrDefault(x => x.ID == a_id);
			if (qCall == null) return false;
			if (qCall.Name == a_name) return false;


			qCall.SetName(a_name);
			return true;
		}
		/// <summary>
		/// Each threshold is compared and replaced on its own; true means at least one of the three
		/// changed.
		/// </summary>
		internal bool TryUpdateKPIThresholdValues(uint a_criticalAvailableAgentCount, uint a_criticalCallerCount, TimeSpan a_criticalWaitingTime)
		{
			var result = false;
			if (a_criticalAvailableAgentCount != CriticalAvailableAgentThreshold)
			{
				CriticalAvailableAgentThreshold = a_criticalAvailableAgentCount;
				result = true;
			}
			if (a_criticalCallerCount != CriticalCallerCountThreshold)
			{
				CriticalCallerCountThreshold = a_criticalCallerCount;
				result = true;
			}
			if (a_criticalWaitingTime != CriticalCallerWaitingTimeThreshold)
			{
				CriticalCallerWaitingTimeThreshold = a_criticalWaitingTime;
				result = true;
			}
			return result;
		}
		/// <summary>
		/// Unlike GetCall, an empty ID is treated as a caller error and throws. Every call with the
		/// ID is removed, and an unknown ID is ignored.
		/// </summary>
		internal void RemoveCall(string a_id)
		{
			if(string.IsNullOrEmpty(a_id))
				throw new ArgumentException($"{this} 'a_id' may not be null or empty!");
			this.m_caller.RemoveAll(x => x.ID == a_id);
		}
		/// <summary>
		/// Finds the unconnected call with the earliest JoinedTime and measures its wait against
		/// the critical threshold. For example, with unconnected calls joined 90 s and 30 s ago and
		/// a 60 s threshold, the result is 90 s, critical true, and the older call's ID. With no
		/// unconnected calls the result is MinValue, false and an empty ID. The method returns true
		/// when any of the three differs from the cached values, which it then replaces.
		/// </summary>
		internal bool TryGetNewWaitingTimeData(ref TimeSpan a_waitingTime, ref bool a_isCriticalWaitingTime, ref string a_id)
		{
			try
			{
				if (m_caller.Count == 0)
				{
					a_waitingTime = TimeSpan.MinValue;
					a_isCriticalWaitingTime = false;
					a_id = string.Empty;
				}
				else
				{
					var first = DateTime.MaxValue;
					// A ToArray snapshot is walked so the list is not enumerated while it may
					// change.
					foreach (CCQueueCall qCall in m_caller.ToArray())
					{
						if (!qCall.Connected && qCall.JoinedTime < first)
						{
							first = qCall.JoinedTime;
							a_id = qCall.ID;
						}
					}
					if (first == DateTime.MaxValue)
					{
						a_waitingTime = TimeSpan.MinValue;
						a_isCriticalWaitingTime = false;
						a_id = string.Empty;
					}
					else
					{
						a_waitingTime = DateTime.UtcNow - first;
						a_isCriticalWaitingTime = a_waitingTime > CriticalCallerWaitingTimeThreshold;
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(e);
			}
			var result = m_isCriticalWaitingTime != a_isCriticalWaitingTime || m_waitingTime != a_waitingTime || m_longestWaitingCallID != a_id;
			m_isCriticalWaitingTime = a_isCriticalWaitingTime;
			m_waitingTime = a_waitingTime;
			m_longestWaitingCallID = a_id;
			return result;
		}
		/// <summary>
		/// Only the three keys below are recognised and other keys are ignored. Boolean values that
		/// fail bool.TryParse leave the flag at the false set just before the loop.
		/// </summary>
		private void ParseExtensions(Dictionary<string, string> a_extensions, ref bool a_configChanged)
		{
			if (a_extensions == null || a_extensions.Count == 0)
				return;

			ExtendedLogging = false;
			AudioRecordingEnabled = false;

			foreach (var entry in a_extensions)
			{
				switch (entry.Key)
				{
					case "ExtendedLogging":
						if (bool.TryParse(entry.Value, out var extLog))
						{
							ExtendedLogging = extLog;
						}
						break;
					case "AudioRecordingEnabled":
						if (bool.TryParse(entry.Value, out var audioRecEnabled))
						{
							AudioRecordingEnabled = audioRecEnabled;
						}
						break;
					case "AudioRecordingTargetPath":
						AudioRecordingTargetPath = entry.Value;
						break;
				}
			}
		}
		/// <summary>
		/// Sets CurrentExclusionSoundID as a side effect, so every read of State or IsAvailable
		/// refreshes it. The checks run in priority order: missing calling data, then outside
		/// business hours, then no agents logged in, then none available, else Enabled. On an
		/// exception the state stays None and false is returned.
		/// </summary>
		private bool TryGetQueueState(out ATCallCenterQueueState a_state)
		{
			var result = false;
			a_state = ATCallCenterQueueState.None;
			try
			{
				var cState = ATCallCenterQueueState.None;
				var (isWithinBusinessHours, activeExclusion) = ScheduledWeek.CreateWorker(null, Name).GetIsItNowWithinBusinessHours();
				// An exclusion only selects a sound when it has a non-empty ID that appears in the
				// exclusion sound map; otherwise the sound ID is reset to Guid.Empty.
				if (null != activeExclusion && !activeExclusion.ID.Equals(Guid.Empty) && this.m_exclusionSoundMap.TryGetValue(activeExclusion.ID, out var soundId))
				{
					CurrentExclusionSoundID = soundId;
				}
				else
				{
					CurrentExclusionSoundID = Guid.Empty;
				}

				if (m_callingData.Count == 0)
				{
					cState = ATCallCenterQueueState.DisabledNoCalledNumberGiven;
				}
				else if (!isWithinBusinessHours)
				{
					cState = ATCallCenterQueueState.Disabled;
				}
				else if (m_agents.Count == 0 || !IsAgentLoggedIn)
				{
					cState = ATCallCenterQueueState.DisabledNoAgentsLoggedIn;
				}
				else if (!IsAgentAvailable)
				{
					cState = ATCallCenterQueueState.DisabledAgentsNotAvailable;
				}
				else
				{
					cState = ATCallCenterQueueState.Enabled;
				}

				a_state = cState;
				result = true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(e);
			}
			return result;
		}
		private string ToQueueInfoString()
		{
			return $"Name:{this.Name} ContainerName:{Container.Name} Strategy:{this.Strategy} MaxWaitTime:{m_maxWaitTime} MaxWaitTimeNoAgent:{m_maxWaitTimeNoAgent} MaxMissedCalls:{this.m_maxMissedCalls}";
		}

		public override string ToString()
		{
			return $"[{Name}@{Container.Name}]";
		}
		/// <summary>
		/// Agents are listed by their position in this queue, looked up through each agent's entry
		/// for this queue's ID.
		/// </summary>
		internal ATCallCenterQueueDTO GetQueueDto()
		{
			var ccAgents = new List<ATCallCenterAgentDTO>();
			var agentsByPosition = this.m_agents.Values.ToList();
			agentsByPosition.Sort((a, b) => a.Queues[ID].Position.CompareTo(b.Queues[ID].Position));
			foreach (var cCAgent in agentsByPosition)
				ccAgents.Add(cCAgent.GetAgentDto());

			var caller = new List<ATCallCenterCallDTO>();
			foreach (var qCall in m_caller)
				caller.Add(qCall.GetCallDto());

			return new ATCallCenterQueueDTO
			{
				DisplayName = this.Name,
				ID = this.ID,
				XmppAddress = this.XmppAddress,
				CallingNumberData = this.m_callingData,
				Agents = ccAgents,
				AddAgentsAutomatically = AddAgentsAutomatically,
				State = this.State,
				Strategy = this.Strategy,
				MaxCapabilities = this.MaxCapabilities,
				ScheduledWeekReadonly = this.ScheduledWeek.CreateReadonly(),
				// some old clients expect the info in this old wrapper
				ScheduledWeek = this.ScheduledWeek.GetOldObjForClientCompability(),
				Caller = caller,
				CriticalAvailableAgentThreshold = CriticalAvailableAgentThreshold,
				CriticalCallerWaitingTimeThreshold = CriticalCallerWaitingTimeThreshold,
				CriticalCallerCountThreshold = CriticalCallerCountThreshold
			};
		}

		internal bool TryGetLowerConfig(out Dictionary<string, string> a_config)
		{
			a_config = null;
			var result = false;
			try
			{
				Guid announceSoundID = Guid.Empty;
				Guid holdMusicID = Guid.Empty;
				foreach (CCQueueSound cSound in m_sounds.Values)
				{
					switch (cSound.Usage)
					{
						case ATCallCenterSoundUsage.Waiting:
							holdMusicID = cSound.ID;
							break;
						case ATCallCenterSoundUsage.Music:
							announceSoundID = cSound.ID;
							break;
						default:
							break;
					}
					// The scan stops once both IDs are found. Before that, a later sound of the
					// same usage replaces an earlier one.
					if (announceSoundID != Guid.Empty && holdMusicID != Guid.Empty)
						break;
				}

				var cConfig = new Dictionary<string, string>
				{
					{"strategy", CCHelper.StrategyToLowerString(Strategy)},
					{"max-wait-time", m_maxWaitTime.ToString()},
					{"max-wait-time-with-no-agent", m_maxWaitTimeNoAgent.ToString()},
					{"max-wait-time-with-no-agent-time-reached", m_maxWaitTimeNoAgentTimeReached.ToString()},
					{"max-missed-calls", m_maxMissedCalls.ToString()},
					{"tier-rule-wait-second", m_tierRuleWaitSeconds.ToString()},
					{"discard-abandoned-after", m_discardAbandonedAfter.ToString()},
					{"announce-frequency", m_announcementFrequency.ToString()},
					{"wrapup-mode", WrapupSetting.ToString()},
				};
				if (announceSoundID == Guid.Empty)
				{
					cConfig.Add("announce-sound", "");
				}
				else
				{
					// In this interpolated string the doubled braces produce literal braces and
					// the two dollar signs are plain text, so the value begins with
					// "$${sounds_dir}".
					cConfig.Add("announce-sound", $"$${{sounds_dir}}/callcenter/{announceSoundID}.wav");
				}
				if (holdMusicID == Guid.Empty)
				{
					cConfig.Add("moh-sound", "local_stream://moh");
				}
				else
				{
					cConfig.Add("moh-sound", $"$${{sounds_dir}}/callcenter/{holdMusicID}.wav");
				}

				cConfig.Add("time-base-score", m_timeBaseScore);
				if (!string.IsNullOrEmpty(m_recordTemplate))
				{
					cConfig.Add("record-template", m_recordTemplate);
				}
				cConfig.Add("tier-rules-apply", m_tierRulesApply ? "true" : "false");
				cConfig.Add("tier-rule-wait-multiply-level", m_tierRuleWaitMultiplyLevel ? "true" : "false");
				cConfig.Add("tier-rule-no-agent-no-wait", m_tierRuleNoAgentNoWait ? "true" : "false");
				cConfig.Add("abandoned-resume-allowed", m_abandonedResumeAllowed ? "true" : "false");


				a_config = cConfig;
				result = true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(e);
			}
			return result;
		}
		/// <summary>
		/// Uses ordinal Equals, so a change of letter case alone counts as a rename.
		/// </summary>
		internal bool TryChangeName(string a_name)
		{
			if (!this.Name.Equals(a_name))
			{
				Log.Module.TRACE(() => $"{this} Renaming queue from {this.Name} to {a_name} ({this.ID})");
				Name = a_name;

				return true;
			}
			return false;
		}
		internal bool TryChangeCnoServiceGuid(ATGuid a_guid)
		{
			if (!this.CnoServiceGuid.Equals(a_guid))
			{
				CnoServiceGuid = a_guid;

				return true;
			}

			return false;
		}
		/// <summary>
		/// Maps are equal only when they have the same count and every stored key maps to the same
		/// sound ID in the given map.
		/// </summary>
		internal bool ExclusionSoundsEqual(IDictionary<Guid, Guid> a_exclusionSoundMap)
		{
			if (m_exclusionSoundMap.Count != a_exclusionSoundMap.Count)
			{
				return false;
			}

			if (m_exclusionSoundMap.Count > 0)
			{
				foreach (var entry in m_exclusionSoundMap)
				{
					if (!a_exclusionSoundMap.ContainsKey(entry.Key))
					{
						return false;
					}
					if (a_exclusionSoundMap[entry.Key] != entry.Value)
					{
						return false;
					}
				}
			}

			return true;
		}
		/// <summary>
		/// Compares the stored sounds with the configured list and sets a_waitingSoundUpdated when
		/// the Waiting sound differs. When the counts differ, the flag is set only if one side has
		/// a Waiting sound and the other does not, or both have one with different IDs. When the
		/// counts match, entries are compared by position, pairing the dictionary's enumeration
		/// order with the list order.
		/// </summary>
		internal bool SoundsEqual(List<CCConfigurationSoundBase> a_sounds, ref bool a_waitingSoundUpdated)
		{
			if (a_sounds == null || a_sounds.Count == 0)
			{
				// Both sides empty, or a null list with no stored sounds, count as equal. An empty
				// list while sounds are stored falls through to the count check below.
				if (this.m_sounds.Count == 0) return true;
			}

			var result = true;

			if (a_sounds == null) return false;

			if (this.m_sounds.Count != a_sounds.Count)
			{
				var oldSound = m_sounds.Values.FirstOrDefault(x => x.Usage == ATCallCenterSoundUsage.Waiting);
				var newSound = a_sounds.FirstOrDefault(x => x.SoundUsage == ATCallCenterSoundUsage.Waiting);

				if (oldSound == null ^ newSound == null || (oldSound != null && oldSound.ID != newSound.ID))
					a_waitingSoundUpdated = true;

				return false;
			}
			var i = 0;
			foreach (var cSound in m_sounds)
			{
				if (i == a_sounds.Count) result = false;

				if (a_sounds[i] == null)
				{
					result = false;
					continue;
				}

				if (cSound.Value.ID != a_sounds[i].ID || cSound.Value.Usage != a_sounds[i].SoundUsage)
				{
					result = false;
					if (a_sounds[i].SoundUsage == ATCallCenterSoundUsage.Waiting)
						a_waitingSoundUpdated = true;
				}
				i++;
			}
			return result;
		}
		/// <summary>
		/// Brings the stored sounds in line with the list. IDs not in the list are removed,
		/// existing IDs take the new usage in place, and new IDs are added. A null or empty list
		/// clears all sounds.
		/// </summary>
		internal void AddOrUpdateSounds(List<CCConfigurationSoundBase> a_sounds)
		{
			if (a_sounds == null || a_sounds.Count == 0)
			{
				this.m_sounds.Clear();
				return;
			}

			foreach (var entry in this.m_sounds.ToList())
			{
				if (!a_sounds.Exists(x => x.ID.Equals(entry.Key)))
				{
					m_sounds.Remove(entry.Key);
				}
			}

			foreach (var s in a_sounds)
			{
				if (m_sounds.TryGetValue(s.ID, out var qSound))
				{
					qSound.Usage = s.SoundUsage;
				}
				else
				{
					m_sounds.Add(s.ID, new CCQueueSound(s.ID, s.SoundUsage));
				}
			}
		}
		/// <summary>
		/// A null week is replaced by a new instance from ATScheduledWeekConfigFactory, so
		/// ScheduledWeek is never left null. When a_ignoreExclusionSoundMap is true, only the
		/// schedule is replaced and the current exclusion sound map is kept.
		/// </summary>
		internal void AddOrUpdateScheduledWeek(IATScheduledWeekConfig a_week, Dictionary<Guid, Guid> a_exclusionSoundMap, bool a_ignoreExclusionSoundMap = false)
		{
			this.ScheduledWeek = a_week ?? ATScheduledWeekConfigFactory.GetAnInstance(Log.Module);
			if (a_ignoreExclusionSoundMap)
			{
				return;
			}

			// The map is cleared and refilled rather than merged, and a null map leaves it empty.
			m_exclusionSoundMap.Clear();
			a_exclusionSoundMap?.ForEach(x => m_exclusionSoundMap.Add(x.Key, x.Value));
		}
		/// <summary>
		/// Returns the XPhone user GUIDs of the current members, or an empty list when there are
		/// none.
		/// </summary>
		internal List<ATGuid> GetAgentIDs()
		{
			List<ATGuid> result = new List<ATGuid>();

			if (Agents == null || Agents.Count == 0) return result;

			Agents.ForEach(x => result.Add(x.User.XPhoneUserGuid));
			return result;
		}
		/// <summary>
		/// True as soon as any agent in this queue is Available or AvailableWithWrapUp.
		/// </summary>
		internal bool IsAgentAvailable
		{
			get
			{
				if (m_agents.Count == 0)
					return false;

				foreach (var a in m_agents.Values)
				{
					if (a.State == AgentState.Available || a.State == AgentState.AvailableWithWrapUp)
						return true;
				}
				return false;
			}
		}
		/// <summary>
		/// True as soon as any agent in this queue is in a state other than LoggedOut, including
		/// busy or wrap-up states.
		/// </summary>
		internal bool IsAgentLoggedIn
		{
			get
			{
				if (m_agents.Count == 0)
					return false;

				foreach (var a in m_agents.Values)
				{
					if (a.State != AgentState.LoggedOut)
						return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Built from the two IDs, as "&lt;queue ID&gt;@&lt;container ID&gt;".
		/// </summary>
		internal string LowerName
		{
			get
			{
				return $"{ID}@{Container.ID}";
			}
		}
		/// <summary>
		/// Only None, Disabled and DisabledNoCalledNumberGiven count as unavailable. The
		/// no-agents-logged-in and agents-not-available states still return true.
		/// </summary>
		internal bool IsAvailable
		{
			get
			{
				switch (this.State)
				{
					case ATCallCenterQueueState.None:
					case ATCallCenterQueueState.Disabled:
					case ATCallCenterQueueState.DisabledNoCalledNumberGiven:
						return false;
					default:
						return true;
				}
			}
		}
		/// <summary>
		/// Recomputed on every read through TryGetQueueState; when that fails, the error is logged
		/// and None is returned.
		/// </summary>
		internal ATCallCenterQueueState State
		{
			get
			{
				if (TryGetQueueState(out var queState))
				{
					return queState;
				}
				Log.Module.ERROR(() => $"'{Name}' -> could not get queue state!");
				return queState;
			}
		}
	}
}
