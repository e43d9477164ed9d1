using System;
using System.Collections.Generic;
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
        #region QueueAddOrUpdateParams (extern)

        /// <summary>
        /// Aendert die max-missed-calls und Wrapup Konfiguration der Queue
        /// </summary>
        public void QueueAddOrUpdateParams(string a_queueName, Strategy strategy, int maxWaitTime, int maxWaitTimeWithNoAgent, string tierRule, int a_maxMissedCalls,
                                                WrapupMode a_wrapup, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "Set queue config for '" + a_queueName + "'", ATLogLevel.INFO);

            int maxMissedCalls = a_maxMissedCalls;
            // A value of 0 is treated as "not parsed" and replaced by 3, so a caller cannot set 0
            // missed calls through this method.
            if (maxMissedCalls == 0)
            {
                Log.Module.WARNING(() => "Could not parse max-missed-calls '" + a_queueName + "'", ATLogLevel.WARNING);
                maxMissedCalls = 3;
            }

            WrapupMode wrapup = a_wrapup;
            // An undefined wrapup value is only logged. It is still passed to UpdateWrapup
            // unchanged below.
            if (!Enum.IsDefined(typeof(WrapupMode), wrapup))
                Log.Module.WARNING(() => "Could not parse wrapup-mode '" + a_queueName + "'", ATLogLevel.WARNING);

            // The local queue object is updated before the reload is sent, and it is not rolled
            // back if the reload fails.
            FireQueueParamsUpdate(a_queueName, (name, q) =>
            {
                q.UpdateMaxMissedCalls(maxMissedCalls);
                q.UpdateWrapup(wrapup);
                return q;
            });

            // Reloads the queue so the engine picks up its stored configuration. The parameters
            // strategy, maxWaitTime, maxWaitTimeWithNoAgent and tierRule are not sent with this
            // command.
            AnyCommand command = new AnyCommand("callcenter_config", "queue reload " + a_queueName);
            command.ReplyReceived += (a_commandQ, a_replyQ) =>
            {
                try
                {
                    if (a_replyQ.Success)
                        Log.Module.INFO(() => "Requesting QueueAddOrUpdateParams config succeeded - queue:'" + a_queueName + "'", ATLogLevel.INFO);
                    else
                        Log.Module.ERROR(() => "Requesting QueueAddOrUpdateParams  config failed. Message: " + a_replyQ.ErrorMessage, ATLogLevel.ERROR);
                    FireResponse(a_action, new ResponseEventArgs(a_replyQ.Success, a_replyQ.ErrorMessage));
                }
                catch (Exception ex) { Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR); }
            };

            m_eventManager.Send(command);
        }

        #endregion

        #region QueueSetAvailabilityBase / QueueSetAnnounceDirectory (extern)

        public void QueueSetAvailabilityBase(string a_queueName, int current, int sum, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "Set dialplan config for '" + a_queueName + "'", ATLogLevel.INFO);
            int per_cent = CalculatePerCentFromCurrentValue(current, sum); // Berechnung des % wertes von Current von Sum
            // The percentage is reduced to its tens digit with truncation. For example, a per_cent
            // of 37 gives 3.7, which truncates to 3, so the name ends in ",3". Values from 0 to
            // 100 map to the digits 0 to 10.
            string predefWavName = "1_56004_0_0_005_," + (int)Math.Truncate(per_cent / 10.0);
            // Wrapped as PF(...) and followed by '#', the same conditional-predefined form
            // described for QueueAddOrUpdateConfig.
            string predef = "PF(" + predefWavName + ")#";

            // Sets the announce audio for the dialplan "de/default" only. Other dialplans of the
            // queue are not touched.
            AnyCommand command = new AnyCommand("callcenter_config", "queue set " + a_queueName + " announce-audio dialplan de/default " + predef);

            command.ReplyReceived += (cmdBase, replyBase) =>
            {
                try
                {
                    if (replyBase.Success)
                        Log.Module.TRACE(() => "Set dialplan config for '" + a_queueName + "' succeeded", ATLogLevel.TRACE);
                    else
                        Log.Module.ERROR(() => "Set dialplan config for '" + a_queueName + "' failed. Message: " + replyBase.ErrorMessage, ATLogLevel.ERROR);

                    FireResponse(a_action, new ResponseEventArgs(replyBase.Success, replyBase.ErrorMessage));
                }
                catch (Exception ex) { Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR); }
            };
            m_eventManager.Send(command);
        }

        #endregion

        #region AgentSetContact (extern)
        public void AgentSetContact(string a_agentName, string a_contact, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "LineAddress '" + a_contact + "' for '" + a_agentName + "'", ATLogLevel.INFO);
            // The timer answers the caller if no reply comes within
            // CC_SET_AGENT_CONTACT_TIMEOUT_MSEC. It is removed as soon as a reply arrives.
            Guid timerID = m_requestTimerManager.AddRequestTimer(ScheduleTimeout(CC_SET_AGENT_CONTACT_TIMEOUT_MSEC, a_action));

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
        #region AgentGetContact (extern)
        /// <summary>
        /// Sendet Abfrage um alle Queues zu erhalten in die der angegebene Agent aktuel eingebucht ist
        /// </summary>
        /// <param name="a_agentName">Name des Agent</param>
        /// <param name="a_action">Antwort Ereignis</param>
        public void AgentGetContact(string a_agentName, Action<ResponseEventArgs> a_action)
        {
            Log.Module.TRACE(() => "AgentGetContact for '" + a_agentName + "", ATLogLevel.INFO);
            CallCenter.m_local_Queue_API_Command_Single_R("agent get contact " + a_agentName, reply =>
            {
                if (reply.Success)
                {
                    try
                    {
                        string contact = StringBetweenStrings(reply.Response, "<CONTACT>", "</CONTACT>");
                        // Only logged. Success is taken from reply.Success, not from this STATUS
                        // value.
                        string success = StringBetweenStrings(reply.Response, "<STATUS>", "</STATUS>"); // +OK wird als "" zurückgegeben

                        int i = contact.IndexOf("/"); // Strip only path in loopback or generic
                        if (i > 0)
                        {
                            // Only runs when a slash sits after the first character. For an empty
                            // or slash-less contact, IndexOf gives -1 and the contact is passed on
                            // unchanged.
                            contact = contact.Substring(i + 1); // "1123/internal-polish-align-ash" from "loopback/1123/internal-polish-align-ash"
                            // If no second slash is left, IndexOf returns -1, so Substring(0)
                            // keeps the whole remainder.
                            contact = contact.Substring(contact.IndexOf("/") + 1); // "internal-polish-align-ash" from "1123/internal-polish-align-ash"
                        }

                        // Overwrites the raw reply text, so the caller only ever sees the stripped
                        // contact, never the STATUS part.
                        reply.Response = contact; // Strip result for internal

                        Log.Module.INFO(() => "AgentGetContact contact:'" + contact + "' success:'" + success + "'", ATLogLevel.EXTENDED);
                        Log.Module.INFO(() => "AgentGetContact reply.Response:'" + reply.Response + "'", ATLogLevel.EXTENDED);
                    }
                    catch (Exception ex) { Log.Module.ERROR(ex, loglevel: ATLogLevel.ERROR); }

                    // Fired even when parsing above threw. In that case reply.Response may still
                    // hold the unstripped text.
                    FireResponse(a_action, new ResponseEventArgs(reply.Success, "", reply.Response));
                }
                else
                {
                    FireResponse(a_action, new ResponseEventArgs(reply.Success, reply.ErrorMessage));
                    Log.Module.ERROR(() => "AgentGetContact contact '" + a_agentName + "' error:'" + reply.ErrorMessage + "'.", ATLogLevel.ERROR);
                }
            });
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
                agentQ.RemoveQueue(queueQ);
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
            Guid timerID = m_requestTimerManager.AddRequestTimer(ScheduleTimeout(QUEUE_ADD_TIER_TIMEOUT_MSEC, a_action));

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
    }
}
