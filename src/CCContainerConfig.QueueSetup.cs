/*
 * Keeps a call-center container's queues in step with a lower layer reached through m_lower, and
 * manages one scheduled-week worker per queue in m_scheduledWeekWorkers.
 * AddOrUpdateScheduledCollection swaps a queue's worker under m_syncRoot, applies the new
 * schedule, pushes sounds and availability downward and fires a change event.
 * AddOrUpdateQueueConfigToLower sends parameters, availability base and availability state as
 * separate asynchronous requests whose results arrive in callbacks. When a parameter update
 * succeeds, it re-adds the queue's agents in position order and waits on one task per agent before
 * announcing the agent order. RemoveAgentFromQueues and InitialStartScheduledWeekWorker remove an
 * agent from its queues and start the stored workers.
 */
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    partial class CCContainer
    {
        /// <summary>
        /// Replaces the scheduled-week worker of a queue already in m_queues and republishes its
        /// schedule; an unknown queue ID does nothing, and any exception is logged rather than
        /// rethrown.
        /// </summary>
        internal void AddOrUpdateScheduledCollection(CCConfigurationQueue a_queue)
        {
            try
            {
                ATCallCenterQueueScheduledWeekChangedEventArgs evt = null;
                // Removing the old worker and registering the new one for the same ID happen under
                // m_syncRoot, so two calls for one queue cannot interleave these steps.
                lock (m_syncRoot)
                {
                    if (m_queues.TryGetValue(a_queue.ID, out var queue))
                    {
                        // The old worker is unsubscribed before it is disposed, so a late
                        // OnScheduleTimeChanged from it no longer reaches the container.
                        if (m_scheduledWeekWorkers.TryRemove(a_queue.ID, out var oldworker) && oldworker != null)
                        {
                            oldworker.OnScheduleTimeChanged -= OnScheduleTimeChanged;
                            oldworker.Dispose();
                        }
                        // A queue without a configured week gets a fresh instance from the
                        // factory, so a worker is created in either case.
                        var schedule = a_queue.ScheduledWeek ?? ATScheduledWeekConfigFactory.GetAnInstance(Log.Module);
                        // The exclusion sound map is copied into a new dictionary, so the queue
                        // does not share the configuration's dictionary instance.
                        queue.AddOrUpdateScheduledWeek(schedule, new Dictionary<Guid, Guid>(a_queue.ScheduledExclusionsSoundMap), false);
                        var newworker = schedule.CreateWorker(queue, queue.Name);
                        m_scheduledWeekWorkers.TryAdd(a_queue.ID, newworker);
                        // The handler is attached before Start, so a schedule change raised as
                        // soon as the worker runs is not lost.
                        newworker.OnScheduleTimeChanged += OnScheduleTimeChanged;
                        newworker.Start();

                        // Sounds are pushed first; the config call then sends only availability
                        // base and state, because its parameter flag is false.
                        AddOrUpdateSoundsToLowerLayer(queue);
                        AddOrUpdateQueueConfigToLower(queue, false, true, true);

                        // The event carries the schedule in two forms: the object built for older
                        // clients and a read-only DTO.
                        var old = schedule.GetOldObjForClientCompability();
                        var dto = schedule.CreateReadonly();

                        evt = new ATCallCenterQueueScheduledWeekChangedEventArgs(queue.ID, ID, old, dto);
                        FireQueueEvent(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR(() => ex);
            }
        }

        /// <summary>
        /// Die Agenten aus der Warteschlange entfernen.
        /// </summary>
        private void RemoveAgentFromQueues(CCContainerUser a_user)
        {
            if (a_user is null)
            {
                throw new ArgumentNullException(nameof(a_user));
            }

            // Users who are not agents belong to no queue, so nothing is sent for them.
            if (!a_user.IsAgent)
            {
                return;
            }
            using var queues = m_queues.Values.GetEnumerator();
            while (queues.MoveNext())
            {
                var queue = queues.Current;
                // Only queues that the user reports membership in get a removal request.
                if (a_user.IsAgentInQueue(queue.ID))
                {
                    // Removal is asynchronous: the callback runs
                    // QueueDeleteAgentResponseProcessing only on success and otherwise only logs
                    // the error message.
                    m_lower.QueueRemoveAgent(
                        queue.LowerName,
                        a_user.XPhoneXmppAddress.Value,
                        false,
                        a_args =>
                        {
                            if (a_args.Success)
                            {
                                QueueDeleteAgentResponseProcessing(a_args, a_user, queue.ID, false);
                                ((IATLog)Log.Module).TRACE(
                                    () => $"{this} Agent '{a_user.XPhoneDisplayName}' removed from queue '{queue.Name}'"
                                );
                            }
                            else
                            {
                                ((IATLog)Log.Module).ERROR(
                                    () => $"{this} Agent '{a_user.XPhoneDisplayName}' removed from queue '{queue.Name}' Error:{a_args.Message}"
                                );
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Synchronisiert die Warteschlange in die unterer Ebene.
        /// </summary>
        private void AddOrUpdateSoundsToLowerLayer(CCQueue a_queue)
        {
            ((IATLog)Log.Module).INFO(() => $"{this} Add or update sounds for the queue:{a_queue.Name}-{a_queue.ID}");
            // Exclusion sound IDs come first and the queue's own sound keys follow; duplicates are
            // not removed, so an ID present in both lists is sent twice.
            List<Guid> keys = [.. a_queue.ExclusionSoundIDs];
            keys.AddRange(a_queue.Sounds.Keys);

            var list = keys.Select(x =>
            {
                var action = new Action<ResponseEventArgs>(a_args =>
                {
                    if (a_args.Success)
                        ((IATLog)Log.Module).TRACE(() => $"{this} Add or change sound  '{x}' successfully!");
                    else
                        ((IATLog)Log.Module).ERROR(() => $"{this} Could not add or change sounds '{x}'!");
                });
                // Each entry pairs the sound ID with its content from the config manager and a
                // callback that logs the result for that sound.
                return (x, Services.CCConfigManager.GetSound(x).Content, action);
            }).ToList();
            CallCenterFileTransfer.Instance.AddOrUpdateSoundsAsync(list);
        }

        /// <summary>
        /// Synchronisiert die Warteschlange in die unterer Ebene.
        /// </summary>
        /// <param name="a_queue"></param>
        /// <param name="a_updateConfig">
        /// Legt fest is die Konfiguration aktualisiert werden muss
        /// </param>
        /// <param name="a_updateAvailabilityBase">
        /// Legt fest ob die AvailabilityBasis aktualisiert werden muss
        /// </param>
        /// <param name="a_updateAvailabilityState">
        /// Legt fest ob der AvailabilityStatus aktualisiert werden muss
        /// </param>
        private void AddOrUpdateQueueConfigToLower(CCQueue a_queue, bool a_updateConfig,
            bool a_updateAvailabilityBase, bool a_updateAvailabilityState)
        {
            try
            {
                // Until initialization is done and the lower layer is Up, the call returns without
                // sending anything and nothing is kept for later.
                if (!(m_initReady && m_lower.State == LowerState.Up))
                {
                    return;
                }
                // Parameters are sent only when requested and when the queue can produce a
                // lower-layer configuration.
                if (a_updateConfig && a_queue.TryGetLowerConfig(out Dictionary<string, string> props))
                {
                    m_lower.QueueAddOrUpdateParams(a_queue.LowerName, props, async a_args =>
                    {
                        if (a_args.Success)
                        {
                            List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();

                            List<Task> tasks = new List<Task>();
                            Log.Module.TRACE(() => $"{this} Add or change config '{a_queue.Name}' successfully!");

                            var dbQueueAgents = a_queue.Agents.ToList();
                            // Agents are ordered by their stored position in this queue; for
                            // example, stored positions 7, 2 and 5 give the order 2, 5, 7.
                            dbQueueAgents.Sort((x, y) => x.Queues[a_queue.ID].Position.CompareTo(y.Queues[a_queue.ID].Position));
                            
                            var i = 0;
                            foreach (var dbQueueAgent in dbQueueAgents)
                            {
                                if (!m_user.TryGetValue(dbQueueAgent.User.XPhoneXmppAddress, out var user))
                                {
                                    ((IATLog)Log.Module).ERROR(() => $"{this} User {dbQueueAgent.User.XPhoneDisplayName} not found!");
                                    continue;
                                }
                                Interlocked.Increment(ref m_actionCounter);
                                // Every agent is added at level 1, whatever level is stored for
                                // it.
                                var agentLevel = 1;
                                var agentPosition = dbQueueAgent.Queues[a_queue.ID].Position;
                                CancellationTokenSource cts = new CancellationTokenSource();
                                // Each agent gets a delay task that is cancelled from its response
                                // callback; the WhenAll below waits until every agent has answered
                                // or its delay has ended.
                                tasks.Add(DelayWithCancellationAsync(cts.Token));

                                // Positions are renumbered 1..n in sorted order, and the flag is
                                // set when the new position differs from the stored one or the
                                // stored level is not 1. Stored positions 2, 5 and 7 are sent as
                                // 1, 2 and 3, and all three are flagged; stored 1 and 2 at level 1
                                // are not flagged.
                                var addAgentToDB = (agentPosition != ++i);
                                if (dbQueueAgent.Queues[a_queue.ID].Level != 1)
                                {
                                    addAgentToDB = true;
                                }
                                agentPosition = i;
                                m_lower.QueueAddAgent(a_queue.LowerName, user.XPhoneXmppAddress.Value, agentLevel,
                                    agentPosition, a_agentArgs =>
                                    {
                                        QueueAddAgentResponse(a_agentArgs, user, a_queue, agentLevel,
                                            agentPosition, true, addAgentToDB);

                                        // A null response counts as a failure, so only confirmed
                                        // agents are reported as added.
                                        if (a_agentArgs?.Success ?? false)
                                            addedAgents.Add(user.Agent.GetAgentDto());

                                        // The delay is cancelled on failure too, so a rejected
                                        // agent does not hold up the wait.
                                        cts.Cancel(false);
                                    });
                            }

                            var queueStrategy = a_queue.Strategy;
                            // For the two skill strategies, automatic adding is switched off; it
                            // is persisted and announced only when TryChangeAddAgentsBehaviour
                            // reports a change.
                            if ((queueStrategy == ATCallCenterQueueStrategy.enumSkillsRandom || queueStrategy == ATCallCenterQueueStrategy.enumSkillsOrdered) && a_queue.TryChangeAddAgentsBehaviour(false))
                            {
                                Services.CCConfigManager.QueueChangeAddAgentsBehaviour(this.ID, a_queue.ID, a_queue.AddAgentsAutomatically);
                                var evtAddArgs = new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(a_queue.ID, this.ID, a_queue.AddAgentsAutomatically);
                                FireQueueEvent(evtAddArgs);
                            }

                            await Task.WhenAll(tasks).ConfigureAwait(true);

                            var orderedAgents = new List<ATUri>();
                            // The agent list is read and sorted again after the wait instead of
                            // reusing the earlier list, so the reported order is the one held at
                            // that point.
                            var orderList = a_queue.Agents.ToList();
                            orderList.Sort((x, y) => x.Queues[a_queue.ID].Position.CompareTo(y.Queues[a_queue.ID].Position));
                            orderList.ForEach(x => orderedAgents.Add(x.User.XPhoneXmppAddress));
                            // Only agents added successfully are listed; the two null slots leave
                            // those parts of the event empty.
                            var evtArgs = new ATCallCenterQueueAgentsChangedEventArgs(a_queue.ID, ID,
                                    addedAgents.ToArray(),
                                    null,
                                    null,
                                    orderedAgents.ToArray());
                            FireQueueEvent(evtArgs);
                        }
                        else
                        {
                            Log.Module.ERROR(() => $"{this} Could not add or change config '{a_queue.Name}'!");
                        }
                    });
                }
                // Availability base and state are sent at once, without waiting for the parameter
                // callback.
                if (a_updateAvailabilityBase)
                {
                    m_lower.QueueSetAvailabilityBase(a_queue.LowerName,
                        a_queue.AudioRecordingEnabled,
                        a_queue.Sounds.Values.ToList(),
                        a_queue.PostActionInBusiness.ToList(),
                        a_queue.PostActionOutOfBusiness.ToList(), a_args =>
                     {
                         if (a_args.Success)
                         {
                             Log.Module.TRACE(() => $"{this} Add or change dialplan '{a_queue.Name}' successfully!");
                         }
                         else
                         {
                             Log.Module.ERROR(() => $"{this} Could not add or change dialplan '{a_queue.Name}'!");
                         }
                     });
                }
                if (a_updateAvailabilityState)
                {
                    m_lower.QueueSetAvailabilityState(a_queue.LowerName, a_queue.IsAvailable,
                        a_queue.IsAvailable ? Guid.Empty : a_queue.CurrentExclusionSoundID, a_args =>
                        {
                            if (a_args.Success)
                            {
                                Log.Module.TRACE(() => $"{this} Add or change dialplan '{a_queue.Name}' successfully!");
                            }
                            else
                            {
                                Log.Module.ERROR(() => $"{this} Could not add or change dialplan '{a_queue.Name}'!");
                            }
                        });
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged.
                Log.Module.ERROR(() => $"{this} {ex.Message}");
            }
        }

        /// <summary>
        /// Startet die WorkerForWeekSchedule Worker der Queues
        /// </summary>
        private void InitialStartScheduledWeekWorker()
        {
            ((IATLog)Log.Module).TRACE(() => $"{this} Initialize {m_scheduledWeekWorkers.Count} scheduled week workers.");
            try
            {
                // Workers start one after another; an exception from one leaves the rest unstarted
                // and is only logged.
                foreach (var worker in m_scheduledWeekWorkers.Values)
                {
                    worker.Start();
                }
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR(() => $"{this} {ex.Message}");
            }
        }

        private static string[] m_queryCallNumberReturnFields = new string[] { "entryID", "givenName", "sn" };
    }
}
