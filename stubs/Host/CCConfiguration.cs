// Stand-in for the host server's call-center configuration manager and its data: not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;

namespace CALBEREL.Atlas.TeamDesk
{
    #region Data

    public class CCConfigurationUser
    {
        public Guid ID { get; set; }
        public bool IsCallCenterUser { get; set; }
        public bool CanBeAssignedAgentRole { get; set; }
        public bool HasSupervisorRole { get; set; }

        internal CCConfigurationUser Copy()
        {
            return (CCConfigurationUser)MemberwiseClone();
        }
    }

    public class CCConfigurationContainerBase
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public bool IsActiveCallCenter { get; set; }
        public List<CCConfigurationUser> Users { get; set; } = new List<CCConfigurationUser>();
    }

    public class CCConfigurationContainer : CCConfigurationContainerBase
    {
        public List<CCConfigurationQueue> Queues { get; set; } = new List<CCConfigurationQueue>();

        internal CCConfigurationContainer Copy()
        {
            CCConfigurationContainer copy = (CCConfigurationContainer)MemberwiseClone();
            copy.Users = Users.Select(x => x.Copy()).ToList();
            copy.Queues = Queues.Select(x => x.Copy()).ToList();
            copy.Queues.ForEach(x => x.ContainerID = ID);
            return copy;
        }
    }

    public class CCConfigurationAgent
    {
        public CCConfigurationAgent(Guid a_userId, Guid a_queueId, int a_level, int a_position)
        {
            ID = a_userId;
            QueueID = a_queueId;
            AgentLevel = a_level;
            AgentPriority = a_position;
        }

        /// <summary>The user's id.</summary>
        public Guid ID { get; private set; }
        public Guid QueueID { get; private set; }
        public int AgentLevel { get; set; }
        /// <summary>The agent's position in the queue.</summary>
        public int AgentPriority { get; set; }
    }

    public class CCConfigurationSoundBase
    {
        public Guid ID { get; set; }
        public ATCallCenterSoundUsage SoundUsage { get; set; }
    }

    /// <summary>A sound with its WAV content, as <see cref="ICCConfigurationManager.GetSound"/> returns it.</summary>
    public class CCConfigurationSound : CCConfigurationSoundBase
    {
        public byte[] Content { get; set; }
    }

    /// <summary>A fallback forwarding of a queue.</summary>
    public class CCConfigurationForwarding
    {
        public bool IsActive { get; set; }
        public ATCallCenterForwardingTimeType TimeType { get; set; }
        public Guid TargetGateway { get; set; }
        public string TargetNumber { get; set; }
        public ATCallCenterForwardingTargetType TargetType { get; set; }
        public Guid TargetQueue { get; set; }
        public Guid TargetContainerID { get; set; }
        public int Duration { get; set; }
        public int Order { get; set; }
    }

    public class CCConfigurationQueue
    {
        public Guid ID { get; set; }
        public Guid ContainerID { get; set; }
        public string Name { get; set; }
        public CallCenter.PostProcessingTime PostProcessingTime { get; set; }
        public ATGuid CnoServiceGuid { get; set; } = ATGuid.Empty;
        public bool ContainerUserAsAgent { get; set; }
        public ATCallCenterQueueStrategy DistributionStrategy { get; set; }
        public int KPIAvailableAgent { get; set; }
        public int KPIQueueCaller { get; set; }
        /// <summary>Seconds.</summary>
        public int KPILongestWaitingCaller { get; set; }
        /// <summary>Null means a default week (always open).</summary>
        public IATScheduledWeekConfig ScheduledWeek { get; set; }
        /// <summary>Exclusion id to sound id.</summary>
        public IDictionary<Guid, Guid> ScheduledExclusionsSoundMap { get; set; } = new Dictionary<Guid, Guid>();
        public List<CCConfigurationAgent> Agents { get; set; } = new List<CCConfigurationAgent>();
        public List<CCConfigurationSoundBase> Sounds { get; set; } = new List<CCConfigurationSoundBase>();
        public ATCallCenterJournalDetails JournalDetails { get; set; }
        public int MaxWaitTime { get; set; }
        public int MaxWaitTimeNoAgent { get; set; }
        public int MaxMissedCalls { get; set; }
        public int MaxWaitTimeNoAgentTimeReached { get; set; }
        public int TierRuleWaitSeconds { get; set; }
        public int DiscardAbandonedAfter { get; set; }
        public int AnnouncementFrequency { get; set; }
        public string TimeBaseScore { get; set; }
        public string RecordTemplate { get; set; }
        public bool TierRulesApply { get; set; }
        public bool TierRuleWaitMultiplyLevel { get; set; }
        public bool TierRuleNoAgentNoWait { get; set; }
        public bool AbandonedResumeAllowed { get; set; }
        public IDictionary<string, string> Extensions { get; set; } = new Dictionary<string, string>();
        public List<CCConfigurationForwarding> Forwardings { get; set; } = new List<CCConfigurationForwarding>();
        public bool ForwardingInsideBusinessActive { get; set; }
        public bool ForwardingOutsideBusinessActive { get; set; }

        internal CCConfigurationQueue Copy()
        {
            CCConfigurationQueue copy = (CCConfigurationQueue)MemberwiseClone();
            copy.ScheduledWeek = (ScheduledWeek as ATScheduledWeekConfig)?.Copy() ?? ScheduledWeek;
            copy.ScheduledExclusionsSoundMap = new Dictionary<Guid, Guid>(ScheduledExclusionsSoundMap);
            copy.Agents = Agents.Select(x => new CCConfigurationAgent(x.ID, x.QueueID, x.AgentLevel, x.AgentPriority)).ToList();
            copy.Sounds = Sounds.ToList();
            copy.Extensions = Extensions == null ? null : new Dictionary<string, string>(Extensions);
            copy.Forwardings = Forwardings.ToList();
            return copy;
        }
    }

    public class CCConfigurationGlobalSetting
    {
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    }

    public class CCConfigurationEventArgs : EventArgs
    {
        public CCConfigurationContainer Before { get; set; }
        public CCConfigurationContainer After { get; set; }
        public List<CCConfigurationUser> UsersAdded { get; set; } = new List<CCConfigurationUser>();
        public List<CCConfigurationUser> UsersUpdated { get; set; } = new List<CCConfigurationUser>();
        public List<CCConfigurationUser> UsersRemoved { get; set; } = new List<CCConfigurationUser>();
        public List<CCConfigurationQueue> QueuesAdded { get; set; } = new List<CCConfigurationQueue>();
        public List<CCConfigurationQueue> QueuesUpdated { get; set; } = new List<CCConfigurationQueue>();
        public List<CCConfigurationQueue> QueuesRemoved { get; set; } = new List<CCConfigurationQueue>();
    }

    #endregion

    public interface ICCConfigurationManager
    {
        event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationAdded;
        event EventHandler<CCConfigurationEventArgs> CallCenterConfigurationUpdated;
        event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationRemoved;
        event EventHandler<ATEventArg<CCConfigurationQueue>> SoundUpdated;
        event EventHandler<ATEventArg<CCConfigurationQueue>> SoundRemoved;
        event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionUpdated;
        event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionRemoved;
        event EventHandler<ATEventArg<List<CCConfigurationGlobalSetting>>> CallCenterGlobalSettingsUpdated;

        void Init();
        List<CCConfigurationContainer> GetContainers2();
        List<CCConfigurationContainerBase> GetContainers();
        List<CCConfigurationGlobalSetting> GetTeamDeskGlobalSettings();
        CCConfigurationSound GetSound(Guid a_soundId);
        void QueueAddAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent);
        void QueueUpdateAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent);
        void QueueRemoveAgent(Guid a_containerId, Guid a_queueId, Guid a_userId);
        void QueueRemoveAgent(Guid a_queueId, Guid a_userId);
        void QueueChangeAddAgent(Guid a_queueId, Guid a_userId, int a_position);
        void QueueChangeAddAgentPosition(Guid a_queueId, Guid a_userId, int a_position);
        void QueueChangeStrategy(Guid a_containerId, Guid a_queueId, ATCallCenterQueueStrategy a_strategy);
        void QueueChangeAddAgentsBehaviour(Guid a_containerId, Guid a_queueId, bool a_addAutomatically, ATCallCenterAgentStatus a_status = default, int a_position = 0);
    }

    /// <summary>
    /// In-memory configuration. The public change methods are the administrator's saves; each
    /// updates the state and raises the event at once. The module's own writes (Queue*) only
    /// update the state.
    /// </summary>
    public class CCConfigurationManager : ICCConfigurationManager
    {
        private readonly object m_syncRoot = new object();
        private readonly Dictionary<Guid, CCConfigurationContainer> m_containers = new Dictionary<Guid, CCConfigurationContainer>();
        private readonly Dictionary<Guid, CCConfigurationSound> m_sounds = new Dictionary<Guid, CCConfigurationSound>();
        private readonly List<CCConfigurationGlobalSetting> m_globalSettings = new List<CCConfigurationGlobalSetting>
        {
            new CCConfigurationGlobalSetting { SettingName = "AgentRejectDelayTime", SettingValue = "10" },
            new CCConfigurationGlobalSetting { SettingName = "AgentBusyDelayTime", SettingValue = "60" },
            new CCConfigurationGlobalSetting { SettingName = "AgentNoAnswerDelayTime", SettingValue = "60" },
            new CCConfigurationGlobalSetting { SettingName = "AgentCallTimeout", SettingValue = "30" }
        };

        #region Events

        public event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationAdded;
        public event EventHandler<CCConfigurationEventArgs> CallCenterConfigurationUpdated;
        public event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationRemoved;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> SoundUpdated;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> SoundRemoved;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionUpdated;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionRemoved;
        public event EventHandler<ATEventArg<List<CCConfigurationGlobalSetting>>> CallCenterGlobalSettingsUpdated;

        #endregion

        #region Reads

        /// <summary>Nothing to load: the state is in memory.</summary>
        public void Init()
        {
        }

        public List<CCConfigurationContainer> GetContainers2()
        {
            lock (m_syncRoot)
            {
                return m_containers.Values.Select(x => x.Copy()).ToList();
            }
        }

        public List<CCConfigurationContainerBase> GetContainers()
        {
            return GetContainers2().Cast<CCConfigurationContainerBase>().ToList();
        }

        public List<CCConfigurationGlobalSetting> GetTeamDeskGlobalSettings()
        {
            lock (m_syncRoot)
            {
                return m_globalSettings.Select(x => new CCConfigurationGlobalSetting { SettingName = x.SettingName, SettingValue = x.SettingValue }).ToList();
            }
        }

        /// <summary>Null for an unknown id.</summary>
        public CCConfigurationSound GetSound(Guid a_soundId)
        {
            lock (m_syncRoot)
            {
                return m_sounds.TryGetValue(a_soundId, out CCConfigurationSound sound) ? sound : null;
            }
        }

        #endregion

        #region Administrator's changes

        public void AddContainer(CCConfigurationContainer a_container)
        {
            CCConfigurationContainer copy;
            lock (m_syncRoot)
            {
                m_containers[a_container.ID] = a_container.Copy();
                copy = a_container.Copy();
            }
            CallCenterConfigurationAdded?.Invoke(this, new ATEventArg<CCConfigurationContainer>(copy));
        }

        /// <summary>Replaces a container; users and queues are compared by id (users also by value).</summary>
        public void UpdateContainer(CCConfigurationContainer a_container)
        {
            CCConfigurationEventArgs args = new CCConfigurationEventArgs();
            lock (m_syncRoot)
            {
                m_containers.TryGetValue(a_container.ID, out CCConfigurationContainer before);
                args.Before = before ?? new CCConfigurationContainer { ID = a_container.ID, Name = a_container.Name };
                args.After = a_container.Copy();
                m_containers[a_container.ID] = a_container.Copy();
                foreach (CCConfigurationUser user in args.After.Users)
                {
                    CCConfigurationUser old = args.Before.Users.FirstOrDefault(x => x.ID == user.ID);
                    if (old == null)
                    {
                        args.UsersAdded.Add(user);
                    }
                    else if (old.IsCallCenterUser != user.IsCallCenterUser || old.CanBeAssignedAgentRole != user.CanBeAssignedAgentRole || old.HasSupervisorRole != user.HasSupervisorRole)
                    {
                        args.UsersUpdated.Add(user);
                    }
                }
                args.UsersRemoved.AddRange(args.Before.Users.Where(x => !args.After.Users.Any(y => y.ID == x.ID)));
                foreach (CCConfigurationQueue queue in args.After.Queues)
                {
                    (args.Before.Queues.Any(x => x.ID == queue.ID) ? args.QueuesUpdated : args.QueuesAdded).Add(queue);
                }
                args.QueuesRemoved.AddRange(args.Before.Queues.Where(x => !args.After.Queues.Any(y => y.ID == x.ID)));
            }
            CallCenterConfigurationUpdated?.Invoke(this, args);
        }

        public void RemoveContainer(Guid a_containerId)
        {
            CCConfigurationContainer removed;
            lock (m_syncRoot)
            {
                if (!m_containers.Remove(a_containerId, out removed))
                {
                    return;
                }
            }
            CallCenterConfigurationRemoved?.Invoke(this, new ATEventArg<CCConfigurationContainer>(removed));
        }

        /// <summary>Sets one global setting (e.g. "AgentCallTimeout") and raises the update with all settings.</summary>
        public void SetGlobalSetting(string a_name, string a_value)
        {
            lock (m_syncRoot)
            {
                CCConfigurationGlobalSetting setting = m_globalSettings.FirstOrDefault(x => string.Equals(x.SettingName, a_name, StringComparison.OrdinalIgnoreCase));
                if (setting == null)
                {
                    m_globalSettings.Add(setting = new CCConfigurationGlobalSetting { SettingName = a_name });
                }
                setting.SettingValue = a_value;
            }
            CallCenterGlobalSettingsUpdated?.Invoke(this, new ATEventArg<List<CCConfigurationGlobalSetting>>(GetTeamDeskGlobalSettings()));
        }

        /// <summary>Adds or replaces a sound of a queue (by id) and stores its content.</summary>
        public void AddOrUpdateSound(Guid a_containerId, Guid a_queueId, CCConfigurationSound a_sound)
        {
            Raise(SoundUpdated, ChangeStored(a_containerId, a_queueId, q =>
            {
                m_sounds[a_sound.ID] = a_sound;
                q.Sounds.RemoveAll(x => x.ID == a_sound.ID);
                q.Sounds.Add(a_sound);
            }));
        }

        public void RemoveSound(Guid a_containerId, Guid a_queueId, Guid a_soundId)
        {
            Raise(SoundRemoved, ChangeStored(a_containerId, a_queueId, q => q.Sounds.RemoveAll(x => x.ID == a_soundId)));
        }

        /// <summary>Adds or replaces an exclusion in the queue's week, optionally with the sound played while it is active.</summary>
        public void AddOrUpdateExclusion(Guid a_containerId, Guid a_queueId, ATScheduledTime a_exclusion, CCConfigurationSound a_sound = null)
        {
            Raise(ExclusionUpdated, ChangeStored(a_containerId, a_queueId, q =>
            {
                q.ScheduledWeek ??= ATScheduledWeekConfigFactory.GetAnInstance();
                q.ScheduledWeek.AddOrUpdateExclusion(a_exclusion);
                q.ScheduledExclusionsSoundMap.Remove(a_exclusion.ID);
                if (a_sound != null)
                {
                    m_sounds[a_sound.ID] = a_sound;
                    q.ScheduledExclusionsSoundMap[a_exclusion.ID] = a_sound.ID;
                }
            }));
        }

        public void RemoveExclusion(Guid a_containerId, Guid a_queueId, Guid a_exclusionId)
        {
            Raise(ExclusionRemoved, ChangeStored(a_containerId, a_queueId, q =>
            {
                q.ScheduledWeek?.RemoveExclusion(a_exclusionId);
                q.ScheduledExclusionsSoundMap.Remove(a_exclusionId);
            }));
        }

        #endregion

        #region Module's writes

        // The module's own writes only persist what it has applied itself: they raise no event.

        public void QueueAddAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent)
        {
            ChangeStored(a_containerId, a_queueId, q =>
            {
                q.Agents.RemoveAll(x => x.ID == a_agent.ID);
                q.Agents.Add(new CCConfigurationAgent(a_agent.ID, q.ID, a_agent.AgentLevel, a_agent.AgentPriority));
            });
        }

        public void QueueUpdateAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent)
        {
            QueueAddAgent(a_containerId, a_queueId, a_agent);
        }

        public void QueueRemoveAgent(Guid a_containerId, Guid a_queueId, Guid a_userId)
        {
            ChangeStored(a_containerId, a_queueId, q => q.Agents.RemoveAll(x => x.ID == a_userId));
        }

        public void QueueRemoveAgent(Guid a_queueId, Guid a_userId)
        {
            QueueRemoveAgent(Guid.Empty, a_queueId, a_userId);
        }

        /// <summary>Adds the user as an agent (level 1) at the position, or moves it there.</summary>
        public void QueueChangeAddAgent(Guid a_queueId, Guid a_userId, int a_position)
        {
            ChangeStored(Guid.Empty, a_queueId, q =>
            {
                CCConfigurationAgent agent = q.Agents.FirstOrDefault(x => x.ID == a_userId);
                if (agent == null)
                {
                    q.Agents.Add(new CCConfigurationAgent(a_userId, q.ID, 1, a_position));
                }
                else
                {
                    agent.AgentPriority = a_position;
                }
            });
        }

        public void QueueChangeAddAgentPosition(Guid a_queueId, Guid a_userId, int a_position)
        {
            ChangeStored(Guid.Empty, a_queueId, q => q.Agents.Where(x => x.ID == a_userId).ToList().ForEach(x => x.AgentPriority = a_position));
        }

        public void QueueChangeStrategy(Guid a_containerId, Guid a_queueId, ATCallCenterQueueStrategy a_strategy)
        {
            ChangeStored(a_containerId, a_queueId, q => q.DistributionStrategy = a_strategy);
        }

        /// <summary>Stores the flag as <see cref="CCConfigurationQueue.ContainerUserAsAgent"/>; status and position are not kept.</summary>
        public void QueueChangeAddAgentsBehaviour(Guid a_containerId, Guid a_queueId, bool a_addAutomatically, ATCallCenterAgentStatus a_status = default, int a_position = 0)
        {
            ChangeStored(a_containerId, a_queueId, q => q.ContainerUserAsAgent = a_addAutomatically);
        }

        #endregion

        #region Helpers

        /// <summary>Changes the stored queue (container id empty: any container) and returns a copy; null if not found.</summary>
        private CCConfigurationQueue ChangeStored(Guid a_containerId, Guid a_queueId, Action<CCConfigurationQueue> a_change)
        {
            lock (m_syncRoot)
            {
                CCConfigurationQueue queue = m_containers.Values
                    .Where(x => a_containerId == Guid.Empty || x.ID == a_containerId)
                    .SelectMany(x => x.Queues).FirstOrDefault(x => x.ID == a_queueId);
                if (queue == null)
                {
                    return null;
                }
                a_change(queue);
                return queue.Copy();
            }
        }

        private void Raise(EventHandler<ATEventArg<CCConfigurationQueue>> a_event, CCConfigurationQueue a_queue)
        {
            if (a_queue != null)
            {
                a_event?.Invoke(this, new ATEventArg<CCConfigurationQueue>(a_queue));
            }
        }

        #endregion
    }
}
