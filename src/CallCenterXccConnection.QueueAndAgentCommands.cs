/*
 * Queue and agent administration for the call center connection, carried out by sending FreeSWITCH
 * event-socket commands. The commands are global_setvar, callcenter_config, tier and agent
 * add/delete, uuid_setvar_multi and a custom XCC command. Each operation validates its input,
 * builds a command, attaches a ReplyReceived handler and hands the command to m_eventManager, so
 * every result reaches the caller asynchronously through FireResponse. Most commands first
 * register a request timer with the caller's callback, and the reply handler deletes it by its
 * Guid. Composite calls chain callbacks: QueueAddAgent creates the agent and adds its tier only
 * after that succeeds. AgentSetState and the tier code read or update the cached m_agents and
 * m_queues maps only while holding m_syncRoot.
 */
#region Using directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

using CALBEREL.Atlas;

using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.Commands.CallCenter;
using FreeSwitch.EventSocket.General;
using FreeSwitch.EventSocket.General.CallCenter;


using CALBEREL;
using static CALBEREL.Atlas.CallCenter.XCCHelper;
using static CALBEREL.Atlas.CallCenter.CallCenterHelper;






#endregion Using directives


namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// This class abstracts all XCC FreeSwitch connections for a queue.
    /// </summary>
    partial class CallCenterXccConnection : ICallCenterLowerConnection
    {

        #region Methods

        #region Queue Organization


        #region Methods defined in ICallCenterLowerConnection

        /// <summary>
        /// Sets the global variable "&lt;queue&gt;_IsAvailable" in the background. For queue
        /// "sales" with a_setToAvailable false and sound g, the command argument is
        /// "sales_IsAvailable=false|g". Unlike the other commands here, no request timer is
        /// registered, so the callback runs only when a reply actually arrives.
        /// </summary>
        public void QueueSetAvailabilityState(string a_queueName, bool a_setToAvailable, Guid a_exclusionSound, Action<ResponseEventArgs> a_action = null)
        {

            try
            {
                Log.Module.TRACE(() =>
                {
                    return $"Set 'AvailabilityState' to available={a_setToAvailable} for '{a_queueName}'";
                });

                StringBuilder argument = new StringBuilder();
                // The flag is always written first, so the value starts with "true" or "false"
                // whatever else follows.
                argument.Append(a_setToAvailable ? "true" : "false");

                // Guid.Empty means no exclusion sound; the value is then just "true" or "false"
                // with no '|' separator.
                if (a_exclusionSound != Guid.Empty)
                {
                    argument.Append($"|{a_exclusionSound}");
                }

                string availabilityValue = argument.ToString();

                // The queue name is used as the variable prefix unchecked, so an empty name
                // produces "_IsAvailable=...".
                var cmdDP = new AnyCommand("global_setvar",
                                                $"{a_queueName}_IsAvailable={availabilityValue}");

                Log.Module.TRACE(() => "Try to set '" + cmdDP.Command + "'");

                // The handler is attached before the command is sent, so a reply that comes back
                // quickly still finds it.
                cmdDP.ReplyReceived += (CmdBase a_commandDP, CommandReply a_replyDP) =>
                {
                    try
                    {
                        if (a_replyDP.Success)
                        {
                            Log.Module.TRACE(() => $"Set 'AvailabilityState' for '{a_queueName}' succeeded");
                        }
                        else
                        {
                            // A failed reply is logged here and still passed to the caller below
                            // with Success false and the server's error message.
                            Log.Module.ERROR(() => $"Set 'AvailabilityState' for '{a_queueName}' failed. Message: {a_replyDP.ErrorMessage}");
                        }

                        FireResponse(a_action, new ResponseEventArgs(a_replyDP.Success, a_replyDP.ErrorMessage));
                    }
                    catch (Exception ex)
                    {
                        // Exceptions inside the reply handler, including ones thrown by the
                        // caller's callback, are only logged and do not propagate into the event
                        // manager.
                        Log.Module.ERROR(ex);
                    }
                };

                // This is the only command in this part sent through SendBg; every other command
                // uses Send.
                m_eventManager.SendBg(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                // Errors while building or sending are rethrown after logging, so the caller sees
                // them synchronously and the callback is not invoked.
                throw;
            }
        }

        public void QueueLoad(string a_queueName, Action<ResponseEventArgs> a_action = null)
        {
        }


        public void QueueUnload(string a_queueName, Action<ResponseEventArgs> a_action = null)
        {
        }


        public void QueueReload(string a_queueName, Action<ResponseEventArgs> a_action = null)
        {
        }


        /// <summary>
        /// Two-step chain: AgentAdd runs first, and QueueAddTier runs only if its reply reports
        /// success. The caller receives exactly one response, either the tier result or the
        /// unchanged agent-creation failure. By default the tier uses level 1 and position 1.
        /// </summary>
        public void QueueAddAgent(string      a_queueName,
                                  string      a_agentName,
                                  int         a_level    = 1,
                                  int         a_position = 1,
                                  Action<ResponseEventArgs> a_action = null)
        {

            // Validation happens before any command is sent and is thrown synchronously instead of
            // being reported through a_action.
            if (string.IsNullOrEmpty(a_queueName) ||
                string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("Invalid arguments a_agentName:" + a_agentName + " a_queueName:" + a_queueName);
            }

            // Create the agent unguarded, because we know it doesn't exists
            this.AgentAdd(a_agentName, (ResponseEventArgs a_args) =>
            {
                // If we were able to create the agent then add the tier
                if (a_args.Success == true)
                {
                    // On success the tier step also links the cached agent to the cached queue, so
                    // the agent only gets the queue after the server confirms the tier.
                    this.QueueAddTier(a_queueName, a_agentName, a_level, a_position, (ResponseEventArgs a_args2) =>
                    {
                        FireResponse(a_action, a_args2);
                    });
                }
                // Otherwise return the error
                else
                {
                    FireResponse(a_action, a_args);
                }
            });
        }


        /// <summary>
        /// Changes only the existing tier; no agent is created. QueueUpdateTier sends a "tier set
        /// position" command for this queue and agent pair.
        /// </summary>
        public void QueueUpdateAgent(string a_queueName,
                                     string a_agentName,
                                     int    a_level    = 1,
                                     int    a_position = 1,
                                     Action<ResponseEventArgs> a_action = null)
        {

            if (string.IsNullOrEmpty(a_queueName) ||
                string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("Invalid arguments a_agentName:" + a_agentName + " a_queueName:" + a_queueName);
            }

            // The tier result is forwarded to the caller unchanged.
            this.QueueUpdateTier(a_queueName, a_agentName, a_level, a_position, (ResponseEventArgs a_args2) =>
            {
                FireResponse(a_action, a_args2);
            });

        }

        /// <summary>
        /// With a_removeAgentComplete set, the whole agent is deleted instead of just the tier for this
        /// queue. a_queueName must still be non-empty.
        /// </summary>
        public void QueueRemoveAgent(string a_queueName, string a_agentName, bool a_removeAgentComplete = false, Action<ResponseEventArgs> a_action = null)
        {
            if (string.IsNullOrEmpty(a_queueName) ||
                string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("Invalid arguments a_agentName:" + a_agentName + " a_queueName:" + a_queueName);
            }

            // Complete removal deletes the agent itself through DeleteCcAgent, which drops all of
            // its tiers on the server side; otherwise only this queue's tier is deleted.
            if (a_removeAgentComplete == true)
            {
                AgentRemove(a_agentName, a_args =>
                {
                    FireResponse(a_action, a_args);
                });
            }
            else
            {
                QueueRemoveTier(a_queueName, a_agentName, (a_args) =>
                {
                    FireResponse(a_action, a_args);
                });
            }
        }
        #endregion Methods defined in ICallCenterLowerConnection

        #endregion Queue Organization


        #region Agent Logout


        #region Methods defined in ICallCenterLowerConnection

        /// <summary>
        /// Maps the public cause to the internal one and reads the cached agent under m_syncRoot.
        /// It then lets TryVerifyChangeState choose one of three outcomes: report without sending
        /// anything, resend as a plain state change via the three-argument AgentSetState overload,
        /// or send a status change via AgentSetStatus. Unlike most methods here, every exception,
        /// including an unknown agent, is caught and reported through a_action with Success false
        /// instead of being thrown.
        /// </summary>
        public void AgentSetState(string               a_agentName,
                                  AgentState           a_state,
                                  AgentChangeStateCause a_stateCause,
                                  Action<ResponseEventArgs> a_action = null)
        {
            try
            {
                // These locals are filled inside the lock and read after it is released, so the
                // decision below works on a snapshot taken while the lock was held.
                enumCcAgentState newState;
                enumCcAgentStatus newStatus;
                bool notifyOnly = false;
                bool sendStateOnly = false;
                bool notifySuccess = false;

                InternalAgentChangeStateCause internalAgentChangeStateCause = AgentChangeStateCauseToInternalAgentChangeStateCause(a_stateCause);

                Log.Module.TRACE(() => $"AgentSetState: act.state={a_state} agentChangeStateCause={a_stateCause}");

                // The lock covers only the lookup, the verification and stopping the wrap-up
                // timer; commands are sent after the lock is released.
                lock (this.m_syncRoot)
                {
                    // Get the agent
                    if (this.m_agents.TryGetValue(a_agentName, out XCCAgent xccAgent) == false ||
                        xccAgent == null)
                    {
                        // This throw is caught by the outer handler, which sends the caller a
                        // failed response carrying "[name] Agent not found!".
                        throw new ApplicationException("[" + a_agentName + "] Agent not found!");
                    }

                    // Check if we should change/ignore according to the actual state and cause
                    if (xccAgent.TryVerifyChangeState(a_state, internalAgentChangeStateCause, out newStatus, out newState,
                                                       out notifyOnly, out sendStateOnly, out notifySuccess) == false)
                    {
                        Log.Module.ERROR(() => xccAgent.Name + " Ignore AgentSetState: An error is occurred");
                    }
                    else
                    {
                        // Leaving WrapUp for any other state stops the wrap-up timer before the
                        // new state is sent. Requesting WrapUp while already in WrapUp leaves the
                        // timer running.
                        if (xccAgent.AgentState == AgentState.WrapUp && a_state != AgentState.WrapUp)
                        {
                            // WrapUp is active and we set some other state than WrapUp
                            // => stop wrapup timer and execute the desired state
                            StopWrapupTimer(xccAgent.Name);
                        }
                    }
                }

                // We stay in actual state => no change is needed
                if (notifyOnly)
                {
                    Log.Module.TRACE(() => a_agentName + " Ignore AgentSetState: AgentState is the same as the requested one");
                    // No command is sent in this case. The reported success is the notifySuccess
                    // flag from TryVerifyChangeState, not a fixed true.
                    FireResponse(a_action, new ResponseEventArgs(notifySuccess, a_agentName + " ignoreCommand"));
                    return;
                }

                // Call AgentSetState a second time with the achieved state
                if (sendStateOnly)
                {
                    // The nested call's message is prefixed with the agent name before it reaches
                    // the caller.
                    AgentSetState(a_agentName, newState, (args) =>
                    {
                        FireResponse(a_action, new ResponseEventArgs(args.Success, a_agentName + " " + args.Message));
                    });
                }
                // Set the new state
                else
                {
                    // The newStatus chosen by TryVerifyChangeState is sent, and the reply message
                    // is again prefixed with the agent name.
                    AgentSetStatus(a_agentName, newStatus, (a_args) =>
                    {
                        FireResponse(a_action, new ResponseEventArgs(a_args.Success, a_agentName + " " + a_args.Message));
                    }, "AgentSetState");
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => ex);
                // Reporting instead of rethrowing means callers always get a response from this
                // method, even for agents that are not cached.
                FireResponse(a_action, new ResponseEventArgs(false, ex.Message));
            }
        }

        /// <summary>
        /// Configures where the agent is reached by sending the custom XCC command. For contact
        /// "1001", agent "a7" and timeout "30" the arguments are "CALBEREL_ConfigureAgentContact
        /// 1001 a7 30". With an empty agent name, "remove" takes the agent's place in the
        /// arguments.
        /// </summary>
        public void AgentSetContact(string a_agentName, string a_contact, string a_callTimeout, Action<ResponseEventArgs> a_action = null)
        {
            // Only the contact is required; an empty agent name is valid and selects the "remove"
            // form.
            if (string.IsNullOrEmpty(a_contact))
            {
                throw new ArgumentException("Invalid arguments a_contact:" + a_contact + "!");
            }

            try
            {
              Log.Module.TRACE(() => "Try to set AgentContact '" + a_agentName + "' to " + a_contact);

              // The timer is registered before the command is built and is deleted in both reply
              // branches.
              Guid timerID = AddRequestTimer(a_action, "set agent contact " + a_agentName);

                // Unregister the agent or set the new contact?
                string contactAddress = string.IsNullOrEmpty(a_agentName) ? "remove" : a_agentName;

                // Build the command
                var cmdDP = new AnyCommand(this.XccCALBERELCommand, "CALBEREL_ConfigureAgentContact " + a_contact + " " + contactAddress + " " + a_callTimeout);

                // The cached ContactNo and CallTimeout are updated right away, before the reply
                // arrives, and are left as set even if the server reports failure.
                lock(m_syncRoot)
                {
                    if (m_agents.TryGetValue(a_agentName, out XCCAgent agent))
                    {
                        agent.ContactNo = a_contact;
                        agent.CallTimeout = a_callTimeout;
                    }
                }

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                          Log.Module.TRACE(() => a_command.Command + " " + a_command.Arguments + " successfully");

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                            Log.Module.ERROR(() => a_command.Command + " " + a_command.Arguments + " fail. Message: " + a_reply.ErrorMessage);

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends one callcenter_config "agent set" command per dictionary entry; {"max_no_answer":
        /// "3"} for agent "a7" becomes "agent set max_no_answer a7 3". Each entry gets its own
        /// timer and handler, so a_action is invoked once per reply, three times for three entries.
        /// </summary>
        public void AgentSetParams(string a_agentName, Dictionary<string, string> a_params, Action<ResponseEventArgs> a_action = null)
        {
            if (string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("a_agentName");
            }
            // Both null and empty dictionaries are rejected, because an empty loop would never
            // send anything or answer the caller.
            if (a_params == null || a_params.Count == 0)
            {
                throw new ArgumentException("a_params");
            }

            try
            {
                foreach (var param in a_params)
                {
                  // A separate timer per entry lets each reply clear only its own timer.
                  Guid timerID = AddRequestTimer(a_action,"set agent params " + a_agentName);

                  // Build the command
                  var cmdDP = new AnyCommand("callcenter_config",
                                             "agent set " + param.Key + " " + a_agentName + " " + param.Value);

                  // Subscribe for the response
                  cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                  {
                    try
                    {
                      DeleteRequestTimer(timerID);
                      // The response is fired before logging, so the caller learns the result even
                      // if logging fails.
                      FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));

                      if(a_reply.Success)
                        Log.Module.TRACE(()=> $"{a_command.Command} {a_command.Arguments} successfully");
                      else
                        Log.Module.ERROR(()=> $"{a_command.Command} {a_command.Arguments} fail. Message: {a_reply.ErrorMessage}");

                    }
                    catch (Exception ex)
                    {
                      Log.Module.ERROR(ex);
                    }
                  };

                  // Send the command to XCC
                  m_eventManager.Send(cmdDP);
                }
            }
            catch (Exception ex)
            {
                // Errors while sending are logged and not rethrown; entries sent before the
                // failure stay sent.
                Log.Module.ERROR(()=> ex);
            }
        }

        /// <summary>
        /// Ends the agent's call by setting variables on the member call's channel. A redirect sets
        /// calberel_redirecting, a transfer sets calberel_blind_transfer, and both set destination.
        /// All IDs must be non-empty, and the cause must not be Unknown.
        /// </summary>
        public void AgentBreakCall(string           a_agentName,
                                   string           a_agentCallID, 
                                   string           a_memberCallID, 
                                   AgentBreakCause  a_cause, 
                                   string           a_newDestination,
                                   Action<ResponseEventArgs> a_action = null)
        {
            // Each check throws synchronously before any timer is registered or command sent.
            if (string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("a_agentName");
            }
            if (string.IsNullOrEmpty(a_agentCallID))
            {
                throw new ArgumentException("a_agentCallID");
            }
            if (string.IsNullOrEmpty(a_memberCallID))
            {
                throw new ArgumentException("a_memberCallID");
            }
            if (a_cause == AgentBreakCause.Unknown)
            {
                throw new ArgumentException("a_cause");
            }

            Log.Module.TRACE(()=>$"{a_agentName} Try to break current agent call");

            try
            {
                // A null destination becomes empty, so "destination=;" is still part of the
                // arguments.
                string destination = a_newDestination ?? "";

                StringBuilder args = new StringBuilder();

                // Variables are separated by ';'. For a transfer to 123 the arguments read
                // "destination=123;calberel_blind_transfer=true".
                args.Append("destination=" + destination + ";");

                // Causes other than Redirected and Transferred add no flag, leaving only
                // "destination=...;" with its trailing ';'.
                switch (a_cause)
                {
                    case AgentBreakCause.Redirected:
                        args.Append("calberel_redirecting=true");

                        break;

                    case AgentBreakCause.Transferred:
                        args.Append("calberel_blind_transfer=true");

                        break;
                }

                // The timer starts only after the arguments are built, so a failure while
                // formatting leaves no timer behind.
                Guid timerID = AddRequestTimer(a_action, "agent break call " + a_agentName);

                // The variables are set on the member call's channel identified by a_memberCallID.
                var cmdDP = new AnyCommand("uuid_setvar_multi", a_memberCallID + " " + args.ToString());

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    // check if the agent is existing
                    lock (this.m_syncRoot)
                    {
                        // If the agent has left the cache by the time the reply arrives, the
                        // caller gets Success false even if the server accepted the command.
                        if (this.m_agents.TryGetValue(a_agentName, out XCCAgent xccAgent) == false ||
                            xccAgent == null)
                        {
                            Log.Module.ERROR(a_agentName + " Error: Agent don't exist!");
                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(false, a_reply.ErrorMessage));

                            return;
                        }
                    }

                    // Both branches delete the timer and forward the server's success flag and
                    // message unchanged.
                    if (a_reply.Success == true)
                    {
                      Log.Module.TRACE(() => $"Break current {a_agentName} call successfully");
                        DeleteRequestTimer(timerID);
                        FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                    }
                    else
                    {
                      Log.Module.ERROR(()=>$"{a_agentName} Error: Break current call fail. Message: " + a_reply.ErrorMessage);
                        DeleteRequestTimer(timerID);
                        FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                    }
                };

                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                // Errors while sending are logged only; there is no rethrow and no callback in
                // this case.
                Log.Module.ERROR(ex);
            }
        }
        #endregion Methods defined in ICallCenterLowerConnection
        #endregion Agent Logout


        #region utility

        /// <summary>
        /// Adds the tier (agent, queue, level, position) on the server. When the reply succeeds, it
        /// also attaches the cached XCCQueue to the cached XCCAgent under m_syncRoot.
        /// </summary>
        private void  QueueAddTier(string a_queueName, string a_agentName, int a_level, int a_position, Action<ResponseEventArgs> a_action = null)
        {
            try
            {
                Log.Module.TRACE(() => "Send packet " + a_agentName + " " + a_queueName);

                Guid timerID = AddRequestTimer(a_action,"add queue tier " + a_agentName + "--" + a_queueName);

                
                // AddCcTier takes the agent first and the queue second, the reverse of this
                // method's parameter order.
                var cmdDP = new AddCcTier(a_agentName, a_queueName, a_level, a_position);
                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                          Log.Module.TRACE(()=>$"Tier [{a_agentName}--{a_queueName}] successfully");

                            // The agent gets the queue once the tier is confirmed, so the queue's
                            // wrap-up mode and missed-call limit apply to its calls.
                            lock (m_syncRoot)
                            {
                                // Both the agent and the queue must be cached for the link. If
                                // either is missing, only an error is logged, and the caller still
                                // receives the server's success below.
                                if (m_agents.TryGetValue(a_agentName, out XCCAgent agentQ) && m_queues.TryGetValue(a_queueName, out XCCQueue queueQ))
                                    agentQ.AddQueue(queueQ);
                                else
                                    Log.Module.ERROR("Agent:" + a_agentName + " or Queue:" + a_queueName + " not found!");
                            }

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                            // Any failed reply lands here; the server's own message is passed to
                            // the caller unchanged.
                            Log.Module.ERROR(()=>$"Tier '{a_agentName}--{a_queueName}' already exists. Message: {a_reply.ErrorMessage}");

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// For queue "sales", agent "a7" and position 2 this sends "tier set position sales a7 2".
        /// The cached agent/queue link is not changed.
        /// </summary>
        private void QueueUpdateTier(string a_queueName, string a_agentName, int a_level, int a_position, Action<ResponseEventArgs> a_action = null)
        {
            try
            {
                Log.Module.TRACE(() =>"Send packet " + a_agentName + " " + a_queueName);

                Guid timerID = AddRequestTimer(a_action,"update queue tier " + a_agentName + "--" + a_queueName);


              var cmdDP = new AnyCommand("callcenter_config",
                                           $"tier set position {a_queueName} {a_agentName} {a_position}");

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                          Log.Module.TRACE(()=>$"Update Tier '{a_agentName}--{a_queueName}' successfully");

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                            Log.Module.ERROR(()=>$"Update Tier '{a_agentName}--{a_queueName}' failed. Message: {a_reply.ErrorMessage}");

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }

        private void QueueRemoveTier(string a_queueName, string a_agentName, Action<ResponseEventArgs> a_action = null)
        {
            // Validated here as well so that direct callers get the same synchronous exception as
            // QueueRemoveAgent.
            if (string.IsNullOrEmpty(a_queueName) ||
                string.IsNullOrEmpty(a_agentName))
            {
                throw new ArgumentException("Invalid arguments a_agentName:" + a_agentName + " a_queueName:" + a_queueName);
            }

            try
            {
              Log.Module.TRACE(()=> "Send packet " + a_agentName + " " + a_queueName);

                Guid timerID = AddRequestTimer(a_action,"remove queue tier " + a_agentName + "--" + a_queueName);

                // Delete the tier
                var cmdDP = new DeleteCcTier(a_agentName, a_queueName);

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                            Log.Module.TRACE(()=>$"Remove Tier '{a_agentName}--{a_queueName}' successfully");

                            // The cached agent's queue list is not changed here; only the
                            // server-side tier is deleted.
                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                            Log.Module.ERROR(()=>$"Remove '{a_agentName}--{a_queueName}' failed. Message: {a_reply.ErrorMessage}");

                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                throw;
            }
        }


        /// <summary>
        /// Add a new agent to XCC. Caution: This function doesn't check
        /// if the agent already exists!
        /// </summary>
        /// <param name="a_agentName"> Agent (agent should not exist before) </param>
        private void AgentAdd(string a_agentName, Action<ResponseEventArgs> a_action = null)
        {
            // Creates the agent on the server only; m_agents is not updated here, and the caller
            // must already know that the name is new.
            try
            {
              Log.Module.TRACE(()=>$"Try to create agent '{a_agentName}'");

              Guid timerID = AddRequestTimer(a_action, "add agent " + a_agentName);

              // The "callback" agent type makes mod_callcenter originate calls to the agent's
              // configured contact.
              var cmdDP = new AddCcAgent(a_agentName, "callback"); // See http://wiki.freeswitch.org/wiki/Mod_callcenter

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                        Log.Module.TRACE(()=>$"Create agent '{a_agentName}' successfully");
                            // Success and failure take the same steps, clearing the timer and
                            // forwarding the reply; only the log level differs.
                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                        Log.Module.ERROR(()=>$"Create agent '{a_agentName}' failed. Message: {a_reply.ErrorMessage}");
                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                // Rethrowing leaves QueueAddAgent's caller without a callback, because the chained
                // lambda never runs.
                throw;
            }
        }


        /// <summary>
        /// Remove the specified agent from XCC.
        /// </summary>
        /// <param name="a_agentName"> Agent </param>
        private void AgentRemove(string a_agentName, Action<ResponseEventArgs> a_action = null)
        {
            // Deletes the agent on the server through DeleteCcAgent; the cached entry in m_agents
            // is left in place.
            try
            {
                Log.Module.TRACE(()=> $"Try to remove agent '{a_agentName}'");

                // The timer is registered before the command is created, so every later exit path
                // clears it only through a reply.
                Guid timerID = AddRequestTimer(a_action, "remove agent " + a_agentName);

                var cmdDP = new DeleteCcAgent(a_agentName);

                // Subscribe for the response
                cmdDP.ReplyReceived += (CmdBase a_command, CommandReply a_reply) =>
                {
                    try
                    {
                        if (a_reply.Success == true)
                        {
                            Log.Module.TRACE(()=> $"Remove agent '{a_agentName}' successfully");
                            DeleteRequestTimer(timerID);
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                        else
                        {
                            Log.Module.ERROR(()=> $"Remove agent '{a_agentName}' failed. Message: {a_reply.ErrorMessage}");

                            DeleteRequestTimer(timerID);
                            // The caller receives the server's failure message unchanged, with
                            // Success false.
                            FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // Send the command to XCC
                m_eventManager.Send(cmdDP);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
                // Errors while sending are logged and rethrown, so QueueRemoveAgent's caller sees
                // them synchronously.
                throw;
            }
        }

        #endregion utility


        #endregion Methods
    }
}
