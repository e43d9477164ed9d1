using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.General.CallCenter;

using CALBEREL.Atlas.Toolbox;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.XPhoneServer.CallCenter.Upper;
using System.Collections;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// This class handles the connection to the XCC
    /// </summary>
    partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        /// <summary>
        /// This method sends a QueueUpdateTier command, to update the CallCenter configuration
        /// </summary>
        /// <param name="a_hostname">The IP-Address of the XCC to which the connection should be established</param>
        /// <param name="a_port">The TCP port to which the connection</param>
        /// <param name="a_agentName">Agent who login into queue</param>
        /// <param name="a_queueName">Name of the queue</param>
        /// <param name="a_level">unique priority level for agent (e.g.: 10, means, highest priority level)</param>
        /// <param name="a_position">unique position for agent (e.g.: 60, means, lowest position number)</param>
        /// <param name="a_action">Method to run after receiving the reply</param>
        private void QueueUpdateTier(string a_hostname, int a_port, string a_agentName, string a_queueName, int a_level, int a_position, Action<ResponseEventArgs> a_action)
        {
            // With prioritized queues switched off the caller's level is discarded and -1 is sent
            // instead, so every tier is created without a priority level.
            if (PrioritizedQueues == false) a_level = -1;

            Log.Module.TRACE(() => $"QueueUpdateTier agent:'{a_agentName}' on queue:'{a_queueName}' level:'{a_level}' pos:'{a_position}'", ATLogEventType.General);

            QueueUpdateTierCmd l_command = new QueueUpdateTierCmd(a_queueName, a_agentName, a_level, a_position);

            // The request timer is started before the command goes out and is deleted first thing
            // in the reply callback, so each reply, successful or not, ends the timer it belongs
            // to.
            Guid l_TimerID = this.AddRequestTimer(a_hostname, a_port, l_command.CommandLine);
            base.SendBackgroundAPIToCluster(l_command, (a_command, a_reply) =>
            {
                try
                {
                    DeleteRequestTimer(l_TimerID);

                    if (a_reply.Success == true)
                    {
                        Log.Module.TRACE(() => $"QueueUpdateTier agent:'{a_agentName}' on queue:'{a_queueName}' successfully");

                        // The local agent and queue maps are only touched under the sync root,
                        // because replies arrive on background callbacks that can run at the same
                        // time as other replies.
                        lock (this.m_syncRoot)
                        {
                            // The queue is recorded on the agent only when both the agent and the
                            // queue are already known locally; otherwise the switch has the tier
                            // but the local agent does not list it.
                            if (this.m_agents.TryGetValue(a_agentName, out XCCAgent l_xccAgent) == false ||
                                this.m_queues.TryGetValue(a_queueName, out XCCQueue l_xccQueue) == false)
                            {
                                Log.Module.ERROR($"Agent:{a_agentName} or Queue:{a_queueName} not found!");
                            }
                            else
                            {
                                l_xccAgent.AddQueue(l_xccQueue);
                            }
                        }
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"QueueUpdateTier agent:'{a_agentName}' on queue:'{a_queueName}' fail. Message: {a_reply.ErrorMessage}");
                    }

                    // The caller is told the switch's result even when the local bookkeeping above
                    // failed to find the agent or queue.
                    a_action?.Invoke(new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                }
                catch (Exception ex)
                {
                    // An exception thrown inside the callback, including one from the caller's
                    // action, is only logged, so the caller's action may then never run.
                    Log.Module.ERROR(ex);
                }
            });
        }

        /// <summary>
        /// This method sends a QueueRemoveTier command, to update the CallCenter configuration
        /// </summary>
        /// <param name="a_hostname">The IP-Address of the XCC to which the connection should be established</param>
        /// <param name="a_port">The TCP port to which the connection</param>
        /// <param name="a_agentName">Name of the agent</param>
        /// <param name="a_queueName">Name of the queue</param>
        /// <param name="a_action">Method to run after receiving the reply</param>
        private void QueueRemoveTier(string a_hostname, int a_port, string a_agentName, string a_queueName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => $"QueueRemoveTier agent:'{a_agentName}' from queue:'{a_queueName}'");

            QueueRemoveTierCmd l_command = new QueueRemoveTierCmd(a_queueName, a_agentName);

            Guid l_TimerID = this.AddRequestTimer(a_hostname, a_port, l_command.CommandLine);
            base.SendBackgroundAPIToCluster(l_command, (a_command, a_reply) =>
            {
                try
                {
                    DeleteRequestTimer(l_TimerID);

                    if (a_reply.Success == true)
                    {
                        Log.Module.TRACE(() => $"QueueRemoveTier agent:'{a_agentName}' from queue:'{a_queueName}' successfully");

                        lock (this.m_syncRoot)
                        {
                            // Only the agent has to be known to remove a tier; the queue name is
                            // passed on without looking up the queue.
                            if (this.m_agents.TryGetValue(a_agentName, out XCCAgent l_xccAgent) == false)
                            {
                                Log.Module.ERROR($"Agent:{a_agentName} or Queue:{a_queueName} not found!");
                            }
                            else
                            {
                                l_xccAgent.RemoveQueue(a_queueName);
                            }
                        }
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"QueueRemoveTier agent:'{a_agentName}' from queue:'{a_queueName}' fail. Message: {a_reply.ErrorMessage}");
                    }

                    a_action?.Invoke(new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex);
                }
            });
        }

        /// <summary>
        /// This method sends a AgentAdd command, to update the CallCenter configuration
        /// </summary>
        /// <param name="a_hostname">The IP-Address of the XCC to which the connection should be established</param>
        /// <param name="a_port">The TCP port to which the connection</param>
        /// <param name="a_agentName">Name of the agent</param>
        /// <param name="a_action">Method to run after receiving the reply</param>
        private void AgentAdd(string a_hostname, int a_port, string a_agentName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => $"agent:'{a_agentName}'");

            // The agent is added with an empty second argument.
            AgentAddCmd l_command = new AgentAddCmd(a_agentName, String.Empty);

            Guid l_TimerID = this.AddRequestTimer(a_hostname, a_port, l_command.CommandLine);
            base.SendBackgroundAPIToCluster(l_command, (a_command, a_reply) =>
            {
                try
                {
                    DeleteRequestTimer(l_TimerID);

                    bool l_success = a_reply.Success;
                    string l_errMesg = a_reply.ErrorMessage;

                    if (l_success == true)
                    {
                        lock (this.m_syncRoot)
                        {
                            // An agent already in the local map is kept as it is, so a repeated
                            // add does not replace its queue list.
                            if (this.m_agents.TryGetValue(a_agentName, out XCCAgent l_xccAgent) == false)
                            {
                                l_xccAgent = new XCCAgent(a_agentName);
                                this.m_agents.TryAdd(a_agentName, l_xccAgent);
                            }
                        }

                        Log.Module.TRACE(() => $"AgentAdd agent:'{a_agentName}' successfully");

                        // A newly added agent is immediately set to LoggedOut; the result of that
                        // request is only logged and does not change what is reported to the
                        // caller.
                        this.AgentSetStatus(a_agentName, enumCcAgentStatus.LoggedOut, (ResponseEventArgs args) =>
                        {
                            Log.Module.TRACE(() => $"AgentAdd agent:'{a_agentName}' set state to 'LoggedOut'. Response success:{args.Success} message:{args.Message}!");
                        });
                    }
                    else if (l_errMesg == "-ERR Agent already exist!")
                    {
                        l_success = true;
                        l_errMesg = "";

                        Log.Module.TRACE(() => $"AgentAdd agent:'{a_agentName}' already exists!");
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"AgentAdd agent:'{a_agentName}' fail. Message: {a_reply.ErrorMessage}");
                    }

                    a_action?.Invoke(new ResponseEventArgs(l_success, l_errMesg));
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex);
                }
            });
        }

        /// <summary>
        /// This method sends a AgentDel command to update the CallCenter configuration
        /// </summary>
        /// <param name="a_hostname">The IP-Address of the XCC to which the connection should be established</param>
        /// <param name="a_port">The TCP port to which the connection</param>
        /// <param name="a_agentName">Name of the agent</param>
        /// <param name="a_action">Method to run after receiving the reply</param>
        private void AgentRemove(string a_hostname, int a_port, string a_agentName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => $"agent:'{a_agentName}'");

            AgentDelCmd l_command = new AgentDelCmd(a_agentName);

            Guid l_TimerID = this.AddRequestTimer(a_hostname, a_port, l_command.CommandLine);
            base.SendBackgroundAPIToCluster(l_command, (a_command, a_reply) =>
            {
                try
                {
                    DeleteRequestTimer(l_TimerID);

                    // The agent is dropped from the local map whatever the switch replies, so a
                    // failed delete still leaves the agent unknown locally.
                    lock (this.m_syncRoot)
                    {
                        m_agents.TryRemove(a_agentName, out XCCAgent l_xccAgent);
                    }

                    if (a_reply.Success == true)
                    {
                        Log.Module.TRACE(() => $"[{a_agentName}] Removed agent successfully");
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"[{a_agentName}] Remove agent failed. Message: {a_reply.ErrorMessage}");
                    }

                    a_action?.Invoke(new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex);
                }
            });
        }

        /// <summary>
        /// This method sends a AgentSetState command to update the CallCenter configuration
        /// </summary>
        /// <param name="a_hostname">The IP-Address of the XCC to which the connection should be established</param>
        /// <param name="a_port">The TCP port to which the connection</param>
        /// <param name="a_agentName">Name of the agent</param>
        /// <param name="a_state">State to which the agent should be changed</param>
        /// <param name="a_action">Method to run after receiving the reply</param>
        private void AgentSetState(string a_hostname, int a_port, string a_agentName, enumCcAgentState a_state, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => $"[{a_agentName}] SetAgentState '{a_state}'");

            AgentSetStateCmd l_command = new AgentSetStateCmd(a_agentName, a_state);

            Guid l_TimerID = this.AddRequestTimer(a_hostname, a_port, l_command.CommandLine);
            base.SendBackgroundAPIToCluster(l_command, (a_command, a_reply) =>
            {
                try
                {
                    DeleteRequestTimer(l_TimerID);

                    if (a_reply.Success == true)
                    {
                        Log.Module.TRACE(() => $"[{a_agentName}] SetAgentState '{a_state}' successfully");
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"[{a_agentName}] SetAgentState '{a_state}' failed. Message: {a_reply.ErrorMessage}");
                    }

                    a_action?.Invoke(new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex);
                }
            });
        }

        /// <summary>
        /// Gets the AgentEndCause from CallCenter hangup cause
        /// </summary>
        /// <returns>Returns the <see cref="AgentEndCause"/></returns>
        private AgentEndCause GetAgentEndCauseFromCCHangupCause(EventCallcenterInfo a_evt)
        {
            // The call center cause is checked first and, for some causes, narrowed by the hangup
            // cause; a pair with no match here falls through to the hangup cause alone below.
            // Example: cause NO_ANSWER with hangup USER_BUSY gives ErrorResolved from the second
            // switch.
            switch (a_evt.CcCause)
            {
                case "NORMAL_CLEARING":
                    switch (a_evt.CcHangupCause)
                    {
                        case "NORMAL_CALL_CLEARING":
                        case "ORIGINATOR_CANCEL":
                        case "NO_ANSWER":
                            return AgentEndCause.Normal;
                    }
                    break;
                case "CANCEL":
                    // CANCEL maps to Forwarded whatever the hangup cause is.
                    return AgentEndCause.Forwarded;

                case "AGENT_NO_ANSWER":
                    // AGENT_NO_ANSWER maps to Blocked whatever the hangup cause is.
                    return AgentEndCause.Blocked;

                case "NO_ANSWER":
                    switch (a_evt.CcHangupCause)
                    {
                        case "NO_ANSWER":
                            return AgentEndCause.NoAnswerAndEndCall;

                        case "NORMAL_CALL_CLEARING":
                            return AgentEndCause.NoAnswerEndedByAgentAndNotForwarded;
                    }
                    break;

                case "LOSE_RACE":
                    // LOSE_RACE always returns here; its default case means it never reaches the
                    // hangup cause switch below.
                    switch (a_evt.CcHangupCause)
                    {
                        case "LOSE_RACE":
                            return AgentEndCause.LoseRace;

                        case "ORIGINATOR_CANCEL":
                            return AgentEndCause.ConsultationHangup;

                        default:
                            return AgentEndCause.ErrorResolved;
                    }

                case "NO_USER_RESPONSE":
                    switch (a_evt.CcHangupCause)
                    {
                        case "NO_USER_RESPONSE":
                            return AgentEndCause.NoResponse;
                    }
                    break;

                case "ORIGINATOR_CANCEL":
                    switch (a_evt.CcHangupCause)
                    {
                        case "NO_ANSWER":
                        case "NO_USER_RESPONSE":
                            return AgentEndCause.Cancel;
                    }
                    break;
                case "ALTERNATE_AGENT":
                    switch (a_evt.CcHangupCause)
                    {
                        case "NO_USER_RESPONSE":
                            return AgentEndCause.Reassigned;
                    }
                    break;
            }

            // Check whether hang up cause can be mapped
            switch (a_evt.CcHangupCause)
            {
                case "OUTGOING_CALL_BARRED":
                case "MANDATORY_IE_MISSING":
                case "MANDATORY_IE_LENGTH_ERROR":
                case "PRE_EMPTED":
                case "SWITCH_CONGESTION":
                case "PROTOCOL_ERROR":
                case "INBAND_RING":
                case "NOANSWER_AND_ENDCALL":
                case "NOANSWER_AND_NOTENDCALL":
                    return AgentEndCause.Canceled;

                case "INVALID_NUMBER_FORMAT":
                case "RECOVERY_ON_TIMER_EXPIRE":
                case "WRONG_CALL_STATE":
                case "INVALID_IE_CONTENTS":
                case "DESTINATION_OUT_OF_ORDER":
                case "RESPONSE_TO_STATUS_ENQUIRY":
                case "MANDATORY_IE_LENGTH_ERROR_U":
                case "NO_ROUTE_TRANSIT_NET":
                case "NO_ROUTE_DESTINATION":
                case "NOT_WANT_TO_ACCEPT":
                case "INVALID_DIGIT_CONTENT":
                case "SUBSCRIBER_ABSENT":
                case "MESSAGE_NOT_COMPATIBLE_WITH_CALL_STATE":
                case "PROGRESS_INDICATOR":
                case "USER_BUSY":
                case "UNALLOCATED_NUMBER":
                case "BEARERCAPABILITY_NOTIMPL":
                case "INVALID_ACCESS":
                    return AgentEndCause.ErrorResolved;

                case "WRONG_MESSAGE":
                case "ALLOTED_TIMEOUT":
                case "OPERATOR_INTERVENE":
                case "NORMAL_UNSPECIFIED":
                case "INTERWORKING":
                case "USER_CHANGED":
                case "TEMPORARY_FAILURE":
                case "BEARERCAPABILITY_NOTAVAIL":
                case "MISDIALLED_TRUNK_PREFIX":
                case "NORMAL_TEMPORARY_FAILURE":
                case "SERVICE_UNAVAILABLE":
                case "CHAN_NOT_IMPLEMENTED":
                    return AgentEndCause.Unknown;

                case  "ORIGINAL_MEMBER_BACK": // Agent request cancel consultation
                    return AgentEndCause.WithSuccess;
            }

            // A hangup cause that is not listed is only traced and ends as Canceled, the same
            // result as the first group above.
            Log.Module.TRACE($"Hangup cause '{a_evt.CcHangupCause}' is not mapped!");

            return AgentEndCause.Canceled;
        }
    }
}
