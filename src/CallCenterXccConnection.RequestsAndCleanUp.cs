/*
 * Handles a call center connection's call-transfer detection, its parsing of "queueID@containerID"
 * names and the delivery of agent, queue and response callbacks through m_eventQueue. It also
 * keeps one-shot request timeouts and sends cleanup commands as background commands. Agent and
 * queue tables are shared under m_syncRoot, and pending timeouts live in m_commandTimeHandle keyed
 * by a Guid. AddRequestTimer hands out that Guid, and DeleteRequestTimer must be called with it to
 * cancel the timeout before it fires. Command replies and timeouts both report through
 * FireResponse, so callbacks run from the event queue rather than from the reply thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TPL;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;


namespace CALBEREL.Atlas.CallCenter
{
	internal partial class CallCenterXccConnection : ICallCenterLowerConnection
	{
		#region Private Methods
		/// <summary>
		/// Returns true only when a break request was handed to AgentBreakCall. It needs an agent
		/// name on the event, a non-empty callee number, a known agent in InAQueueCall state and an
		/// agent callee ID. Any exception is logged and yields false.
		/// </summary>
		private bool TryBreakAgentCall(EventCallUpdate a_evt)
		{
			try
			{
				Log.Module.TRACE(() => { return "CallUpdate - Try break agent call because transferred."; });
				if (string.IsNullOrEmpty(a_evt.CallCenterAgent))
				{
					Log.Module.TRACE(() => { return "CallUpdate - ignore CallCenterAgent is empty!"; });
					return false;
				}

				string calleeIdNumber = a_evt.Caller?.CalleeIdNumber;
				if (string.IsNullOrEmpty(calleeIdNumber))
				{
					Log.Module.TRACE(() => { return "CallUpdate - Ignore, because calleeIdNumber is emty."; });
					return false;
				}

				string agentID = a_evt.CallCenterAgent;

				// Reading the agent's state and resetting its call info happen under one lock, so
				// another update cannot interleave between the check and the reset.
				lock (m_syncRoot)
				{
					XCCAgent agent;
					if (!m_agents.TryGetValue(agentID, out agent))
					{
						Log.Module.TRACE(() => { return "CallUpdate - No agent found!"; });
						return false;
					}

					Log.Module.TRACE(() => { return string.Format("CallUpdate - AgentState:{0} CalleeId:{1}", agent.AgentState, agent.CalleeId); });

					if (agent.AgentState != AgentState.InAQueueCall
						|| string.IsNullOrEmpty(agent.CalleeId))
					{
						Log.Module.TRACE(() => { return "CallUpdate - invalid state or callee ID!"; });
						return false;
					}

					var oldCalleeId = agent.CalleeId;

					Log.Module.TRACE(() => { return "CallUpdate - Callee ID old:" + oldCalleeId + " Callee ID new:" + calleeIdNumber + " Agent Contact:" + agent.ContactNo; });

					// A break happens when the callee changed, e.g. old "200" and new "300". On an
					// "OpenScape Voice" user agent, a callee that differs from the agent's own
					// contact number also causes a break, even if it matches the old callee.
					if (calleeIdNumber != oldCalleeId || (a_evt.UserAgentString.StartsWith("OpenScape Voice") && calleeIdNumber != agent.ContactNo))
					{
						// These IDs are read before ResetAgentCallInfo so that the break command
						// gets the values the agent held before the reset.
						var agentUuid = agent.AgentUuid;
						var memberSessionUuid = agent.MemberSessionUuid;

						// Break agent call
						agent.ResetAgentCallInfo();
						try
						{
							Log.Module.TRACE(() => { return "CallUpdate - DoAgentBreakCall " + agent.Name; });

							this.AgentBreakCall(
								agent.Name,
								agentUuid,
								memberSessionUuid,
								AgentBreakCause.Transferred,
								calleeIdNumber,
								(ResponseEventArgs a_args) =>
								{
									if (a_args.Success)
									{
										Log.Module.TRACE(() => { return string.Format("{0} - Break agent successfully.", this); });
									}
									else
									{
										Log.Module.WARNING(() => { return string.Format("{0} - Error while break agent: {1}", this, a_args.Message); });
									}
								});
						}
						catch (Exception ex)
						{
							Log.Module.ERROR(ex);
							return false;
						}
						// True means the request was issued, not that it succeeded; the outcome is
						// only logged in the callback above.
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex);
			}
			return false;
		}

		private bool TryGetQueueAndContainerID(string a_queueAndContainerIds, out string a_queueId, out string a_containerId)
		{
			a_queueId = null;
			a_containerId = null;

			if (string.IsNullOrEmpty(a_queueAndContainerIds)) {
				return false;
			}

			//split queue name: queueID@containerID
			var split = a_queueAndContainerIds.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
			if (split.Length != 2)
			{
				Log.Module.ERROR(() => { return "queue and container name are indeterminate!"; });
				return false;
			}
			else
			{
				a_queueId = split[0];
				a_containerId = split[1];
			}

			return true;
		}

		private void FireAgentEvent(EventArgs a_evt) {
			if (a_evt == null) {
				return;
			}

			// The handler field is read when the queued action runs, not when it is enqueued, and
			// a throwing handler is logged without reaching the caller.
			m_eventQueue.EnqueueAction(() =>
			{
				try 
				{
					m_onAgentEvent?.Invoke("CallCenterXccConnection.FireAgentEvent", a_evt);
				}
				catch (Exception ex) {
					Log.Module.ERROR(ex);
				}
			});
		}

		private void FireQueueEvent(EventArgs a_evt) {
			if (a_evt == null) {
				return;
			}

			m_eventQueue.EnqueueAction(() =>
			{
				try 
				{
					m_onQueueEvent?.Invoke("CallCenterXccConnection.FireQueueEvent", a_evt);
				}
				catch (Exception ex) {
					Log.Module.ERROR(ex);
				}
			});
		}

		/// <summary>
		/// Nothing is queued when either the callback or the event is null, so commands sent
		/// without a callback report nothing.
		/// </summary>
		private void FireResponse(Action<ResponseEventArgs> a_action, ResponseEventArgs a_evt)
		{
			if (a_action == null || a_evt == null) {
				return;
			}

			m_eventQueue.EnqueueAction(() =>
			{
				try 
				{
					a_action?.Invoke(a_evt);
				}
				catch (Exception ex) {
					Log.Module.ERROR(ex);
				}
			});
		}

		/// <summary>
		/// Returns Guid.Empty when there is no callback, which DeleteRequestTimer ignores.
		/// Otherwise it starts a single-shot timer: the due time is COMMAND_TIMEOUT_MILLISECONDS
		/// and the period is Infinite. If it fires, the callback gets a failed response carrying
		/// a_timeOutMsg.
		/// </summary>
		private Guid AddRequestTimer(Action<ResponseEventArgs> a_action, string a_timeOutMsg = "")
		{
			if (a_action == null) {
				return Guid.Empty;
			}

			Guid commId = Guid.NewGuid();

			//FS fires no event if a api/bgapi command finishes with an error. In all other case the command should fire an event
			//Observe execution time: If command is not processed after X seconds the callback is executed with success false
			m_commandTimeHandle.TryAdd(commId, new Timer((a_obj) =>
			{
				try
				{
					Timer timeoutHandle;
					// Removal and disposal happen here or in DeleteRequestTimer, whichever takes
					// the entry first. The failure response below is still sent even when the
					// entry was already gone.
					if (m_commandTimeHandle.TryRemove(commId, out timeoutHandle)) {
						timeoutHandle.Dispose();
					}
					FireResponse(a_action, new ResponseEventArgs(false, "Timeout after 20 seconds! - " + a_timeOutMsg));
				}
				catch (Exception ex) {
					Log.Module.ERROR(ex);
				}
			},
			a_action, COMMAND_TIMEOUT_MILLISECONDS, Timeout.Infinite));

			return commId;
		}

		/// <summary>
		/// Cancels a pending timeout once its reply has arrived; an unknown or already fired ID is
		/// a no-op.
		/// </summary>
		private void DeleteRequestTimer(Guid a_id)
		{
			if (a_id.Equals(Guid.Empty)) {
				return;
			}

			try 
			{
				Timer timeoutHandle;
				if (m_commandTimeHandle.TryRemove(a_id, out timeoutHandle)) {
					timeoutHandle.Dispose();
				}
			}
			catch (Exception ex) {
				Log.Module.ERROR(ex);
			}
		}
		#endregion

		#region FSLib Command Functions

		/// <summary>
		/// Sends a parameterless cleanup command in the background. The reply's success flag and
		/// error message are passed to a_action through FireResponse. The local agent and queue
		/// tables are not touched here.
		/// </summary>
		public void ConfigCleanUp(Action<ResponseEventArgs> a_action = null)
		{
			Log.Module.TRACE(() => "Requesting to remove callcenter config");

			// A null XccCALBERELCommand is sent as an empty command name rather than throwing.
			AnyCommand command = new AnyCommand(this.XccCALBERELCommand ?? "", "CALBEREL_CleanUpCallcenter");
			command.ReplyReceived += (CmdBase a_commandRM, CommandReply a_replyRM) =>
			{
				try
				{
					if (a_replyRM.Success)
					{
						Log.Module.TRACE(() => "Requesting to remove  callcenter config succeeded (Job-UUID: " + a_replyRM.JobUUID + ")");
					}
					else
					{
						Log.Module.ERROR(() => "Requesting to remove  callcenter config failed. Message: " + a_replyRM.ErrorMessage);
					}
					FireResponse(a_action, new ResponseEventArgs(a_replyRM.Success, a_replyRM.ErrorMessage));
				}
				catch (Exception ex)
				{
					Log.Module.ERROR(ex);
				}
			};

			m_eventManager.SendBg(command);
		}

		/// <summary>
		/// An empty name also throws ArgumentNullException. A container holding only its name is
		/// serialized to XML and embedded in the command text after the "][" separated action
		/// fields. Errors while building or sending are logged and rethrown, while reply failures
		/// go to a_action.
		/// </summary>
		public void ContainerRemoveConfig(string a_containerName, Action<ResponseEventArgs> a_action = null)
		{
			if (string.IsNullOrEmpty(a_containerName)) {
				throw new ArgumentNullException(nameof(a_containerName));
			}

			var containerConfig = new container();
			containerConfig.name = a_containerName;

			try
			{
				string xmlHeader = null;
				var xml = FsXmlLibHelper.ObjectToXmlString(containerConfig, ref xmlHeader);

				Log.Module.TRACE(() => "Delete container config for '" + a_containerName + "'");
				AnyCommand command = new AnyCommand(this.XccCALBERELCommand ?? "", 
					string.Format("CALBEREL_SetConfigXml delete][callcenterCleanContainer][{0}", xml));
				command.ReplyReceived += (CmdBase a_commandQ, CommandReply a_replyQ) =>
				{
					try
					{
						if (a_replyQ.Success)
						{
							Log.Module.TRACE(() => "Delete container config for '" + a_containerName + "' succeeded");
						}
						else
						{
							Log.Module.ERROR(() => "Delete container config for '" + a_containerName + "' failed. Message: " + a_replyQ.ErrorMessage);
						}
						FireResponse(a_action, new ResponseEventArgs(a_replyQ.Success, a_replyQ.ErrorMessage));
					}
					catch (Exception ex)
					{
						Log.Module.ERROR(ex);
					}
				};

				m_eventManager.SendBg(command);
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex);
				throw;
			}
		}

		public void QueueRemoveConfig(string a_queueName, Action<ResponseEventArgs> a_action = null)
		{
			if (string.IsNullOrEmpty(a_queueName)) {
				throw new ArgumentNullException(nameof(a_queueName));
			}

			// With "q1@c1", the container is "c1" and the queue entry keeps the full "q1@c1" as
			// its name.
			string[] queueDetails = a_queueName.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
			if (queueDetails.Count() != 2) {
				throw new ArgumentException("required 'a_name' format ist 'queueID@containerID'!");
			}
			
			try
			{
				var containerConfig = new container();
				containerConfig.name = queueDetails[1];
				containerConfig.queues = new containerQueue[1];
				containerConfig.queues[0] = new containerQueue()
				{
					name = a_queueName
				};

				// Local state is dropped before the command is sent and regardless of its reply.
				// Agents are detached from the queue only if the queue was actually in m_queues.
				lock (m_syncRoot)
				{
					XCCQueue tmp;
					if (m_queues.TryRemove(a_queueName, out tmp))
					{
						foreach (var agent in m_agents)
						{
							agent.Value.RemoveQueue(a_queueName);
						}
					}
				}
				
				string xmlHeader = null;
				var xml = FsXmlLibHelper.ObjectToXmlString(containerConfig, ref xmlHeader);

				Log.Module.TRACE(() => "Delete queue config for '" + a_queueName + "'");
				AnyCommand command = new AnyCommand(this.XccCALBERELCommand ?? "", 
					string.Format("CALBEREL_SetConfigXml delete][callcenterCleanQueueData][{0}", xml));

				command.ReplyReceived += (CmdBase a_commandQ, CommandReply a_replyQ) =>
				{
					try
					{
						if (a_replyQ.Success)
						{
							Log.Module.TRACE(() => "Delete queue config for '" + a_queueName + "' succeeded");
						}
						else
						{
							Log.Module.ERROR(() => "Delete queue config for '" + a_queueName + "' failed. Message: " + a_replyQ.ErrorMessage);
						}
						FireResponse(a_action, new ResponseEventArgs(a_replyQ.Success, a_replyQ.ErrorMessage));
					}
					catch (Exception ex)
					{
						Log.Module.ERROR(ex);
					}
				};

				// The callback learns the result only from the reply; no request timer guards this
				// command.
				m_eventManager.SendBg(command);
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex);
				throw;
			}
		}


		#endregion
	}
}
