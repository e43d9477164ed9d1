/*
 * Tracks which SIP gateways dial into which call-center queues and which line address each agent
 * uses, and publishes calling-number changes for queues to subscribers. Init renews the data
 * registry, builds the gateway-to-queue map from the telephony configuration, registers for
 * gateway and virtual-line config events and loads the containers; Deinit undoes these steps. A
 * gateway config change rebuilds that gateway's map entry under a lock, gathers the full number
 * list of every affected queue, and hands the resulting events to a task queue that raises
 * OnQueueCallingNumberChanged outside the lock. Virtual-line changes refresh or drop entries in
 * the per-user line cache, which TryGetAgentLineAddress also fills on demand. Every PBX query runs
 * between a pushed system token and its pop in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.TPL;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
	/// <summary>
	/// Singleton created lazily on first access to Instance. The private constructor already
	/// subscribes to config changes, but gateway and virtual-line events only arrive once
	/// InitTelephonyConfig has registered them.
	/// </summary>
	internal class CallCenter
	{
		public static CallCenter Instance
		{
			get
			{
				return m_callCenter.Value;
			}
		}

		/// <summary>
		/// Raised from the event task queue, not from the config-change thread; the args are either
		/// a per-queue calling-number update or a gateway-removed notice.
		/// </summary>
		public event EventHandler<CCQueueEvtArgs> OnQueueCallingNumberChanged;

		private CallCenter()
		{
			m_telephonyConfig.OnConfigChange += EvtOnConfigChange;
		}

		/// <summary>
		/// Renew runs first, so the global settings and containers added by InitStateMachine go
		/// into the fresh data instance.
		/// </summary>
		internal void Init()
		{
			CallCenterData.Renew();
			InitTelephonyConfig();
			InitStateMachine();
			Services.UserManager.OnUserMasterdataChanged += EvtOnUserMasterDataChanged;
			CallCenterTeamConfiguration.Instance.Init();
			// The method group binds to the data instance that exists at this point, so this call
			// must come after Renew.
			CallCenterAutoBreakManager.Instance.Init(CallCenterData.Instance.GetOrAddAutoBreak);
		}

		/// <summary>
		/// Once the telephony service is nulled, TryGetCnoServiceClass hits an exception in its try
		/// block, logs it and returns false until Init runs again.
		/// </summary>
		internal void Deinit()
		{
			CallCenterAutoBreakManager.Instance.Deinit();
			CallCenterTeamConfiguration.Instance.Deinit();
			m_telephonyConfig.UnregisterAllEvents();
			Services.UserManager.OnUserMasterdataChanged -= EvtOnUserMasterDataChanged;
			ATCSServices.SafeDispose(m_telephonyService, null);
			m_telephonyService = null;
			// The registry takes its containers down and leaves the host's managers; then the
			// event socket is left, so a later start binds it anew.
			CallCenterData.Instance.Dispose();
			CallCenterXccConnection.Instance.Deinit();
		}

		/// <summary>
		/// Global settings are stored before any container is added; if no containers are returned,
		/// only an info line is logged.
		/// </summary>
		private void InitStateMachine()
		{
			List<CCConfigurationGlobalSetting> teamDeskGlobalSettings = Services.CCConfigManager.GetTeamDeskGlobalSettings();
			CallCenterData.Instance.PopulateGlobalSettings(teamDeskGlobalSettings);
			List<CCConfigurationContainer> containers = Services.CCConfigManager.GetContainers2();
			if (containers == null || containers.Count == 0)
			{
				Log.Module.INFO(() => "No Call Center Container available!", ATLogLevel.INFO, "InitStateMachine", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 72);
				return;
			}
			foreach (CCConfigurationContainer nContainer in containers)
			{
				CallCenterData.Instance.AddContainer(nContainer, true);
			}
		}

		/// <summary>
		/// Handles config events for SIP gateways and virtual lines; any exception is logged and
		/// not rethrown.
		/// </summary>
		private void EvtOnConfigChange(ATTConfigObject a_objectType, ATGuid a_guid, ATTConfigChangeReason a_nReason, ATTConfigObjectChange a_change, ATTConfigObjectSerial a_deletedObject)
		{
			try
			{
				if (a_objectType == ATTConfigObject.__ATTL_OBJECT_SIPGW_)
				{
					// The event list and the set of changed (queue, container) pairs are built
					// inside the lock but fired after it, so subscribers never run while
					// m_syncRoot is held.
					List<CCQueueEvtArgs> events = new List<CCQueueEvtArgs>();
					List<ValueTuple<Guid, Guid>> changedQueues = new List<ValueTuple<Guid, Guid>>();
					Guid removedGatewayGuid = Guid.Empty;
					bool gatewayDisabled = false;
					lock (m_syncRoot)
					{
						switch (a_nReason)
						{
						case ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_:
						case ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_UNKNOWN_:
						{
							// The gateway is read again from the PBX; if that lookup yields null,
							// the return leaves the map untouched and no events are sent.
							ATTConfigPBX.FreeSwitchGateway fsGateway = GetFSGatewayByGuid(a_guid);
							if (fsGateway == null)
							{
								return;
							}
							List<QueueCallingData> oldCallingData;
							// Old entries are removed first, and every queue they served is
							// recorded so its list is sent again even if the gateway no longer
							// serves it; empty queue IDs are skipped.
							if (m_queueCallingNumbers.TryRemove(a_guid, out oldCallingData))
							{
								foreach (QueueCallingData oldEntry in oldCallingData)
								{
									if (!changedQueues.Contains(new ValueTuple<Guid, Guid>(oldEntry.QueueID, oldEntry.ContainerID)) && oldEntry.QueueID != Guid.Empty)
									{
										changedQueues.Add(new ValueTuple<Guid, Guid>(oldEntry.QueueID, oldEntry.ContainerID));
									}
								}
							}
							// A MODIFY_UNKNOWN on a disabled gateway drops its entries and yields
							// only a gateway-removed event, with no queue updates; a plain MODIFY
							// on a disabled gateway goes to the next check instead.
							if (a_nReason == ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_UNKNOWN_ && !fsGateway.Enabled)
							{
								removedGatewayGuid = a_guid.Guid;
								gatewayDisabled = true;
								break;
							}
							// The gateway's old entries stay removed, and the queues it used to
							// serve get their remaining numbers below.
							if (!fsGateway.IsCallCenterPermitted || !fsGateway.Enabled)
							{
								break;
							}
							// Without a number-format service, the raw CallingNumber is kept
							// instead of the E164 form.
							CnoServiceClass gatewayCnoService = null;
							if (!TryGetCnoServiceClass(fsGateway.DialParamGuid, out gatewayCnoService))
							{
								gatewayCnoService = null;
							}
							List<QueueCallingData> newCallingData = new List<QueueCallingData>();
							// Entries with an empty queue ID are unassigned numbers and get no map
							// data; RemoveQueuesFromSipGateways writes entries in that form.
							foreach (ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry callCenterDialInEntry in fsGateway.CallCenterDialInEntries)
							{
								if (callCenterDialInEntry.QueueID != Guid.Empty)
								{
									string callingNumber = callCenterDialInEntry.CallingNumber;
									if (gatewayCnoService != null)
									{
										callingNumber = gatewayCnoService.DisplayToDisplayFmt(callCenterDialInEntry.CallingNumber, enumCallNumberFormat.E164);
									}
									if (!changedQueues.Contains(new ValueTuple<Guid, Guid>(callCenterDialInEntry.QueueID, callCenterDialInEntry.ContainerID)))
									{
										changedQueues.Add(new ValueTuple<Guid, Guid>(callCenterDialInEntry.QueueID, callCenterDialInEntry.ContainerID));
									}
									newCallingData.Add(new QueueCallingData(callCenterDialInEntry.QueueID, callCenterDialInEntry.ContainerID, fsGateway.Guid, callingNumber, callCenterDialInEntry.Comment));
								}
							}
							// Puts the freshly built list in place of the one removed above, while
							// still inside the lock.
							m_queueCallingNumbers.TryAdd(fsGateway.Guid, newCallingData);
							break;
						}
						// Removing a gateway yields an update for each queue it served, followed
						// by a gateway-removed event.
						case ATTConfigChangeReason.__ATTL_CHANGE_REASON_REMOVE_:
						{
							removedGatewayGuid = a_guid.Guid;
							List<QueueCallingData> removedCallingData;
							if (m_queueCallingNumbers.TryRemove(a_guid, out removedCallingData) && removedCallingData.Count > 0)
							{
								foreach (QueueCallingData removedEntry in removedCallingData)
								{
									if (!changedQueues.Contains(new ValueTuple<Guid, Guid>(removedEntry.QueueID, removedEntry.ContainerID)))
									{
										changedQueues.Add(new ValueTuple<Guid, Guid>(removedEntry.QueueID, removedEntry.ContainerID));
									}
								}
							}
							break;
						}
						}
						// Each event carries every number left for that queue ID across all
						// gateways, matched on queue ID only. Example: queue Q is served by
						// gateways A and B; when A is removed, Q's event lists only B's numbers,
						// and a queue that lost its last number gets an event with no data.
						if (!gatewayDisabled)
						{
							foreach (ValueTuple<Guid, Guid> changedQueue in changedQueues)
							{
								CCQueueCallingNumberUpdateEvtArgs evt = new CCQueueCallingNumberUpdateEvtArgs(changedQueue.Item1, changedQueue.Item2);
								m_queueCallingNumbers.Values.ForEach(delegate(List<QueueCallingData> x)
								{
									x.ForEach(delegate(QueueCallingData y)
									{
										if (y.QueueID == changedQueue.Item1)
										{
											evt.AddCallingData(new ValueTuple<string, string>(y.CallingNumber, y.Comment));
										}
									});
								});
								events.Add(evt);
							}
						}
						// The removed event is appended after the queue updates, so subscribers
						// see it last.
						if (!removedGatewayGuid.Equals(Guid.Empty))
						{
							events.Add(new CCQueueGatewayRemovedEvtArgs(removedGatewayGuid));
						}
					}
					FireQueueEvents(events);
				}
				else if (a_objectType == ATTConfigObject.__ATTL_OBJECT_VIRTUAL_LINE_)
				{
					// MODIFY refreshes the cache for each inbound destination line that belongs to
					// a known call-center user; other lines and unknown users are skipped.
					if (a_nReason == ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_)
					{
						ArrayList virtualLines = m_telephonyConfig.VirtualLineManager.Query(ATTVirtualLineQueryParam.__ATTL_VIRTUAL_LINE_QUERY_PARAM_ID_, a_guid.ToString());
						if (virtualLines == null)
						{
							return;
						}
						foreach (object virtualLine in virtualLines)
						{
							ATTVirtualLineObjectSerial virtualLineSerial = virtualLine as ATTVirtualLineObjectSerial;
							if (virtualLineSerial == null || virtualLineSerial.VirtualLineType != enumVirtualLineType.__ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_)
							{
								continue;
							}
							CCUser user;
							if ((user = CallCenterData.Instance.GetUser(virtualLineSerial.ParentGuid)) == null)
							{
								continue;
							}
							string lineAddressFromPbxLine;
							// The cache is keyed by the user's Guid; a changed line replaces the
							// cached entry and the user keeps a device.
							if (!string.IsNullOrEmpty(lineAddressFromPbxLine = GetAgentLineAddressFromPbxLine(virtualLineSerial.PrimaryLine)))
							{
								m_agentLineCache[virtualLineSerial.ParentGuid] = new ValueTuple<string, bool>(lineAddressFromPbxLine, true);
								user.SetHasAnyDevice(true);
							}
						}
						return;
					}
					// REMOVE needs the deleted object, since the line can no longer be queried.
					if (a_nReason == ATTConfigChangeReason.__ATTL_CHANGE_REASON_REMOVE_ && a_deletedObject != null)
					{
						ATTVirtualLineObjectSerial deletedLine;
						if ((deletedLine = (a_deletedObject as ATTVirtualLineObjectSerial)) == null)
						{
							return;
						}
						if (deletedLine.VirtualLineType != enumVirtualLineType.__ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_)
						{
							return;
						}
						ValueTuple<string, bool> cachedNumber;
						// An agent is only signed out if its line was cached; the cache key is the
						// user's Guid, matching the key used when adding.
						if (m_agentLineCache.TryRemove(deletedLine.ParentGuid, out cachedNumber))
						{
							CallCenterData.Instance.SetAgentState(deletedLine.ParentGuid, ATCallCenterAgentSimpleState.LoggedOut, ATCallCenterAgentChangeStateCause.__ENUM_ATCALLCENTER_AGENT_STATE_CHANGE_CAUSE_OFFICE);
						}
					}
				}
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "EvtOnConfigChange", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 238);
			}
		}

		/// <summary>
		/// The list is captured by the queued action, so callers must not change it afterwards;
		/// handlers get the events one by one in list order.
		/// </summary>
		private void FireQueueEvents(List<CCQueueEvtArgs> a_evts)
		{
			if (a_evts == null || a_evts.Count == 0)
			{
				return;
			}
			try
			{
				m_eventQueue.EnqueueAction(delegate
				{
					a_evts.ForEach(delegate(CCQueueEvtArgs evt)
					{
						// The event field is read when the action runs, not when it is queued.
						ATCSServices.SaveInvoke<CCQueueEvtArgs>(this.OnQueueCallingNumberChanged, this, evt);
					});
				});
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "FireQueueEvents", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 258);
			}
		}

		/// <summary>
		/// Creates the telephony service used for number formatting, registers the two config event
		/// types, then seeds the map with one list per gateway that is enabled and permitted for
		/// call center; other gateways get no entry.
		/// </summary>
		private void InitTelephonyConfig()
		{
			m_telephonyService = new ATTService(ATObjectFactory.Instance.ServerObjects);
			m_telephonyConfig.RegisterEvents(new ATTConfigObject[]
			{
				ATTConfigObject.__ATTL_OBJECT_SIPGW_
			});
			m_telephonyConfig.RegisterEvents(new ATTConfigObject[]
			{
				ATTConfigObject.__ATTL_OBJECT_VIRTUAL_LINE_
			});
			List<ATTConfigPBX.FreeSwitchGateway> sipGateways = GetSipGateways(true);
			if (sipGateways == null || sipGateways.Count == 0)
			{
				return;
			}
			foreach (ATTConfigPBX.FreeSwitchGateway fsGateway in sipGateways)
			{
				if (fsGateway.Enabled && fsGateway.IsCallCenterPermitted)
				{
					CnoServiceClass gatewayCnoService = null;
					if (!TryGetCnoServiceClass(fsGateway.DialParamGuid, out gatewayCnoService))
					{
						gatewayCnoService = null;
					}
					List<QueueCallingData> callingData = new List<QueueCallingData>();
					foreach (ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry callCenterDialInEntry in fsGateway.CallCenterDialInEntries)
					{
						if (callCenterDialInEntry.QueueID != Guid.Empty)
						{
							string callingNumber = callCenterDialInEntry.CallingNumber;
							if (gatewayCnoService != null)
							{
								callingNumber = gatewayCnoService.DisplayToDisplayFmt(callCenterDialInEntry.CallingNumber, enumCallNumberFormat.E164);
							}
							callingData.Add(new QueueCallingData(callCenterDialInEntry.QueueID, callCenterDialInEntry.ContainerID, fsGateway.Guid, callingNumber, callCenterDialInEntry.Comment));
						}
					}
					// TryAdd keeps any entry that already exists for the same gateway Guid.
					m_queueCallingNumbers.TryAdd(fsGateway.Guid, callingData);
				}
			}
		}

		/// <summary>
		/// Returns null rather than an empty list when there is no PBX manager, no gateway, or the
		/// query or cast fails.
		/// </summary>
		private List<ATTConfigPBX.FreeSwitchGateway> GetSipGateways(bool a_resetCache = false)
		{
			List<ATTConfigPBX.FreeSwitchGateway> result = null;
			IATTPBXManager pbxManager = m_telephonyConfig.PBXManager;
			if (pbxManager != null)
			{
				// The token is popped in finally, so a failing query does not leave it pushed.
				ATAuthenticationServices.PushSystemToken();
				try
				{
					ArrayList pbxObjects = pbxManager.Query(ATTPBXQueryParam.__ATTL_PBX_QUERY_PARAM_PBX_TYPE_, ATTPBXType.__ATTL_PBX_TYPE_FREESWITCH_GATEWAY_.ToString());
					if (pbxObjects != null && pbxObjects.Count > 0)
					{
						result = (from x in pbxObjects.Cast<ATTPBXObjectSerial>()
						select new ATTConfigPBX.FreeSwitchGateway(x)).ToList<ATTConfigPBX.FreeSwitchGateway>();
					}
				}
				catch (Exception a_e)
				{
					Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "GetSipGateways", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 324);
				}
				finally
				{
					ATAuthenticationServices.PopAuthenticationToken();
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null for an empty Guid, a missing PBX manager, a failed query, no match, or a
		/// PBX object of another type; only the first result is checked.
		/// </summary>
		private ATTConfigPBX.FreeSwitchGateway GetFSGatewayByGuid(ATGuid a_guid)
		{
			if (a_guid.IsEmptyGuid)
			{
				return null;
			}
			IATTPBXManager pbxManager = m_telephonyConfig.PBXManager;
			if (pbxManager != null)
			{
				ArrayList pbxObjects = null;
				ATAuthenticationServices.PushSystemToken();
				try
				{
					pbxObjects = pbxManager.Query(ATTPBXQueryParam.__ATTL_PBX_QUERY_PARAM_ID_, a_guid.ToString());
				}
				catch (Exception a_e)
				{
					Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "GetFSGatewayByGuid", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 352);
				}
				finally
				{
					ATAuthenticationServices.PopAuthenticationToken();
				}
				if (pbxObjects != null && pbxObjects.Count > 0)
				{
					ATTPBXObjectSerial pbxObject;
					if ((pbxObject = (pbxObjects[0] as ATTPBXObjectSerial)) != null && pbxObject.PBXType == ATTPBXType.__ATTL_PBX_TYPE_FREESWITCH_GATEWAY_)
					{
						return new ATTConfigPBX.FreeSwitchGateway(pbxObject);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the gateway back through Modify; failures are only logged, so callers cannot tell
		/// whether the write took place.
		/// </summary>
		private void SetFsGatewayData(ATTConfigPBX.FreeSwitchGateway a_sipGw)
		{
			if (a_sipGw == null)
			{
				return;
			}
			IATTPBXManager pbxManager = m_telephonyConfig.PBXManager;
			if (pbxManager == null)
			{
				return;
			}
			ATAuthenticationServices.PushSystemToken();
			try
			{
				ATTPBXObjectSerial serial = a_sipGw.Detach();
				pbxManager.Modify(ref serial);
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "SetFsGatewayData", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 392);
			}
			finally
			{
				ATAuthenticationServices.PopAuthenticationToken();
			}
		}

		/// <summary>
		/// Unassigns a container's dial-in entries on every gateway and saves each gateway that
		/// changed. A null or empty queue list means all queues of the container. Example:
		/// container C, queues [Q1]; entries (C,Q1), (C,Q2), (D,Q1) become (empty,empty), (C,Q2),
		/// (D,Q1), keeping the number and comment, and only that gateway is written.
		/// </summary>
		internal void RemoveQueuesFromSipGateways(Guid a_container, List<Guid> a_queues)
		{
			// An empty container Guid does nothing, so empty IDs can never be matched below.
			if (a_container.Equals(Guid.Empty))
			{
				return;
			}
			bool removeAllContainerQueues = a_queues == null || a_queues.Count == 0;
			try
			{
				// Gateways are read fresh from the PBX; the in-memory map is not changed here.
				List<ATTConfigPBX.FreeSwitchGateway> sipGateways = this.GetSipGateways(false);
				if (sipGateways == null || sipGateways.Count == 0)
				{
					return;
				}
				sipGateways.ForEach(delegate(ATTConfigPBX.FreeSwitchGateway x)
				{
					List<ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry> callCenterDialInEntries = x.CallCenterDialInEntries;
					if (callCenterDialInEntries == null || callCenterDialInEntries.Count == 0)
					{
						return;
					}
					bool updated = false;
					List<ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry> newCallCenterDialInEntries = new List<ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry>();
					callCenterDialInEntries.ForEach(delegate(ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry y)
					{
						if (y.ContainerID.Equals(Guid.Empty) || y.QueueID.Equals(Guid.Empty) || y.ContainerID != a_container)
						{
							newCallCenterDialInEntries.Add(y);
							return;
						}
						if (a_container == y.ContainerID && (removeAllContainerQueues || a_queues.Contains(y.QueueID)))
						{
							newCallCenterDialInEntries.Add(new ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry(Guid.Empty, Guid.Empty, y.CallingNumber, y.Comment));
							updated = true;
							return;
						}
						newCallCenterDialInEntries.Add(y);
					});
					if (updated)
					{
						x.CallCenterDialInEntries = newCallCenterDialInEntries;
						this.SetFsGatewayData(x);
					}
				});
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "RemoveQueuesFromSipGateways", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 462);
			}
		}

		/// <summary>
		/// Throws on an empty Guid. Matches on queue ID only, across all gateways, and returns null
		/// rather than an empty list when nothing matches.
		/// </summary>
		public List<QueueCallingData> GetQueueCallingNumber(Guid a_queueID)
		{
			if (a_queueID.Equals(Guid.Empty))
			{
				throw new ArgumentException("'a_queueID' may not be empty!");
			}
			List<QueueCallingData> res = new List<QueueCallingData>();
			m_queueCallingNumbers.Values.ForEach(delegate(List<QueueCallingData> x)
			{
				x.ForEach(delegate(QueueCallingData y)
				{
					if (y.QueueID == a_queueID)
					{
						res.Add(y);
					}
				});
			});
			if (res.Count == 0)
			{
				Log.Module.WARNING(() => string.Format("For the id '{0}' no queue with calling number found!", a_queueID), ATLogLevel.WARNING, "GetQueueCallingNumber", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 489);
				return null;
			}
			return res;
		}

		/// <summary>
		/// Example: a known gateway with an empty a_dest returns true with its name and an empty
		/// a_formattedDest; a non-empty a_dest also needs the number-format service for the
		/// gateway's dial parameters, otherwise the result is false with a_gwName still null.
		/// </summary>
		internal bool TryGetSipGwData(Guid a_id, string a_dest, out string a_gwName, out string a_formattedDest)
		{
			a_gwName = null;
			a_formattedDest = "";
			if (a_id.Equals(Guid.Empty))
			{
				return false;
			}
			try
			{
				ATTConfigPBX.FreeSwitchGateway fsGateway = GetFSGatewayByGuid(new ATGuid(a_id));
				if (fsGateway == null)
				{
					return false;
				}
				CnoServiceClass cnoService = null;
				if (!string.IsNullOrEmpty(a_dest))
				{
					if (!TryGetCnoServiceClass(fsGateway.DialParamGuid, out cnoService))
					{
						return false;
					}
					ATTCallNumber attCallNumber = new ATTCallNumber(a_dest, cnoService);
					a_formattedDest = attCallNumber.GetDialableNumber();
				}
				// The name is set last, so every false return leaves a_gwName null.
				a_gwName = fsGateway.GatewayName;
				return true;
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex, null, ATLogLevel.ERROR, "TryGetSipGwData", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 539);
			}
			return false;
		}

		/// <summary>
		/// An empty Guid returns false without calling the service; an exception is logged and also
		/// gives false.
		/// </summary>
		public bool TryGetCnoServiceClass(ATGuid a_guid, out CnoServiceClass a_cno)
		{
			a_cno = null;
			if (a_guid == ATGuid.Empty)
			{
				return false;
			}
			try
			{
				a_cno = m_telephonyService.GetCnoService(a_guid);
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex, null, ATLogLevel.ERROR, "TryGetCnoServiceClass", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 559);
			}
			return a_cno != null;
		}

		/// <summary>
		/// Only phone-number changes are acted on; invalid args throw into this method's own catch
		/// and are only logged.
		/// </summary>
		private void EvtOnUserMasterDataChanged(object a_sender, ATOnUserMasterdataChangedEventArgs a_args)
		{
			try
			{
				if (a_args == null)
				{
					throw new ArgumentNullException("a_args");
				}
				if (a_args.User == ATGuid.Empty)
				{
					throw new ArgumentException("a_args.User");
				}
				if (a_args.Changed == ATOnUserMasterdataChangedEventArgs.EnChanged.__ENUM_USER_CHANGED_PHONE_NUMBER)
				{
					Services.UserManager.UserGetOfficeNumber(a_args.User);
					new ATUri(Services.UserManager.UserGetXmppAddress(a_args.User, ATUserIncludeFlag.BusinessAddress | ATUserIncludeFlag.PersonalAddress | ATUserIncludeFlag.HomeAddress, true), ATUri.UriKind.XMPP);
					this.GetSipGateways(false);
				}
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "EvtOnUserMasterDataChanged", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 594);
			}
		}

		/// <summary>
		/// Returns true with an empty number and no device when the user has no inbound destination
		/// line; returns false with a message for an empty Guid, a missing manager, an empty line
		/// address or an exception. Found addresses are cached with the device flag true.
		/// </summary>
		internal bool TryGetAgentLineAddress(ATGuid a_userGuid, out string a_number, out bool a_hasAnyDeviceLine, out string a_errorMessage)
		{
			a_number = "";
			a_hasAnyDeviceLine = false;
			a_errorMessage = "";
			if (a_userGuid.Equals(ATGuid.Empty))
			{
				a_errorMessage = "a_userGuid may not be empty!";
				return false;
			}
			ValueTuple<string, bool> cachedNumber;
			// A lookup here uses the user Guid, the key entries are added with, not the virtual line's
			// Guid.
			if (m_agentLineCache.TryGetValue(a_userGuid, out cachedNumber))
			{
				a_hasAnyDeviceLine = cachedNumber.Item2;
				a_number = cachedNumber.Item1;
				return true;
			}
			IATTVirtualLineManager virtualLineManager = m_telephonyConfig.VirtualLineManager;
			if (virtualLineManager == null)
			{
				a_errorMessage = "VirtualLineManager may not be null!";
				return false;
			}
			try
			{
				ATTVirtualLineObjectSerial inboundLine = null;
				// Takes the first inbound destination line among the user's virtual lines;
				// inboundLine is reset to null for each line that doesn't match.
				foreach (object configObjectSerial in virtualLineManager.Query(ATTVirtualLineQueryParam.__ATTL_VIRTUAL_LINE_QUERY_PARAM_PARENT_ID_, a_userGuid.ToString()))
				{
					inboundLine = (configObjectSerial as ATTVirtualLineObjectSerial);
					if (inboundLine.VirtualLineType == enumVirtualLineType.__ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_)
					{
						break;
					}
					inboundLine = null;
				}
				if (inboundLine == null)
				{
					return true;
				}
				string lineAddress;
				if (!string.IsNullOrEmpty(lineAddress = GetAgentLineAddressFromPbxLine(inboundLine.PrimaryLine)))
				{
					// TryAdd keeps a value already cached by a config event for the same user.
					m_agentLineCache.TryAdd(a_userGuid, new ValueTuple<string, bool>(lineAddress, true));
					a_number = lineAddress;
					a_hasAnyDeviceLine = true;
					return true;
				}
				Log.Module.ERROR("lineAddress is null or empty!", null, ATLogLevel.ERROR, "TryGetAgentLineAddress", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 656);
				a_errorMessage = "lineAddress is null or empty!";
				return false;
			}
			catch (Exception a_e)
			{
				Log.Module.ERROR(() => a_e, ATLogLevel.ERROR, "TryGetAgentLineAddress", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 663);
			}
			a_errorMessage = "Error occurred";
			return false;
		}

		/// <summary>
		/// Returns null if the manager is missing or the lookup fails; exactly one line must match.
		/// </summary>
		private string GetAgentLineAddressFromPbxLine(ATGuid a_pbxLineGuid)
		{
			IATTPBXLineManager pbxLineManager = m_telephonyConfig.PBXLineManager;
			if (pbxLineManager == null)
			{
				Log.Module.ERROR(() => "PBXLineManager may not be null!", ATLogLevel.ERROR, "GetAgentLineAddressFromPbxLine", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 676);
				return null;
			}
			string pbxLineAddress = null;
			ATAuthenticationServices.PushSystemToken();
			try
			{
				ArrayList pbxLines = pbxLineManager.Query(ATTPBXLineQueryParam.__ATTL_PBX_LINE_QUERY_PARAM_ID_, a_pbxLineGuid.ToString());
				if (pbxLines.Count != 1)
				{
					throw new ApplicationException("Invalid PBX line count!");
				}
				ATTPBXLineObjectSerial pbxLine;
				if ((pbxLine = (pbxLines[0] as ATTPBXLineObjectSerial)) == null)
				{
					throw new ApplicationException("PBX line type error!");
				}
				// Only parentheses and hyphens are removed: "+1 (555) 123-4567" becomes "+1 555
				// 1234567", spaces kept.
				pbxLineAddress = pbxLine.LineAddress.Replace("(", "").Replace(")", "").Replace("-", "");
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(ex, null, ATLogLevel.ERROR, "GetAgentLineAddressFromPbxLine", "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\CallCenterModule\\Server\\CallCenter\\CallCenter.cs", 697);
			}
			finally
			{
				ATAuthenticationServices.PopAuthenticationToken();
			}
			return pbxLineAddress;
		}

		/// <summary>
		/// Created in InitTelephonyConfig, disposed and set to null in Deinit.
		/// </summary>
		private ATTService m_telephonyService;

		/// <summary>
		/// Supplies the PBX, PBX-line and virtual-line managers; the event registrations made in
		/// InitTelephonyConfig are removed in Deinit.
		/// </summary>
		private readonly ATTConfigManager m_telephonyConfig = new ATTConfigManager(false);

		/// <summary>
		/// User Guid to (line address, has device). Filled by TryGetAgentLineAddress and by
		/// virtual-line MODIFY events, and emptied per user when their inbound line is removed.
		/// </summary>
		private readonly ConcurrentDictionary<ATGuid, ValueTuple<string, bool>> m_agentLineCache = new ConcurrentDictionary<ATGuid, ValueTuple<string, bool>>();

		/// <summary>
		/// Serializes the gateway branch of the config handler; other readers use the concurrent
		/// map without it.
		/// </summary>
		private object m_syncRoot = new object();

		/// <summary>
		/// Gateway Guid to the calling data of its dial-in entries that have a queue ID; lists are
		/// replaced as a whole and never changed after insertion.
		/// </summary>
		private readonly ConcurrentDictionary<ATGuid, List<QueueCallingData>> m_queueCallingNumbers = new ConcurrentDictionary<ATGuid, List<QueueCallingData>>();

		/// <summary>
		/// Runs queued event actions away from the config-change thread.
		/// </summary>
		private readonly ATTaskQueueEx m_eventQueue = new ATTaskQueueEx(null);

		/// <summary>
		/// Lazy with its default thread-safe mode, so concurrent first calls to Instance share one
		/// object.
		/// </summary>
		private static readonly Lazy<CallCenter> m_callCenter = new Lazy<CallCenter>(() => new CallCenter());
	}
}
