/*
 * Applies one agent event to a container user and publishes the resulting notifications. Under
 * m_syncRoot it snapshots the state of every queue the agent belongs to, then applies a state or
 * contact change, or adjusts the agent counters for Added and Removed. Afterwards it compares each
 * queue's state with the snapshot to find the queues that changed. All event arguments are built
 * inside the lock and fired after it is released, and any exception is logged rather than
 * rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.CallCenter
{
	internal partial class CCContainer
	{
		private void HandleAgentEvent(CCAgentEventArgs eventArg, CCContainerUser user)
		{
			ATCallCenterAgentChangedEventArgs agent_args      = null;
			ATCallCenterAgentInfoStateChangedEventArgs  info_args       = null;
			List<ATCallCenterQueueStateChangedEventArgs> queue_args      = new List<ATCallCenterQueueStateChangedEventArgs>();
			List<ATCallCenterQueueInfoStateChangedEventArgs> queue_args_info = new List<ATCallCenterQueueInfoStateChangedEventArgs>();


            try
			{
				lock (m_syncRoot)
				{
					// Only Added is processed for a user without an agent; in that case the queue
					// snapshot stays empty.
					if (user.Agent == null && eventArg.Type != AgentEventType.Added)
						return;

					// The snapshot is taken before the switch so that queue states changed by this
					// event can be detected at the end.
					List<Tuple<CCQueue, ATCallCenterQueueState>> oldQueueStates = new List<Tuple<CCQueue, ATCallCenterQueueState>>();
					if (user.Agent != null)
					{
						// Hole Status, bevor Add/Remove ausgeführt wird
						foreach (var queueAgent in user.Agent.GetQueues())
							oldQueueStates.Add(new Tuple<CCQueue, ATCallCenterQueueState>(queueAgent.Queue, queueAgent.Queue.State));
					}

					switch (eventArg.Type)
					{
						case AgentEventType.StateChanged:
						{
							CCAgent agent = user.Agent;

							CCAgentStateChangedEventArgs stateEventArg = eventArg as CCAgentStateChangedEventArgs;
							if (stateEventArg == null)
							{
								Log.Module.ERROR(() => string.Format("{0} Could not parse 'cc_evt'", this));
								return;
							}

							AgentState state = stateEventArg.State;

							// Folding AvailableWithWrapUp into Available means that switching
							// between the two counts as no change.
							if (state == AgentState.AvailableWithWrapUp)
								state = AgentState.Available;

							// An unchanged state returns before any counter update, wrap-up
							// bookkeeping or event.
							if (agent.State == state)
								return;

							try
							{
								if (state == AgentState.Available || state == AgentState.AvailableWithWrapUp || state == AgentState.Receiving)
									PerformanceCounterServices.Instance.IncCountOfAgentsAvailable(agent.User.XPhoneXmppAddress);
								else
									PerformanceCounterServices.Instance.DecCountOfAgentsAvailable(agent.User.XPhoneXmppAddress);

								// Wrapup Counter des CallerInfoItems setzen
								bool noWrapUp = (agent.State == AgentState.InAQueueCall) && state != AgentState.WrapUp;

								// The end of wrap-up is recorded when the agent leaves a queue
								// call without entering WrapUp, or when the agent leaves WrapUp.
								// For example, InAQueueCall to Available stamps DateTime.MinValue,
								// and WrapUp to Available stamps the current UTC time.
								if (noWrapUp || ((agent.State == AgentState.WrapUp) && state != AgentState.WrapUp))
								{
									foreach (CCCallerInfoData info in m_callInfo.Values)
									{
										// Only the first unfinished call where this agent is
										// connected and has not yet ended wrap-up is updated,
										// because the break stops the search.
										if (!info.IsFinished
											&& info.AgentData != null
											&& info.AgentData.Count > 0
											&& info.AgentData.FirstOrDefault(x => x.Agent == agent.User.XPhoneUserGuid && x.IsConnected && !x.IsEndWrapUp) != null)
										{
											Log.Module.TRACE(() => string.Format("{0}[{1}] Set end of wrapup: noWrapUp?{2}", this, agent.Name, noWrapUp), ATLogEventType.None);

											info.UpdateAgentEndWrapup(agent.User.XPhoneUserGuid, noWrapUp ? DateTime.MinValue : DateTime.UtcNow);
											break;
										}
									}
								}
							}
							catch (Exception e)
							{
								// Failures in the counters or wrap-up updates are only logged, so
								// the state change below is still applied.
								Log.Module.ERROR(() => string.Format("{0} {1}", this, e));
							}

							// This is logged before ChangeState, so agent.State still shows the
							// old value.
							Log.Module.INFO(() => string.Format("{0}[{1}] AgentState changed {2} -> {3}", this, agent.Name, agent.State, state));

							agent.ChangeState(state);

							// The info arguments below read agent.State after ChangeState, so both
							// events carry the new state.
							agent_args = new ATCallCenterAgentStateChangedEventArgs(user.XPhoneXmppAddress, ID, CCHelper.AgentStateToATCallCenterAgentSimpleState(state), agent.Capabilities);

							// Agent Event für aktuellen Wert auslösen
							info_args  = new ATCallCenterAgentInfoStateChangedEventArgs(user.XPhoneUserGuid, DateTime.UtcNow, CCHelper.AgentStateToATCallCenterAgentSimpleState(agent.State));

							// The auto break manager keeps every agent that is not logged out in
							// its active list.
							if (agent.State == AgentState.LoggedOut)
								CallCenterAutoBreakManager.Instance.RemoveActiveAgent(user.XPhoneUserGuid);
							else
								CallCenterAutoBreakManager.Instance.AddActiveAgent(user.XPhoneUserGuid);

							break;
						}
						case AgentEventType.ContactChanged:
						{
							CCAgent agent = user.Agent;

							CCAgentContactChangedEventArgs contactEventArg = eventArg as CCAgentContactChangedEventArgs;
							if (contactEventArg == null)
							{
								Log.Module.ERROR(() => string.Format("{0}[{1}] Could not parse 'cc_evt'", this, agent?.Name));
								return;
							}

							// An identical contact produces no change and no event.
							if (agent.Contact == contactEventArg.Contact)
								return;

							agent.ChangeContact(contactEventArg.Contact);

							agent_args = new ATCallCenterAgentContactChangedEventArgs(user.XPhoneXmppAddress, ID, contactEventArg.Contact, agent.Capabilities);

							break;
						}
						case AgentEventType.Added:
						{
							Log.Module.INFO(() => string.Format("{0}[{1}] Agent added", this, user.XPhoneXmppAddress));

							PerformanceCounterServices.Instance.IncCountOfAgents(user.XPhoneXmppAddress);

							break;
						}
						case AgentEventType.Removed:
						{
							Log.Module.INFO(() => string.Format("{0}[{1}] Agent removed", this, user.XPhoneXmppAddress));

							PerformanceCounterServices.Instance.DecCountOfAgents(user.XPhoneXmppAddress);

							break;
						}
					}


					// Only queues whose state differs from the snapshot get a pair of arguments:
					// one for the container event and one for the info event.
					foreach (Tuple<CCQueue, ATCallCenterQueueState> oldState in oldQueueStates)
					{
						ATCallCenterQueueState newState = oldState.Item1.State;
						if (oldState.Item2 != newState)
						{
							queue_args.Add(new ATCallCenterQueueStateChangedEventArgs(oldState.Item1.ID, ID, newState));
							queue_args_info.Add(new ATCallCenterQueueInfoStateChangedEventArgs(ID, oldState.Item1.ID, DateTime.UtcNow, newState));
						}
					}

				}

				// Events are fired outside the lock, so the handlers run without m_syncRoot held.
				if(agent_args != null)
					this.FireAgentEvent(agent_args);

				if(info_args != null)
					CallCenterData.Instance.FireInfoEvent(info_args);


				foreach (ATCallCenterQueueStateChangedEventArgs args in queue_args)
					this.FireQueueEvent(args);

				foreach (ATCallCenterQueueInfoStateChangedEventArgs args in queue_args_info)
					CallCenterData.Instance.FireInfoEvent(args);
			}
			catch(Exception e)
			{
				// Only the exception message is logged here, not the stack trace.
				Log.Module.ERROR(() => string.Format("{0} {1} {2}", this, eventArg, e.Message));
			}
		}
	}
}
