/*
 * Pushes call-center configuration to FreeSWITCH over the event socket. One method turns a
 * parameter map into queue container XML and also updates the locally tracked queue statistics.
 * The other turns sound and fallback settings into a dialplan context for the queue. Both check a
 * 'queueID@containerID' name, serialize the built object tree with FsXmlLibHelper, wrap the XML in
 * a CALBEREL_SetConfigXml command sent in the background through m_eventManager, and pass the
 * reply's result to the optional callback through FireResponse. Both return before the reply
 * arrives; failures raised while building or sending are logged and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using System.Runtime.CompilerServices;
using System.Threading;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using System.Text;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Configuration;
using CALBEREL.Atlas.CallCenter;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        /// <summary>
        /// Sends the parameter set for one queue, except two statistics keys that are kept locally
        /// instead of sent. a_queueName must look like "sales@main". a_action is handed to
        /// FireResponse together with the reply's result.
        /// </summary>
        public void QueueAddOrUpdateParams(string a_queueName, Dictionary<string, string> a_params,
                                           Action<ResponseEventArgs> a_action = null)
        {
            // The checks run in this order: null map, empty map, then empty name. All three throw
            // before anything is logged or sent.
            if (a_params == null) { throw new ArgumentNullException(nameof(a_params)); }
            if (a_params.Count == 0) { throw new ArgumentException($"'{nameof(a_params)}' may not be empty!"); }
            if (string.IsNullOrEmpty(a_queueName)) { throw new ArgumentException($"'{nameof(a_queueName)}' may not be null or empty!"); }

            // RemoveEmptyEntries means "sales@main" gives two parts, and "sales@@main" also gives
            // two and passes. "sales", "@main" and "a@b@c" give one or three parts and throw.
            String[] queueBits = a_queueName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (queueBits.Length != 2) { throw new ArgumentException("required 'a_name' format ist 'queueID@containerID'!"); }

            try
            {
                // Keys other than the two statistics keys go into the XML unchanged. The two
                // statistics keys are consumed here and never appear in the XML.
                List<containerQueueParam> paramList = new List<containerQueueParam>();
                // These defaults (0 and WrapupMode.None) remain when a key is absent or
                // unparsable. They are still passed to the queue's update methods below, so
                // leaving out a key also overwrites the stored value.
                int statisticMaxMissedCalls = 0;
                WrapupMode statisticWrapupMode = WrapupMode.None;
                foreach (var pair in a_params)
                {
                    switch (pair.Key)
                    {
                        case "max-missed-calls":
                            // For example, "3" gives 3, while "three" or "" logs an error and
                            // gives 0. A parse error does not abort the call.
                            if (!int.TryParse(pair.Value, out statisticMaxMissedCalls))
                            {
                                Log.Module.ERROR(() => $"Could not parse max-missed-calls '{a_queueName}'");
                                statisticMaxMissedCalls = 0;
                            }
                            break;
                        case "wrapup-mode":
                            // This overload is case-sensitive and also accepts numeric strings, so
                            // "7" parses even if no member has that value. Any failure logs and
                            // falls back to None.
                            if (!Enum.TryParse(pair.Value, out statisticWrapupMode))
                            {
                                Log.Module.ERROR(() => $"Could not parse wrapup-mode '{a_queueName}'");
                                statisticWrapupMode = WrapupMode.None;
                            }
                            break;
                        default:
                            // Keys and values are copied as they are, with no check that
                            // FreeSWITCH knows the parameter.
                            paramList.Add(new containerQueueParam()
                            {
                                name = pair.Key,
                                value = pair.Value
                            });
                            break;
                    }
                }

                // The XML describes one container holding only this queue. For "sales@main" the
                // container is "main" and the queue keeps the whole name "sales@main".
                var containerConfig = new container()
                {
                    name = queueBits[1],
                    queues = new[]
                    {
                        new containerQueue()
                        {
                            name = a_queueName,
                            param = paramList.ToArray()
                        }
                    }
                };

                // FreeSwitches Bug: They don't support unnamed files, so we have to set a filename 8-(
                String dummy = null;
                string xmlContent = FsXmlLibHelper.ObjectToXmlString(containerConfig, ref dummy);

                // The local statistics are updated before the command is sent, and whatever the
                // reply turns out to be. A rejected reply therefore leaves m_queues holding the
                // new values.
                lock (m_syncRoot)
                {
                    // A new XCCQueue is built on every call, even when the name already exists. In
                    // that case it is discarded and the existing instance is changed in place, so
                    // holders of that instance see the new values.
                    m_queues.AddOrUpdate(a_queueName,
                                         new XCCQueue(a_queueName, statisticMaxMissedCalls, statisticWrapupMode),
                                         (name, queue) =>
                                         {
                                             queue.UpdateMaxMissedCalls(statisticMaxMissedCalls);
                                             queue.UpdateWrapup(statisticWrapupMode);
                                             return queue;
                                         });
                }

                Log.Module.INFO(() => $"Set queue config for '{a_queueName}'");

                // The payload is the command prefix, the "callcenterSetQueue" target and the XML,
                // separated by "][". A null XccCALBERELCommand becomes an empty string here rather
                // than throwing.
                var setQueue = new AnyCommand(this.XccCALBERELCommand ?? "", $"CALBEREL_SetConfigXml set][callcenterSetQueue][{xmlContent}");
                setQueue.ReplyReceived += (a_commandQ, a_replyQ) =>
                {
                    // The handler runs when the reply arrives, after this method has returned.
                    // Exceptions from logging or from the callback are caught and logged, so they
                    // do not leave the handler.
                    try
                    {
                        if (a_replyQ.Success)
                        {
                            Log.Module.INFO(() => $"Requesting {nameof(QueueAddOrUpdateParams)} config succeeded - queue:'{a_queueName}'");
                        }
                        else
                        {
                            Log.Module.ERROR(() => $"Requesting {nameof(QueueAddOrUpdateParams)}  config failed. Message: {a_replyQ.ErrorMessage}");
                        }

                        // Called on success and on failure alike, so the callback sees every reply
                        // together with its error message.
                        FireResponse(a_action, new ResponseEventArgs(a_replyQ.Success, a_replyQ.ErrorMessage));
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // The send runs in the background and the method returns at once. The outer catch
                // therefore sees failures from building, serializing or sending, but never a
                // rejected reply.
                m_eventManager.SendBg(setQueue);
            }
            catch (Exception e)
            {
                // The exception is logged with the method name and then rethrown, so the caller
                // still receives the original exception.
                Log.Module.ERROR(e, null, ATLogLevel.ERROR, nameof(QueueAddOrUpdateParams));
                throw;
            }
        }


        /// <summary>
        /// Builds a FreeSWITCH dialplan for the queue whose conditions are evaluated in list order.
        /// A condition without a field always matches, break "never" continues after a match and
        /// "on-true" stops on a match. The channel variable "&lt;queue&gt;_IsAvailable" chooses
        /// between the available, not-available and closed branches. Unlike QueueAddOrUpdateParams,
        /// this method does not touch m_queues.
        /// </summary>
        public void QueueSetAvailabilityBase(string a_queueName, bool a_recordingEnabled, List<CCQueueSound> a_sounds, List<CCQueuePostAction> a_fallbackInBusiness, List<CCQueuePostAction> a_fallbackOutOfBusiness, Action<ResponseEventArgs> a_action = null)
        {
            if (string.IsNullOrEmpty(a_queueName)) { throw new ArgumentException($"'{nameof(a_queueName)}' may not be null or empty!"); }

            String[] queueBits = a_queueName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (queueBits.Length != 2) { throw new ArgumentException("required 'a_name' format is 'queueID@containerID'!"); }

            // A null sound list counts as empty, leaving every sound ID at Guid.Empty. The
            // fallback lists are null-checked where they are used.
            if (a_sounds == null) a_sounds = new List<CCQueueSound>();

            try
            {
                // Only the part before '@' names the extension. For "sales@main" this gives
                // extension "sales" inside context "sales@main".
                string name = queueBits[0];
                // Guid.Empty stands for "no sound configured". The checks below leave out the
                // related action when they see that value.
                Guid waitingSound = Guid.Empty;
                Guid enterQueueSound = Guid.Empty;
                Guid maintenanceMessageSound = Guid.Empty;
                Guid queueMaintenanceMessage = Guid.Empty;
                Guid queueMaintenanceFallbackMessage = Guid.Empty;
                Guid queueRecordingInfo = Guid.Empty;

                // A sound's ID becomes the file name it is played from, e.g.
                // "<sounds_dir>/callcenter/<guid>.wav".
                foreach (var s in a_sounds)
                {
                    // Usages not listed here are ignored. If a usage appears more than once, the
                    // last sound in the list wins.
                    switch (s.Usage)
                    {
                        case ATCallCenterSoundUsage.EnterQueue:
                            enterQueueSound = s.ID;
                            break;
                        case ATCallCenterSoundUsage.Waiting:
                            waitingSound = s.ID;
                            break;
                        case ATCallCenterSoundUsage.MaintenanceMessage:
                            maintenanceMessageSound = s.ID;
                            break;
                        case ATCallCenterSoundUsage.QueueMaintenance:
                            queueMaintenanceMessage = s.ID;
                            break;
                        case ATCallCenterSoundUsage.QueueMaintenanceFallback:
                            queueMaintenanceFallbackMessage = s.ID;
                            break;
                        case ATCallCenterSoundUsage.RecordingInfo:
                            queueRecordingInfo = s.ID;
                            break;
                    }
                }

                List<dialplanContextExtensionCondition> conditions = new List<dialplanContextExtensionCondition>();

                List<dialplanContextExtensionConditionAction> enterActions = new List<dialplanContextExtensionConditionAction>();
                // Needs both recording enabled and a recording-info sound. The set is inline so
                // that rec_play_info already holds its value while the dialplan is parsed, which
                // the rec_play_info condition below depends on; non-inline actions run only after
                // parsing. The doubled braces produce a literal "${...(...)}" API expansion that
                // takes the caller's convertedFromNumber.
                if (a_recordingEnabled && queueRecordingInfo != Guid.Empty)
                {
                    enterActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "set",
                        data = $"rec_play_info=${{{m_eventManager.XccCALBERELCommand}(CALBEREL_PlayRecordInfo ${{convertedFromNumber}})}}",
                        inline = "true"
                    });
                }
                // The first condition has no field, so it always matches. It answers, plays the
                // optional entry sound, and sets hangup_after_bridge and the recording flag for
                // the call.
                enterActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "answer"
                });
                if (enterQueueSound != Guid.Empty)
                {
                    // In the interpolated string "$${{sounds_dir}}" becomes "$${sounds_dir}", a
                    // global variable that FreeSWITCH expands when it loads the XML.
                    enterActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "playback",
                        data = $"$${{sounds_dir}}/callcenter/{enterQueueSound}.wav"
                    });
                }
                enterActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "set",
                    data = "hangup_after_bridge=true"
                });
                // Written for every call as "true" or "false". The fallback and not-available
                // paths later set it back to "false".
                enterActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "set",
                    data = $"calberel_recording={(a_recordingEnabled ? "true" : "false")}"
                });
                conditions.Add(new dialplanContextExtensionCondition()
                {
                    action = enterActions.ToArray()
                });

                // The maintenance notice plays only when the queue is available. Break "never"
                // moves on to the next condition whether or not this one matched.
                if (queueMaintenanceMessage != Guid.Empty)
                {
                    conditions.Add(new dialplanContextExtensionCondition()
                    {
                        field = "${" + a_queueName + "_IsAvailable}",
                        expression = "^true$",
                        @break = "never",
                        action = new[]
                        {
                            new dialplanContextExtensionConditionAction()
                            {
                                application = "playback",
                                data = $"$${{sounds_dir}}/callcenter/{queueMaintenanceMessage}.wav"
                            }
                        }
                    });
                }

                if (a_recordingEnabled && queueRecordingInfo != Guid.Empty)
                {
                    // regex "all" requires both an available queue and rec_play_info equal to
                    // "true". The antiaction only logs, so a caller who fails either check hears
                    // nothing extra; break "never" continues in both cases.
                    conditions.Add(new dialplanContextExtensionCondition()
                    {
                        regex1 = "all",
                        regex = new[]
                        {
                            new dialplanContextExtensionConditionRegex()
                            {
                                field = "${" + a_queueName + "_IsAvailable}",
                                expression = "^true$"
                            },
                            new dialplanContextExtensionConditionRegex()
                            {
                                field = "${rec_play_info}",
                                expression = "^true$"
                            }
                        },
                        @break = "never",
                        action = new[]
                        {
                            new dialplanContextExtensionConditionAction()
                            {
                                application = "log",
                                data = $"INFO [CALBEREL] For the caller ${{convertedFromNumber}} play the "
                                       + "recording info!"
                            },
                            new dialplanContextExtensionConditionAction()
                            {
                                application = "playback",
                                data = $"$${{sounds_dir}}/callcenter/{queueRecordingInfo}.wav"
                            }
                        },
                        antiaction = new[]
                        {
                            new dialplanContextExtensionConditionAntiaction()
                            {
                                application = "log",
                                data = "INFO [CALBEREL] For the caller ${convertedFromNumber} play NOT the "
                                       + "recording info!"
                            }
                        }
                    });
                }

                List<dialplanContextExtensionConditionAction> availableActions = new List<dialplanContextExtensionConditionAction>();

                // The callcenter application gets the full queue name, the same string
                // QueueAddOrUpdateParams uses as the queue name in its XML.
                availableActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "callcenter",
                    data = $"{a_queueName}"
                });

                // One instance is built and reused in the in-business branch and in both
                // out-of-business branches.
                dialplanContextExtensionConditionAction fallbackMessage = null;
                if (queueMaintenanceFallbackMessage != Guid.Empty)
                {
                    fallbackMessage = new dialplanContextExtensionConditionAction()
                    {
                        application = "playback",
                        data = $"$${{sounds_dir}}/callcenter/{queueMaintenanceFallbackMessage}.wav"
                    };
                }
                // Built in every case. It is played directly only in the else branch below, and
                // the in-business fallback string carries it as its sound entry.
                var maintenanceMessage = $"$${{sounds_dir}}/callcenter/{maintenanceMessageSound}.wav";

                // With in-business fallbacks, these actions come after the callcenter application
                // in the same branch, so they run once it returns. Recording is switched off and
                // forwarding is handed to the application named by XccCALBERELCommand.
                if (a_fallbackInBusiness != null && a_fallbackInBusiness.Count > 0)
                {
                    availableActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "set",
                        data = $"calberel_recording=false"
                    });

                    if (fallbackMessage != null)
                        availableActions.Add(fallbackMessage);

                    int fallbackCount = a_fallbackInBusiness.Count;
                    // Entries are joined with "]|[" and each key is separated from its value by
                    // ":|". For example, "sales@main" with timeouts 30 and 0 gives
                    // "queue:|sales@main]|[count:|2]|[sound:|...]|[timeout0:|30]|[dest0:|...]|[gateway0:|...]|[timeout1:|]|[dest1:|...",
                    // and so on.
                    StringBuilder strCCFallbackParam = new StringBuilder($"queue:|{a_queueName}" +
                                                    $"]|[count:|{fallbackCount}" +
                                                    $"]|[sound:|{maintenanceMessage}");
                    int index = 0;
                    foreach (var fallbackAction in a_fallbackInBusiness)
                    {
                        // A timeout of zero or less is written as an empty value instead of a
                        // number.
                        String timeout = fallbackAction.Timeout <= 0 ? "" : fallbackAction.Timeout.ToString();
                        strCCFallbackParam.Append($"]|[timeout{index}:|{timeout}");
                        strCCFallbackParam.Append($"]|[dest{index}:|{fallbackAction.GetTarget()}");
                        // The gateway name passes through XCCHelper.GetPrettyAsciiString before it
                        // is embedded.
                        strCCFallbackParam.Append($"]|[gateway{index}:|{XCCHelper.GetPrettyAsciiString(fallbackAction.GatewayName)}");
                        ++index;
                    }

                    availableActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "set",
                        data = $"CallCenterFallbackFwdDest={strCCFallbackParam.ToString()}"
                    });

                    availableActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = XccCALBERELCommand,
                        data = $"CALBEREL_CallCenterFallbackForwarding"
                    });
                }
                else if (maintenanceMessageSound != Guid.Empty)
                {
                    // The maintenance sound is played directly only when there is no in-business
                    // fallback; in that case the sound must also be set.
                    availableActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "playback",
                        data = maintenanceMessage
                    });
                }

                // Break "on-true" ends evaluation when the queue is available, so none of the
                // later conditions run for that call.
                conditions.Add(new dialplanContextExtensionCondition()
                {
                    field = "${" + a_queueName + "_IsAvailable}",
                    expression = "^true$",
                    @break = "on-true",
                    action = availableActions.ToArray()
                });

                // Has no field, but is reached only when the available condition failed. It
                // therefore switches recording off for every caller who does not enter the queue.
                conditions.Add(new dialplanContextExtensionCondition()
                {
                    action = new[]
                    {
                        new dialplanContextExtensionConditionAction()
                        {
                            application = "set",
                            data = $"calberel_recording=false"
                        }
                    }
                });

                dialplanContextExtensionConditionAction fallback = null;
                dialplanContextExtensionConditionAction fallbackDestination = null;

                // Out-of-business fallbacks use the same parameter layout, minus the sound entry.
                // The two actions built here are shared by the not-available and closed branches.
                if (a_fallbackOutOfBusiness != null && a_fallbackOutOfBusiness.Count > 0)
                {
                    int fallbackCount = a_fallbackOutOfBusiness.Count;
                    StringBuilder strCCFallbackParam = new StringBuilder($"queue:|{a_queueName}" +
                                                    $"]|[count:|{fallbackCount}");
                    int index = 0;
                    foreach (var fallbackAction in a_fallbackOutOfBusiness)
                    {
                        String timeout = fallbackAction.Timeout <= 0 ? "" : fallbackAction.Timeout.ToString();
                        strCCFallbackParam.Append($"]|[timeout{index}:|{timeout}");
                        strCCFallbackParam.Append($"]|[dest{index}:|{fallbackAction.GetTarget()}");
                        strCCFallbackParam.Append($"]|[gateway{index}:|{XCCHelper.GetPrettyAsciiString(fallbackAction.GatewayName)}");
                        ++index;
                    }

                    fallbackDestination = new dialplanContextExtensionConditionAction()
                    {
                        application = "set",
                        data = $"CallCenterFallbackFwdDest={strCCFallbackParam.ToString()}"
                    };

                    fallback = new dialplanContextExtensionConditionAction()
                    {
                        application = XccCALBERELCommand,
                        data = $"CALBEREL_CallCenterFallbackForwarding"
                    };
                }

                // The event application takes comma-separated header=value pairs. ${uuid} and the
                // caller ID variables are expanded when the action runs, and both closed-hours
                // branches fire this same event.
                StringBuilder evBuilder = new StringBuilder();
                evBuilder.Append($"Event-Subclass=callcenter::info,Event-Name=CUSTOM,");
                evBuilder.Append($"CC-Queue={a_queueName},");
                evBuilder.Append($"CC-Member-Session-UUID=${{uuid}},CC-Member-CID-Name=${{caller_id_name}},CC-Member-CID-Number=${{caller_id_number}},CC-Action=member-queue-out-of-working-hours");
                string evt = evBuilder.ToString();

                // Queue is not available
                List<dialplanContextExtensionConditionAction> notAvailableActions = new List<dialplanContextExtensionConditionAction>();

                notAvailableActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "event",
                    data = evt
                });

                // "$1" is the capture from this branch's expression. A variable value of
                // "false|abc" plays "<sounds_dir>/callcenter/abc.wav".
                notAvailableActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "playback",
                    data = $"$${{sounds_dir}}/callcenter/$1.wav"
                });

                // fallbackDestination is assigned whenever fallback is, so no null is added. The
                // destination variable is set before the forwarding application runs, which is why
                // it comes first.
                if (fallback != null)
                {
                    if (fallbackMessage != null)
                        notAvailableActions.Add(fallbackMessage);
                    notAvailableActions.Add(fallbackDestination);
                    notAvailableActions.Add(fallback);
                }

                // Matches "false|" followed by a non-empty text up to the next '|', and "on-true"
                // stops evaluation here. A plain "false", an unset variable or any other value
                // falls through to the closed branch.
                conditions.Add(new dialplanContextExtensionCondition()
                {
                    field = "${" + a_queueName + "_IsAvailable}",
                    expression = "^false[|]([^|]+)",
                    @break = "on-true",
                    action = notAvailableActions.ToArray()
                });

                // The last condition has no field and is reached only when neither availability
                // pattern matched. It fires the event, plays the optional waiting sound, runs the
                // optional fallback, then hangs up.
                List<dialplanContextExtensionConditionAction> closedActions = new List<dialplanContextExtensionConditionAction>();

                closedActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "event",
                    data = evt
                });

                if (waitingSound != Guid.Empty)
                {
                    closedActions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "playback",
                        data = $"$${{sounds_dir}}/callcenter/{waitingSound}.wav"
                    });
                }

                if (fallback != null)
                {
                    if (fallbackMessage != null)
                        closedActions.Add(fallbackMessage);
                    closedActions.Add(fallbackDestination);
                    closedActions.Add(fallback);
                }

                closedActions.Add(new dialplanContextExtensionConditionAction()
                {
                    application = "hangup"
                });

                conditions.Add(new dialplanContextExtensionCondition()
                {
                    action = closedActions.ToArray()
                });

                // The context takes the full queue name and holds one extension. Calls routed into
                // context "sales@main" run this whole condition list.
                var dialplanConfig = new dialplan()
                {
                    Items = new[]
                    {
                        new dialplanContext()
                        {
                            name = a_queueName,
                            Items = new[]
                            {
                                new dialplanContextExtension()
                                {
                                    name = name,
                                    condition = conditions.ToArray()
                                }
                            }
                        }
                    }
                };

                // FreeSwitches Bug: They don't support unnamed files, so we have to set a filename 8-(
                String dummy = null;
                string xmlContent = FsXmlLibHelper.ObjectToXmlString(dialplanConfig, ref dummy);

                Log.Module.TRACE(() => $"Set dialplan config for '{a_queueName}'",
                  ATLogEventType.Calls, ATLogLevel.DEBUG);

                // Same command layout as the queue command, but with the "callcenterSetDialplan"
                // target.
                var setDialplan = new AnyCommand(this.XccCALBERELCommand ?? "", $"CALBEREL_SetConfigXml set][callcenterSetDialplan][{xmlContent}");

                // Same reply handling as for the queue: the result is logged and passed to
                // a_action through FireResponse on success and failure, and exceptions are logged
                // and swallowed.
                setDialplan.ReplyReceived += (a_commandDP, a_replyDP) =>
                {
                    try
                    {
                        if (a_replyDP.Success)
                        {
                            Log.Module.TRACE(() => $"Set dialplan config for '{a_queueName}' succeeded",
                                ATLogEventType.Calls, ATLogLevel.DEBUG);
                        }
                        else
                        {
                            Log.Module.ERROR(() => $"Set dialplan config for '{a_queueName}' failed. Message: {a_replyDP.ErrorMessage}");
                        }

                        FireResponse(a_action, new ResponseEventArgs(a_replyDP.Success, a_replyDP.ErrorMessage));
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(ex);
                    }
                };

                // The method returns before the reply arrives. The outer catch covers only
                // failures up to and including the send.
                m_eventManager.SendBg(setDialplan);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e, null, ATLogLevel.ERROR, nameof(QueueSetAvailabilityBase));
                throw;
            }
        }
    }
}
