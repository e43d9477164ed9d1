/*
 * Applies configuration changes to a call-center container: adding, updating and removing
 * container users and their roles, adding and removing queue agents, and pushing or deleting the
 * whole container configuration in the lower layer. Shared state (m_user, m_queues, user roles) is
 * read and changed under m_syncRoot, event arguments are built inside the lock, and the events are
 * fired only after the lock is released. Lower-layer requests finish in callbacks: an add goes on
 * to QueueAddAgentResponse, and a successful remove goes on to QueueDeleteAgentResponseProcessing.
 * ConfigSetAll runs only while Initialized is false, and ConfigDeleteAll only while it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
	internal partial class CCContainer
	{
		#region internal

		#region container events

		/// <summary>
		/// Updates in-memory state after the lower layer has removed an agent from a queue, and
		/// also removes the agent from the stored configuration when a_adaptconfig is true. A null
		/// user, a non-agent or an unknown queue is logged and stops processing. Any exception is
		/// logged and swallowed, so callers never see a failure.
		/// </summary>
		private void QueueDeleteAgentResponseProcessing(ResponseEventArgs a_args, CCContainerUser a_user, Guid a_queueID, bool a_adaptconfig = false)

		{
			try
			{
				// Each argument stays null unless its step succeeds, and a null argument means
				// that event is not fired.
				ATCallCenterQueueAgentRemovedEventArgs queueEvArgs = null;
				ATCallCenterAgentInfoRemovedEventArgs evArgs = null;
				ATCallCenterQueueStateChangedEventArgs queueStateChangedEvArgs = null;
				ATCallCenterQueueInfoStateChangedEventArgs statechangedEvArgs = null;

				lock (m_syncRoot)
				{
					if (a_user == null)
					{
						Log.Module.ERROR(() => $"{this} a_user is null!");
						return;
					}

					if (!a_user.IsAgent)
					{
						Log.Module.ERROR(() => $"{this} User '{a_user.XPhoneXmppAddress.Value}' is not an agent!");
						return;
					}

					if (!m_queues.TryGetValue(a_queueID, out var q))
					{
						Log.Module.ERROR(() => $"{this} Could not get queue '{a_queueID}'!");
						return;
					}

					// The queue state is captured before removal so that a state change caused by
					// losing this agent can be detected and reported.
					ATCallCenterQueueState oldState = q.State;

					if (a_adaptconfig)
					{
						try
						{
							// A failure here is only logged, so the in-memory removal below still
							// goes ahead.
							Services.CCConfigManager.QueueRemoveAgent(this.ID, q.ID, a_user.XPhoneUserGuid.Guid);
						}
						catch (Exception e)
						{
							Log.Module.ERROR(() => $"{this} Could not remove the agent '{a_user.XPhoneDisplayName}' '{q}' ({q.LowerName})! {e.Message}");
						}
					}

					if (q.TryRemoveAgent(a_user.XPhoneXmppAddress, out var a))
					{
						queueEvArgs = new ATCallCenterQueueAgentRemovedEventArgs(q.ID, ID, a.GetAgentDto());
						evArgs = new ATCallCenterAgentInfoRemovedEventArgs(a_user.XPhoneUserGuid, DateTime.UtcNow, q.ID, ID);
					}
					else
					{
						Log.Module.ERROR(() => $"{this} Could not remove agent '{a_user.XPhoneXmppAddress.Value}'!");
					}

					// The user stays an agent while still assigned to another queue; RemoveAgent
					// is called only once no queue lists this address.
					if (GetQueuesForAgent(a_user.XPhoneXmppAddress).Count == 0)
					{
						a_user.RemoveAgent();
					}

					ATCallCenterQueueState newState = q.State;

					if (oldState != newState)
					{
						queueStateChangedEvArgs = new ATCallCenterQueueStateChangedEventArgs(q.ID, ID, newState);
						statechangedEvArgs = new ATCallCenterQueueInfoStateChangedEventArgs(ID, q.ID, DateTime.UtcNow, newState);
					}
				}

				// Events are fired outside the lock in a fixed order: agent removed, queue state
				// changed, info state changed, then info agent removed.
				if (queueEvArgs != null)
				{
					FireQueueEvent(queueEvArgs);
				}

				if (queueStateChangedEvArgs != null)
				{
					FireQueueEvent(queueStateChangedEvArgs);
				}

				if (statechangedEvArgs != null)
				{
					CallCenterData.Instance.FireInfoEvent(statechangedEvArgs);
				}

				if (evArgs != null)
				{
					CallCenterData.Instance.FireInfoEvent(evArgs);
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		/// <summary>
		/// Requires Initialized to be true; otherwise the ApplicationException escapes, because the
		/// check sits outside the try block.
		/// </summary>
		private void ConfigDeleteAll()
		{
			if (!Initialized)
			{
				throw new ApplicationException("Not ready to delete all!");
			}

			try
			{
				Log.Module.TRACE(() => $"{this} Delete container config for '{Name}' ({ID})",
					loglevel: ATLogLevel.DEBUG);

				// Cleared before the request is sent, so the container counts as uninitialized
				// even if the callback reports failure; the callback only logs.
				Initialized = false;
				m_lower.ContainerRemoveConfig(ID.ToString(), (a_args) =>
				{
					if (a_args.Success)
					{
						Log.Module.TRACE(() => $"{this} Delete container config for '{Name}' ({ID}) succeeded",
							loglevel: ATLogLevel.DEBUG);
					}
					else
					{
						Log.Module.ERROR(() => $"{this} Delete container config for '{Name}' ({ID}) failed. Message: {a_args.Message}");
					}
				});
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		/// <summary>
		/// Pushes the full queue configuration to the lower layer. It returns early when already
		/// initialized or when m_actionCounter is above zero.
		/// </summary>
		private void ConfigSetAll()
		{
			if (Initialized)
			{
				Log.Module.WARNING(() => $"{this} Not ready to set all!");
				return;
			}

			if (m_actionCounter > 0)
			{
				Log.Module.WARNING(() => $"{this} Already setting all!");
				return;
			}


			try
			{
				// With no configured queues there is nothing to send, so the container is marked
				// initialized at once.
				if (m_containerConfig.Queues == null || m_containerConfig.Queues.Count == 0)
				{
					Initialized = true;
					return;
				}

				// set agents during startup or reconfiguration
				foreach (CCContainerUser user in User.Values)
				{
					// Each agent's contact is cleared in its own try, so one failure is logged
					// without stopping the other agents.
					if (user.IsAgent)
					{
						try
						{
							user.Agent.ChangeContact("");
						}
						catch (Exception e)
						{
							Log.Module.ERROR(() => $"{this} {e.Message}");
						}
					}
				}

				// need two actions per queue
				m_actionCounter = m_containerConfig.Queues.Count * 2;

				// The counter is taken from the configured queue list (three queues give 6), while
				// this loop walks m_queues.
				foreach (var queue in m_queues.Values)
				{
					// Prepare the sounds before creating the queue
					AddOrUpdateSoundsToLowerLayer(queue);
					AddOrUpdateQueueConfigToLower(queue, true, true, true);
				}

				// Set once all requests are issued, not when their responses arrive.
				Initialized = true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		#endregion container events

		#region public configuration
		/// <summary>
		/// A null argument throws. A user who is no longer a call-center user is routed to
		/// ConfigRemoveContainerUser. A known user has the prospective-agent and supervisor flags
		/// brought in line with the configuration, and an unknown user is added through TryAddUser.
		/// </summary>
		public void ConfigAddOrUpdateContainerUser(CCConfigurationUser a_user)
		{
			if (a_user == null)
			{
				throw new ArgumentNullException(nameof(a_user));
			}

			try
			{
				if (!a_user.IsCallCenterUser)
				{
					// no longer a call center user => remove
					ConfigRemoveContainerUser(a_user.ID);
					return;
				}

				// Get user with all information!
				var xmpp = Services.UserManager.UserGetXmppAddress(new ATGuid(a_user.ID), ATUserIncludeFlag.Contact | ATUserIncludeFlag.Grants | ATUserIncludeFlag.Settings, true);

				ATCallCenterConfigUserAddedInfoEventArgs evAddInfoArgs = null;
				ATCallCenterConfigUserChangedInfoEventArgs evChangeInfoArgs = null;
				ATCallCenterContainerUserRole evInfoRole = 0;
				ATCallCenterUserEventArgs userEvArgs = null;
				var userExists = false;

				lock (m_syncRoot)
				{
					// The assignment records whether the user was found; after the lock this
					// decides between the add path and the change path.
					if (userExists = m_user.TryGetValue(new ATUri(xmpp, ATUri.UriKind.User), out CCContainerUser u))
					{
						// The role before any change, built as flags; a user who is only a
						// prospective agent gives Agent alone.
						ATCallCenterContainerUserRole oldRole = 0;
						if (u.IsProspectiveAgent)
						{
							oldRole |= ATCallCenterContainerUserRole.Agent;
						}
						if (u.IsSuperVisor)
						{
							oldRole |= ATCallCenterContainerUserRole.Supervisor;
						}

						if (u.IsProspectiveAgent != a_user.CanBeAssignedAgentRole)
						{
							if (a_user.CanBeAssignedAgentRole)
							{
								u.SetProspectiveAgent();
							}
							else
							{
								u.RemoveProspectiveAgent();
								// Losing the agent role also takes the user out of every queue, so
								// no queue keeps an agent without that role.
								RemoveAgentFromQueues(u);
							}
						}

						if (u.IsSuperVisor != a_user.HasSupervisorRole)
						{
							if (a_user.HasSupervisorRole)
							{
								u.SetSuperVisor();
							}
							else
							{
								u.RemoveSuperVisor();
							}
						}

						if (u.IsSuperVisor)
						{
							evInfoRole |= ATCallCenterContainerUserRole.Supervisor;
						}
						if (u.IsProspectiveAgent)
						{
							evInfoRole |= ATCallCenterContainerUserRole.Agent;
						}

						// Both change events are built whenever the user exists, even if neither
						// flag changed.
						userEvArgs = new ATCallCenterUserChangedRoleEventArgs(u.XPhoneXmppAddress, ID, "", u.IsSuperVisor, u.IsProspectiveAgent);
						evChangeInfoArgs = new ATCallCenterConfigUserChangedInfoEventArgs(ID, u.XPhoneUserGuid, evInfoRole, oldRole);
					}
				}

				if (!userExists)
				{
					// unknown user => add
					if (TryAddUser(a_user, out CCContainerUser addedUser))
					{
						if (addedUser.IsProspectiveAgent)
						{
							evInfoRole |= ATCallCenterContainerUserRole.Agent;
						}
						if (addedUser.IsSuperVisor)
						{
							evInfoRole |= ATCallCenterContainerUserRole.Supervisor;
						}

						userEvArgs = new ATCallCenterUserAddedEventArgs(addedUser.XPhoneXmppAddress, ID, addedUser.XPhoneDisplayName,
							addedUser.IsSuperVisor, addedUser.IsProspectiveAgent);
						evAddInfoArgs = new ATCallCenterConfigUserAddedInfoEventArgs(ID, addedUser.XPhoneUserGuid, evInfoRole);
					}
					else
					{
						Log.Module.ERROR(() => $"{this} Could not add user {xmpp}");
					}
				}

				if (userEvArgs != null)
				{
					FireUserEvent(userEvArgs);
				}

				// At most one info event is fired: the added event has priority over the changed
				// event.
				if (evAddInfoArgs != null)
				{
					CallCenterData.Instance.FireInfoEvent(evAddInfoArgs);
				}
				else if (evChangeInfoArgs != null)
				{
					CallCenterData.Instance.FireInfoEvent(evChangeInfoArgs);
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		/// <summary>
		/// Guid.Empty throws ArgumentNullException. The user is removed from m_user and from its
		/// queues under the lock; afterwards the global user entry is removed and detached from
		/// this container, and the events are fired. An ID that is not in this container does
		/// nothing.
		/// </summary>
		public void ConfigRemoveContainerUser(Guid a_userID)
		{
			if (a_userID.Equals(Guid.Empty))
			{
				throw new ArgumentNullException(nameof(a_userID));
			}

			try
			{
				var uri = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(a_userID), ATUserIncludeFlag.Contact | ATUserIncludeFlag.Grants | ATUserIncludeFlag.Settings, true), ATUri.UriKind.User);
				CCContainerUser u = null;
				var userExists = false;

				lock (m_syncRoot)
				{
					if (userExists = m_user.TryRemove(uri, out u))
					{
						// The queue removal is skipped when m_queues is null, but the user is
						// still removed from m_user.
						if (m_queues != null)
						{
							RemoveAgentFromQueues(u);
						}

					}
				}

				if (userExists)
				{
					var user = CallCenterData.Instance.RemoveUser(u.XPhoneUserGuid);
					if (user != null)
					{
						user.TryRemoveContainer(this);
					}

					FireUserEvent(new ATCallCenterUserRemovedEventArgs(uri, ID), u);

					CallCenterData.Instance.FireInfoEvent(new ATCallCenterConfigUserRemovedInfoEventArgs(ID, new ATGuid(a_userID)));
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		/// <summary>
		/// Checks that the user exists and is a prospective agent and that the queue exists; any
		/// failure is logged and ends the call. The request always sends 1 and 1, and the
		/// configured level and priority are passed to QueueAddAgentResponse in the callback.
		/// </summary>
		public void ConfigAddQueueAgent(CCConfigurationAgent a_queueAgent)
		{
			if (a_queueAgent == null)
			{
				throw new ArgumentNullException(nameof(a_queueAgent));
			}

			try
			{
				// Get user with all information!
				lock (m_syncRoot)
				{
					// 1. verify agent
					var uri = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(a_queueAgent.ID), ATUserIncludeFlag.Contact | ATUserIncludeFlag.Grants | ATUserIncludeFlag.Settings, true), ATUri.UriKind.User);
					if (!m_user.TryGetValue(uri, out CCContainerUser u))
					{
						Log.Module.ERROR(() => $"{this} User '{uri}' does not exist!");
						return;
					}
					if (!u.IsProspectiveAgent)
					{
						Log.Module.ERROR(() => $"{this} User '{uri}' is not a prospective agent!");
						return;
					}

					// 2. verify queue
					if (!m_queues.TryGetValue(a_queueAgent.QueueID, out CCQueue q))
					{
						Log.Module.ERROR(() => $"{this} Queue '{a_queueAgent.QueueID}' not found!");
						return;
					}

					// 3. add agent to queue 
					m_lower.QueueAddAgent(q.LowerName, u.XPhoneXmppAddress.Value, 1, 1, (a_args) =>
					{
						QueueAddAgentResponse(a_args, u, q, a_queueAgent.AgentLevel, a_queueAgent.AgentPriority);
					});
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		/// <summary>
		/// Empty IDs throw. An unknown queue is logged, but an agent not found in the queue is
		/// ignored without a log entry.
		/// </summary>
		public void ConfigRemoveQueueAgent(Guid a_queueID, Guid a_agentID)
		{
			if (a_queueID.Equals(Guid.Empty))
			{
				throw new ArgumentNullException(nameof(a_queueID));
			}

			if (a_agentID.Equals(Guid.Empty))
			{
				throw new ArgumentNullException(nameof(a_agentID));
			}
			try
			{
				// Get user with all information!
				lock (m_syncRoot)
				{
					if (m_queues.TryGetValue(a_queueID, out CCQueue q))
					{
						if (q.TryGetAgent(new ATGuid(a_agentID), out CCAgent a))
						{
							m_lower.QueueRemoveAgent(q.LowerName, a.User.XPhoneXmppAddress.Value, false, (a_args) =>
							{
								if (a_args.Success)
								{
									Log.Module.TRACE(() => $"{this} Agent '{a.User.XPhoneDisplayName}' removed from queue '{q.Name}'",
										loglevel: ATLogLevel.DEBUG);
									// Passing false leaves the stored configuration untouched;
									// only in-memory state and events are updated.
									QueueDeleteAgentResponseProcessing(a_args, a.User, a_queueID, false);
								}
								else
								{
									// On failure only a log entry is written, and the agent stays
									// in the in-memory queue.
									Log.Module.ERROR(() => $"{this} Agent '{a.User.XPhoneDisplayName}' removed from queue '{q.Name}' Error:{a_args.Message}");
								}
							});
						}
					}
					else
					{
						Log.Module.ERROR(() => $"{this} Queue {a_queueID} not found!");
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
			}
		}

		#endregion public configuration
		#endregion internal

		#region private

		#region service functions

		/// <summary>
		/// Builds a text description of a queue for logging. A null queue gives a fixed text, and
		/// any exception while reading the properties falls back to "name == null".
		/// </summary>
		private static string getName(CCConfigurationQueue a_queue)
		{
			try
			{
				if (a_queue == null)
				{
					return "CCConfigurationQueue == null";
				}

				{
					var name = a_queue.Name;
					var id = a_queue.ID;

					return $"CCConfigurationQueue name({name}) id({id})";
				}
			}
			catch
			{
				// ignored
			}

			return "name == null";
		}
		/// <summary>
		/// Runs the same user and prospective-agent checks as ConfigAddQueueAgent but without
		/// taking the lock. On any failure it logs, leaves the out value null and returns false, so
		/// exceptions never reach the caller.
		/// </summary>
		private bool TryGetAgentUser(Guid a_agentId, out CCContainerUser a_agentUser)
		{
			a_agentUser = null;
			try
			{
				var uri = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(a_agentId), ATUserIncludeFlag.Contact | ATUserIncludeFlag.Grants | ATUserIncludeFlag.Settings, true), ATUri.UriKind.User);
				if (!m_user.TryGetValue(uri, out CCContainerUser u))
				{
					Log.Module.ERROR(() => $"{this} User '{uri}' does not exist!");
					return false;
				}
				if (!u.IsProspectiveAgent)
				{
					Log.Module.ERROR(() => $"{this} User '{uri}' is not a prospective agent!");
					return false;
				}

				a_agentUser = u;
				return true;
			}
			catch (Exception e)
			{
				Log.Module.ERROR(() => $"{this} {e.Message}");
				return false;
			}
		}
		#endregion service functions

		#endregion private
	}
}
