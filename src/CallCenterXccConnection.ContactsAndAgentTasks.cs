using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.General.CallCenter;
using System.Linq;
using System.Runtime.CompilerServices;
using CALBEREL.Atlas.Log;
using FreeSwitch.EventSocket.General;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Diese Klasse ist ein Konnektor zwischen XPhone und der XCC
    /// </summary>
    internal partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        #region QueueAddOrUpdateConfig

        /// <summary>
        /// Fügt einen File oder Predefined audio zu einer Warteschlange hinzu. Überschreibt einen bereits bestehenden File oder PreDefined Name.
        /// </summary>
        /// <param name="queueName">Name der Warteschlange</param>
        /// <param name="positionMetadata">Fügt einen bedingungs-PreDefined Datei zu einen normales File mit einen Namen dazu.
        /// Z.B. : "1_1006_ALL_lokal_ALL_Exclusiv#/tmp/file" ==> conditional predefined audio file: PF(1_1006_ALL_lokal_ALL_Exclusiv) and normal audio file: /tmp/file</param>
        /// <param name="a_action">Wird nach dem Senden beider Kommandos aufgerufen</param>
        public void QueueAddOrUpdateConfig(string queueName, string positionMetadata, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "QueueAddConfig '" + queueName + "' " + (positionMetadata ?? "null"), ATLogLevel.INFO);
            // Loads the queue configuration by name. positionMetadata is only written to the log
            // and is not sent in this command.
            AnyCommand command = new AnyCommand("callcenter_config", "queue load " + queueName);
            command.ReplyReceived += (a_commandQ, a_replyQ) =>
            {
                try
                {
                    if (a_replyQ.Success)
                        Log.Module.TRACE(() => "Load queue config for '" + queueName + "' successfull", ATLogLevel.INFO);
                    else
                        Log.Module.ERROR(() => "Load queue config for '" + queueName + "' failed. Message:" + a_replyQ.ErrorMessage, ATLogLevel.ERROR);
                    // Fired on both success and failure, so the caller always gets exactly one
                    // answer per reply.
                    FireResponse(a_action, new ResponseEventArgs(a_replyQ.Success, a_replyQ.ErrorMessage)); // Antwort Ereignis feuern um den Aufrufer zu informieren
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR);
                }
            };
            // No timeout timer is set up here. If no reply arrives, a_action is never called.
            m_eventManager.Send(command);
        }

        #endregion
        #region AgentSetContact (extern)
        public void AgentSetContact(string a_agentName, string a_contact, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "LineAddress '" + a_contact + "' for '" + a_agentName + "'", ATLogLevel.INFO);
            // The timer answers the caller if no reply comes within
            // the request timeout. It is removed as soon as a reply arrives.
            Guid timerID = AddRequestTimer(a_action, "set agent contact " + a_agentName);

            // The contact is always prefixed with "loopback//". An empty contact therefore sends
            // "loopback//" and no address.
            AnyCommand command = new AnyCommand("callcenter_config", "agent set contact " + a_agentName + " " + "loopback//" + a_contact); 
            command.ReplyReceived += (a_command, a_reply) =>
            {
                try
                {
                    // Removed before the response fires, so the timeout cannot answer the caller a
                    // second time after the real reply.
                    DeleteRequestTimer(timerID);
                    // The caller is informed before the result is logged.
                    FireResponse(a_action, new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));

                    if (a_reply.Success)
                    {
                        Log.Module.TRACE(() => "LineAddress '" + a_contact + "' for '" + a_agentName + "' successfully", ATLogLevel.TRACE);
                    }
                    else
                    {
                        Log.Module.ERROR(() => "LineAddress '" + a_contact + "' for '" + a_agentName + "' fail. Message: " + a_reply.ErrorMessage, ATLogLevel.ERROR);
                    }
                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR);
                }
            };

            m_eventManager.Send(command);
        }
        #endregion

        #region AgentRemoveContact (extern)
        /// <summary>
        /// Nimmt den Agent aus der angegebenen Warteschlange heraus, sodass er keine Anrufe von der Queue mehr empfängt
        /// </summary>
        /// <param name="a_agentName">Name des Agent</param>
        /// <param name="a_contact">zu löschender Kontakt (Queue)</param>
        /// <param name="a_action">Action beim Antwort Ereignis</param>
        public void AgentRemoveContact(string a_agentName, string a_contact, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "Removing queue:'" + a_contact + "' for agent:'" + a_agentName + "'", ATLogLevel.INFO);
            // The contact is cleared by setting it to an empty string. a_contact is used only in
            // the log line above.
            AgentSetContact(a_agentName, "", a_action); // <- Queue löschen
        }

        #endregion
        #region AgentRemoveFromQueues (extern)

        /// <summary>
        /// Entfernt den Agent aus der angegebenen Queue
        /// </summary>
        /// <param name="a_agentName"></param>
        /// <param name="a_queueName"></param>
        /// <param name="a_action"></param>
        public void AgentRemoveFromQueues(string a_agentName, string a_queueName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => $"AgentRemoveFromQueues: agent:'{a_agentName}' from queue:'{a_queueName}'", ATLogLevel.INFO);
            XCCAgent agentQ;
            XCCQueue queueQ;
            lock (m_syncRoot)
            {
                // Works only on the local agent and queue model. No command goes to the engine,
                // and the caller is answered directly, without a timer.
                if (!m_agents.TryGetValue(a_agentName, out agentQ) || !m_queues.TryGetValue(a_queueName, out queueQ))
                {
                    Log.Module.ERROR("Error: Agent:" + a_agentName + " or Queue:" + a_queueName + " not found!");
                    // On this path the response fires while m_syncRoot is still held, so the
                    // callback runs inside the lock.
                    FireResponse(a_action, new ResponseEventArgs(false, "Agent:" + a_agentName + " or Queue:" + a_queueName + " not found!"));
                    return;
                }
                // Removes only the local link between agent and queue. The engine-side tier is
                // left as it is.
                agentQ.RemoveQueue(a_queueName);
            }
            // Fired after the lock is released, always with success once both entries were found.
            FireResponse(a_action, new ResponseEventArgs(true, ""));
        }
        #endregion

        #region QueueAddTier (extern)
        /// <summary>
        /// Logged den Agent in die angegebene Queue ein.
        /// </summary>
        /// <param name="a_agentName">Name des Agent</param>
        /// <param name="a_queueName">Name der Queue</param>
        /// <param name="a_action">Antwort Ereignis</param>
        public void QueueAddTier(string a_agentName, string a_queueName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "QueueAddTier agent:'" + a_agentName + "' to queue:'" + a_queueName + "'", ATLogLevel.INFO);
            Guid timerID = AddRequestTimer(a_action, "add queue tier " + a_agentName + "--" + a_queueName);

            AnyCommand command = new AnyCommand("callcenter_config", "queue add " + a_queueName + " " + a_agentName);
            command.ReplyReceived += (a_command, a_reply) =>
            {
                try
                {
                    // The timer is removed first, so a late timeout cannot answer the caller
                    // again.
                    DeleteRequestTimer(timerID);
                    if (a_reply.Success)
                    {
                        Log.Module.TRACE(() => "QueueAddTier agent:'" + a_agentName + "' to queue:'" + a_queueName + "' successfully", ATLogLevel.TRACE);
                        // The local agent gets the queue only after the engine confirmed the tier.
                        // A failed reply leaves the local model unchanged.
                        lock (m_syncRoot)
                        {
                            XCCAgent agentQ;
                            XCCQueue queueQ;
                            // If agent or queue is unknown locally, this is only logged. The
                            // caller is still told about success, because the engine reply
                            // succeeded.
                            if (!m_agents.TryGetValue(a_agentName, out agentQ) || !m_queues.TryGetValue(a_queueName, out queueQ))
                                Log.Module.ERROR("Agent:" + a_agentName + " or Queue:" + a_queueName + " not found!", loglevel: ATLogLevel.ERROR);
                            else
                                agentQ.AddQueue(queueQ);
                        }
                    }
                    else
                    {
                        Log.Module.ERROR(() => "QueueAddTier agent:'" + a_agentName + "' to queue:'" + a_queueName + "' fail. Message: " + a_reply.ErrorMessage, ATLogLevel.ERROR);
                    }

                    // The callback is invoked directly here instead of through FireResponse, as in
                    // QueueUpdateTier.
                    a_action?.Invoke(new ResponseEventArgs(a_reply.Success, a_reply.ErrorMessage));
                }
                catch (Exception ex) { Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR); }
            };

            m_eventManager.Send(command);

        }
        #endregion

        #region Queue agent tasks

        // Each task ends with the response of the command that it sends; a failed response does
        // not fault the task.
        private static Task<ResponseEventArgs> ResponseTask(Action<Action<ResponseEventArgs>> a_send)
        {
            var response = new TaskCompletionSource<ResponseEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            a_send(a_args => response.TrySetResult(a_args));
            return response.Task;
        }

        public Task<ResponseEventArgs> AgentCreateAsync(QueueAgentDTO a_agent)
        {
            return ResponseTask(a_action => AgentAdd(a_agent.AgentName, a_action));
        }

        public Task<ResponseEventArgs> QueueAddAgentAsync(string a_queueName, string a_agentName, int a_position)
        {
            return ResponseTask(a_action => QueueAddTier(a_queueName, a_agentName, 1, a_position, a_action));
        }

        public Task<ResponseEventArgs> AgentLoginAsync(string a_agentName)
        {
            return ResponseTask(a_action => AgentSetStatus(a_agentName, enumCcAgentStatus.Available, a_action));
        }

        public Task<ResponseEventArgs> QueueRemoveAgentAsync(string a_queueName, string a_agentName, bool a_removeAgentComplete)
        {
            return ResponseTask(a_action => QueueRemoveAgent(a_queueName, a_agentName, a_removeAgentComplete, a_action));
        }

        public Task<ResponseEventArgs> AgentDestroyAsync(string a_agentName)
        {
            return ResponseTask(a_action => AgentRemove(a_agentName, a_action));
        }

        public Task<ResponseEventArgs> QueueChangeAgentPositionAsync(string a_queueName, string a_agentName, int a_position)
        {
            return ResponseTask(a_action => QueueUpdateAgent(a_queueName, a_agentName, 1, a_position, a_action));
        }

        #endregion
    }
}
