// Stand-in for the host server's telephony configuration, number formatting and directory look-ups: not the host's code.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony;

namespace CALBEREL.Atlas.Telephony
{
    public enum enumCallNumberFormat
    {
        E164,
        E164_WithPlus
    }

    /// <summary>
    /// Number service of a dial-parameter set: formats numbers to E.164 from its country and
    /// area code ("+" or "00" international, "0" national, anything else local).
    /// </summary>
    public class CnoServiceClass
    {
        private readonly int m_maxInternalLength;

        public CnoServiceClass(Guid a_guid, string a_countryCode, string a_areaCode, int a_maxInternalLength = 4)
        {
            Guid = a_guid;
            CountryCode = (a_countryCode ?? "").TrimStart('+', '0');
            AreaCode = (a_areaCode ?? "").TrimStart('0');
            m_maxInternalLength = a_maxInternalLength;
        }

        public Guid Guid { get; private set; }
        public string CountryCode { get; private set; }
        public string AreaCode { get; private set; }

        public string DisplayToDisplayFmt(string a_number, enumCallNumberFormat a_format)
        {
            string e164 = ToE164(a_number);
            return a_format == enumCallNumberFormat.E164_WithPlus && e164.Length > 0 ? "+" + e164 : e164;
        }

        /// <summary>False for an internal extension: a short number without "+" or leading "0".</summary>
        public bool IsExternal(string a_number)
        {
            string number = (a_number ?? "").Trim();
            string digits = Digits(number);
            return number.StartsWith("+") || digits.StartsWith("0") || digits.Length > m_maxInternalLength;
        }

        internal string ToE164(string a_number)
        {
            string number = (a_number ?? "").Trim();
            string digits = Digits(number);
            if (digits.Length == 0 || number.StartsWith("+"))
            {
                return digits;
            }
            if (digits.StartsWith("00"))
            {
                return digits.Substring(2);
            }
            if (digits.StartsWith("0"))
            {
                return CountryCode + digits.Substring(1);
            }
            return CountryCode + AreaCode + digits;
        }

        private static string Digits(string a_number)
        {
            return new string(a_number.Where(char.IsDigit).ToArray());
        }
    }

    public class ATTCallNumber
    {
        public ATTCallNumber(string a_number, CnoServiceClass a_cno)
        {
            Number = a_number;
            CnoService = a_cno;
        }

        internal string Number { get; private set; }
        internal CnoServiceClass CnoService { get; private set; }

        /// <summary>The number as a gateway dials it: E.164 with "+".</summary>
        public string GetDialableNumber()
        {
            return CnoService == null ? Number : CnoService.DisplayToDisplayFmt(Number, enumCallNumberFormat.E164_WithPlus);
        }
    }
}

namespace CALBEREL.Atlas.Telephony.Config
{
    #region Enums and objects

    public enum ATTConfigObject
    {
        __ATTL_OBJECT_SIPGW_,
        __ATTL_OBJECT_VIRTUAL_LINE_
    }

    public enum ATTConfigChangeReason
    {
        __ATTL_CHANGE_REASON_MODIFY_,
        __ATTL_CHANGE_REASON_MODIFY_UNKNOWN_,
        __ATTL_CHANGE_REASON_REMOVE_
    }

    public enum ATTPBXQueryParam
    {
        __ATTL_PBX_QUERY_PARAM_ID_,
        __ATTL_PBX_QUERY_PARAM_PBX_TYPE_
    }

    public enum ATTPBXLineQueryParam
    {
        __ATTL_PBX_LINE_QUERY_PARAM_ID_
    }

    public enum ATTVirtualLineQueryParam
    {
        __ATTL_VIRTUAL_LINE_QUERY_PARAM_ID_,
        __ATTL_VIRTUAL_LINE_QUERY_PARAM_PARENT_ID_
    }

    public enum ATTPBXType
    {
        __ATTL_PBX_TYPE_FREESWITCH_GATEWAY_
    }

    public enum enumVirtualLineType
    {
        __ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_
    }

    /// <summary>Details of a change; passed through only.</summary>
    public class ATTConfigObjectChange
    {
    }

    public delegate void ATTConfigChangeHandler(ATTConfigObject a_objectType, ATGuid a_guid, ATTConfigChangeReason a_reason, ATTConfigObjectChange a_change, ATTConfigObjectSerial a_deletedObject);

    public abstract class ATTConfigObjectSerial
    {
        public ATGuid Guid { get; set; } = ATGuid.Empty;

        internal virtual ATTConfigObjectSerial Copy()
        {
            return (ATTConfigObjectSerial)MemberwiseClone();
        }
    }

    /// <summary>A PBX; a FreeSWITCH gateway's data is read and written through <see cref="ATTConfigPBX.FreeSwitchGateway"/>.</summary>
    public class ATTPBXObjectSerial : ATTConfigObjectSerial
    {
        public ATTPBXType PBXType { get; set; }
        internal string Name;
        internal bool Enabled;
        internal bool IsCallCenterPermitted;
        internal ATGuid DialParamGuid = ATGuid.Empty;
        internal List<ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry> DialInEntries = new List<ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry>();

        internal override ATTConfigObjectSerial Copy()
        {
            ATTPBXObjectSerial copy = (ATTPBXObjectSerial)MemberwiseClone();
            copy.DialInEntries = DialInEntries?.ToList();
            return copy;
        }
    }

    public class ATTPBXLineObjectSerial : ATTConfigObjectSerial
    {
        public string LineAddress { get; set; }
    }

    public class ATTVirtualLineObjectSerial : ATTConfigObjectSerial
    {
        public enumVirtualLineType VirtualLineType { get; set; }
        /// <summary>The user.</summary>
        public ATGuid ParentGuid { get; set; } = ATGuid.Empty;
        /// <summary>The PBX line.</summary>
        public ATGuid PrimaryLine { get; set; } = ATGuid.Empty;
    }

    public static class ATTConfigPBX
    {
        /// <summary>A SIP gateway: a working copy of a PBX object; <see cref="Detach"/> gives it back for writing.</summary>
        public class FreeSwitchGateway
        {
            private readonly ATTPBXObjectSerial m_serial;

            public FreeSwitchGateway(ATTPBXObjectSerial a_serial)
            {
                m_serial = (ATTPBXObjectSerial)a_serial.Copy();
                m_serial.PBXType = ATTPBXType.__ATTL_PBX_TYPE_FREESWITCH_GATEWAY_;
            }

            public ATGuid Guid
            {
                get { return m_serial.Guid; }
            }

            public string GatewayName
            {
                get { return m_serial.Name; }
                set { m_serial.Name = value; }
            }

            public bool Enabled
            {
                get { return m_serial.Enabled; }
                set { m_serial.Enabled = value; }
            }

            public bool IsCallCenterPermitted
            {
                get { return m_serial.IsCallCenterPermitted; }
                set { m_serial.IsCallCenterPermitted = value; }
            }

            public ATGuid DialParamGuid
            {
                get { return m_serial.DialParamGuid; }
                set { m_serial.DialParamGuid = value; }
            }

            public List<CallCenterDialInEntry> CallCenterDialInEntries
            {
                get { return m_serial.DialInEntries; }
                set { m_serial.DialInEntries = value; }
            }

            public ATTPBXObjectSerial Detach()
            {
                return (ATTPBXObjectSerial)m_serial.Copy();
            }

            /// <summary>A dial-in number of the gateway and the queue it leads to.</summary>
            public class CallCenterDialInEntry
            {
                public CallCenterDialInEntry(Guid a_queueId, Guid a_containerId, string a_callingNumber, string a_comment)
                {
                    QueueID = a_queueId;
                    ContainerID = a_containerId;
                    CallingNumber = a_callingNumber;
                    Comment = a_comment;
                }

                public Guid QueueID { get; private set; }
                public Guid ContainerID { get; private set; }
                public string CallingNumber { get; private set; }
                public string Comment { get; private set; }
            }
        }
    }

    #endregion

    #region Managers

    public interface IATTPBXManager
    {
        ArrayList Query(ATTPBXQueryParam a_param, string a_value);
        void Modify(ref ATTPBXObjectSerial a_object);
    }

    public interface IATTPBXLineManager
    {
        ArrayList Query(ATTPBXLineQueryParam a_param, string a_value);
    }

    public interface IATTVirtualLineManager
    {
        ArrayList Query(ATTVirtualLineQueryParam a_param, string a_value);
    }

    /// <summary>The in-memory telephony configuration shared by all managers; queries return copies.</summary>
    internal sealed class ATTConfigStore : IATTPBXManager, IATTPBXLineManager, IATTVirtualLineManager
    {
        internal static readonly ATTConfigStore Instance = new ATTConfigStore();
        internal readonly ConcurrentDictionary<ATGuid, ATTConfigObjectSerial> Objects = new ConcurrentDictionary<ATGuid, ATTConfigObjectSerial>();

        public ArrayList Query(ATTPBXQueryParam a_param, string a_value)
        {
            return Find<ATTPBXObjectSerial>(x => a_param == ATTPBXQueryParam.__ATTL_PBX_QUERY_PARAM_ID_ ? Same(x.Guid, a_value) : x.PBXType.ToString() == a_value);
        }

        public ArrayList Query(ATTPBXLineQueryParam a_param, string a_value)
        {
            return Find<ATTPBXLineObjectSerial>(x => Same(x.Guid, a_value));
        }

        public ArrayList Query(ATTVirtualLineQueryParam a_param, string a_value)
        {
            return Find<ATTVirtualLineObjectSerial>(x => Same(a_param == ATTVirtualLineQueryParam.__ATTL_VIRTUAL_LINE_QUERY_PARAM_ID_ ? x.Guid : x.ParentGuid, a_value));
        }

        /// <summary>Stores the object and reports the change as the host does after a save.</summary>
        public void Modify(ref ATTPBXObjectSerial a_object)
        {
            Objects[a_object.Guid] = a_object.Copy();
            ATTConfigManager.Raise(ATTConfigObject.__ATTL_OBJECT_SIPGW_, a_object.Guid, ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_, null);
        }

        private ArrayList Find<T>(Func<T, bool> a_match) where T : ATTConfigObjectSerial
        {
            return new ArrayList(Objects.Values.OfType<T>().Where(a_match).Select(x => x.Copy()).ToList());
        }

        private static bool Same(ATGuid a_guid, string a_value)
        {
            return Guid.TryParse(a_value, out Guid guid) && a_guid != null && a_guid.Guid == guid;
        }
    }

    /// <summary>
    /// Telephony configuration access. All instances share one in-memory configuration; the
    /// static change methods are the administrator's saves and raise <see cref="OnConfigChange"/>
    /// on every instance registered for that object type.
    /// </summary>
    public class ATTConfigManager
    {
        private static readonly List<ATTConfigManager> m_managers = new List<ATTConfigManager>();
        private readonly HashSet<ATTConfigObject> m_registered = new HashSet<ATTConfigObject>();

        public ATTConfigManager(bool a_flag)
        {
            lock (m_managers)
            {
                m_managers.Add(this);
            }
        }

        public event ATTConfigChangeHandler OnConfigChange;

        public IATTPBXManager PBXManager
        {
            get { return ATTConfigStore.Instance; }
        }

        public IATTPBXLineManager PBXLineManager
        {
            get { return ATTConfigStore.Instance; }
        }

        public IATTVirtualLineManager VirtualLineManager
        {
            get { return ATTConfigStore.Instance; }
        }

        public void RegisterEvents(ATTConfigObject[] a_objects)
        {
            lock (m_registered)
            {
                m_registered.UnionWith(a_objects);
            }
        }

        public void UnregisterAllEvents()
        {
            lock (m_registered)
            {
                m_registered.Clear();
            }
        }

        #region Administrator's changes

        /// <summary>Adds or changes a gateway. Reason MODIFY_UNKNOWN with Enabled false reports a disabled gateway.</summary>
        public static void ChangeGateway(ATTConfigPBX.FreeSwitchGateway a_gateway, ATTConfigChangeReason a_reason = ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_)
        {
            ATTPBXObjectSerial serial = a_gateway.Detach();
            ATTConfigStore.Instance.Objects[serial.Guid] = serial;
            Raise(ATTConfigObject.__ATTL_OBJECT_SIPGW_, serial.Guid, a_reason, null);
        }

        public static void RemoveGateway(ATGuid a_guid)
        {
            if (ATTConfigStore.Instance.Objects.TryRemove(a_guid, out ATTConfigObjectSerial removed))
            {
                Raise(ATTConfigObject.__ATTL_OBJECT_SIPGW_, a_guid, ATTConfigChangeReason.__ATTL_CHANGE_REASON_REMOVE_, removed);
            }
        }

        /// <summary>Adds or changes a PBX line (no event: the module registers for none).</summary>
        public static void ChangePBXLine(ATTPBXLineObjectSerial a_line)
        {
            ATTConfigStore.Instance.Objects[a_line.Guid] = a_line.Copy();
        }

        public static void ChangeVirtualLine(ATTVirtualLineObjectSerial a_line)
        {
            ATTConfigStore.Instance.Objects[a_line.Guid] = a_line.Copy();
            Raise(ATTConfigObject.__ATTL_OBJECT_VIRTUAL_LINE_, a_line.Guid, ATTConfigChangeReason.__ATTL_CHANGE_REASON_MODIFY_, null);
        }

        public static void RemoveVirtualLine(ATGuid a_guid)
        {
            if (ATTConfigStore.Instance.Objects.TryRemove(a_guid, out ATTConfigObjectSerial removed))
            {
                Raise(ATTConfigObject.__ATTL_OBJECT_VIRTUAL_LINE_, a_guid, ATTConfigChangeReason.__ATTL_CHANGE_REASON_REMOVE_, removed);
            }
        }

        #endregion

        internal static void Raise(ATTConfigObject a_type, ATGuid a_guid, ATTConfigChangeReason a_reason, ATTConfigObjectSerial a_deleted)
        {
            ATTConfigManager[] managers;
            lock (m_managers)
            {
                managers = m_managers.ToArray();
            }
            foreach (ATTConfigManager manager in managers)
            {
                bool registered;
                lock (manager.m_registered)
                {
                    registered = manager.m_registered.Contains(a_type);
                }
                if (registered)
                {
                    manager.OnConfigChange?.Invoke(a_type, a_guid, a_reason, new ATTConfigObjectChange(), a_deleted);
                }
            }
        }
    }

    /// <summary>Telephony services; number services are configured with <see cref="AddCnoService"/>.</summary>
    public class ATTService : IDisposable
    {
        private static readonly ConcurrentDictionary<Guid, CnoServiceClass> m_cnoServices = new ConcurrentDictionary<Guid, CnoServiceClass>();

        public ATTService(object a_serverObjects)
        {
        }

        /// <summary>Registers the number service of a dial-parameter set (its Guid), e.g. new CnoServiceClass(id, "49", "711").</summary>
        public static void AddCnoService(CnoServiceClass a_cno)
        {
            m_cnoServices[a_cno.Guid] = a_cno;
        }

        /// <summary>Null when none is configured.</summary>
        public CnoServiceClass GetCnoService(ATGuid a_dialParamGuid)
        {
            return m_cnoServices.TryGetValue(a_dialParamGuid.Guid, out CnoServiceClass cno) ? cno : null;
        }

        public void Dispose()
        {
        }
    }

    #endregion
}

namespace CALBEREL.Atlas.Security
{
    /// <summary>Per-thread stack of system tokens around privileged configuration access.</summary>
    public static class ATAuthenticationServices
    {
        [ThreadStatic]
        private static int m_systemTokens;

        public static void PushSystemToken()
        {
            m_systemTokens++;
        }

        public static void PopAuthenticationToken()
        {
            if (m_systemTokens > 0)
            {
                m_systemTokens--;
            }
        }
    }
}

namespace CALBEREL.Atlas.VDir
{
    public delegate void VDQueryFinishedHandler(ATGuid a_queryKey, int a_searchError, List<VDRecord> a_results);

    public static class VDConfigSchema
    {
        public static string[] GetAllDefaultVoiceNumberColumns()
        {
            return new[] { "telephoneNumber", "mobile", "homePhone" };
        }
    }

    public class VDQueryCallNumber
    {
        public VDQueryCallNumber(ATTCallNumber a_number, bool a_flag, ATGuid a_context, TimeSpan a_timeout, string[] a_columns, string[] a_returnFields)
        {
            Number = a_number;
            Columns = a_columns;
            ReturnFields = a_returnFields;
        }

        internal ATTCallNumber Number { get; private set; }
        internal string[] Columns { get; private set; }
        internal string[] ReturnFields { get; private set; }
    }

    public class VDAttribute
    {
        private readonly string m_value;

        public VDAttribute(string a_value)
        {
            m_value = a_value;
        }

        /// <summary>Null when the record has no such attribute.</summary>
        public string GetFirstStringValue()
        {
            return m_value;
        }
    }

    public class VDRecord
    {
        internal readonly Dictionary<string, string> Attributes;

        public VDRecord(IDictionary<string, string> a_attributes)
        {
            Attributes = new Dictionary<string, string>(a_attributes, StringComparer.OrdinalIgnoreCase);
        }

        public VDAttribute this[string a_name]
        {
            get { return new VDAttribute(Attributes.TryGetValue(a_name, out string value) ? value : null); }
        }
    }

    /// <summary>Directory look-ups in an in-memory list; the answer comes later on a pool thread.</summary>
    public static class VDServices
    {
        private static readonly List<VDRecord> m_records = new List<VDRecord>();

        /// <summary>Adds a contact with one telephone number.</summary>
        public static void AddEntry(string a_number, string a_givenName, string a_surname)
        {
            lock (m_records)
            {
                m_records.Add(new VDRecord(new Dictionary<string, string>
                {
                    { "entryID", Guid.NewGuid().ToString() }, { "givenName", a_givenName }, { "sn", a_surname }, { "telephoneNumber", a_number }
                }));
            }
        }

        /// <summary>Finds the records whose number columns equal the number in E.164 and returns their requested fields.</summary>
        public static bool StartQueryCallNumber(ATGuid a_queryKey, VDQueryCallNumber a_query, VDQueryFinishedHandler a_callback)
        {
            if (a_query?.Number?.CnoService == null || a_callback == null)
            {
                return false;
            }
            CnoServiceClass cno = a_query.Number.CnoService;
            string wanted = cno.ToE164(a_query.Number.Number);
            List<VDRecord> results;
            lock (m_records)
            {
                results = m_records
                    .Where(r => a_query.Columns.Any(c => r.Attributes.TryGetValue(c, out string n) && cno.ToE164(n) == wanted))
                    .Select(r => new VDRecord(r.Attributes.Where(a => a_query.ReturnFields.Contains(a.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(a => a.Key, a => a.Value)))
                    .ToList();
            }
            Task.Run(() => a_callback(a_queryKey, 0, results));
            return true;
        }
    }
}
