// Stand-in for the host server's client connection layer (CALBEREL.Atlas.Connection): not the host's code.
using System;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using Unity;
using Unity.Resolution;

namespace CALBEREL.Atlas.Connection
{
    public enum ATClientDisconnectReason
    {
        ClientClosed,
        ConnectionLost
    }

    /// <summary>The user of a client connection.</summary>
    public sealed class ATConnectionUser
    {
        public ATConnectionUser(ATGuid a_userGuid, string a_fullname)
        {
            UserGuid = a_userGuid;
            Fullname = a_fullname;
        }

        public ATGuid UserGuid { get; private set; }

        public string Fullname { get; private set; }

        public override string ToString()
        {
            return Fullname + " (" + UserGuid + ")";
        }
    }

    /// <summary>What the module sees of a connected client.</summary>
    public interface IATConnectionClientControl
    {
        ATConnectionUser User { get; }
        string ComputerName { get; }
        int ClientVersion { get; }
        string WcfSessionId { get; }
    }

    /// <summary>Implemented by a service that keeps per-client callbacks (the info service).</summary>
    public interface IATConnectionServerControl<T>
    {
        void AddClient(IATConnectionClientControl a_client, ATCallbackContractWrapper<T> a_callback);
        void RemoveClient(IATConnectionClientControl a_client, ATCallbackContractWrapper<T> a_callback);
    }

    /// <summary>Implemented by a per-client session: the host calls OnInit after creating it, OnDispose when the client leaves.</summary>
    public interface IATConnectionServerControlEvents
    {
        bool OnInit(IATConnectionClientControl a_client);
        void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason);
    }

    /// <summary>A client's callback channel.</summary>
    public sealed class ATCallbackContractWrapper<T>
    {
        public ATCallbackContractWrapper(T a_interface, IATConnectionClientControl a_clientControl)
        {
            Interface = a_interface;
            ClientControl = a_clientControl;
        }

        public T Interface { get; private set; }

        public IATConnectionClientControl ClientControl { get; private set; }
    }

    /// <summary>Resolves a contract from a host object container on every access.</summary>
    public sealed class ATContractWrapper<T>
    {
        private readonly IUnityContainer m_container;

        private ATContractWrapper(IUnityContainer a_container)
        {
            m_container = a_container;
        }

        public static ATContractWrapper<T> Create(IUnityContainer a_container)
        {
            return new ATContractWrapper<T>(a_container);
        }

        public T Interface
        {
            get { return m_container.Resolve<T>(); }
        }
    }

    /// <summary>A connected client as the test or example creates it.</summary>
    public sealed class ATConnectionClientControl : IATConnectionClientControl
    {
        public ATConnectionClientControl(ATGuid a_userGuid, string a_fullname, int a_clientVersion = 100, string a_computerName = "localhost")
        {
            User = new ATConnectionUser(a_userGuid, a_fullname);
            ClientVersion = a_clientVersion;
            ComputerName = a_computerName;
            WcfSessionId = Guid.NewGuid().ToString();
        }

        public ATConnectionUser User { get; private set; }
        public string ComputerName { get; private set; }
        public int ClientVersion { get; private set; }
        public string WcfSessionId { get; private set; }

        public override string ToString()
        {
            return User + "@" + ComputerName;
        }
    }

    /// <summary>An open client connection; <see cref="Close"/> ends it as the host does.</summary>
    public sealed class ATClientSession<T>
    {
        private readonly Action m_close;

        internal ATClientSession(T a_service, IATConnectionClientControl a_client, Action a_close)
        {
            Service = a_service;
            Client = a_client;
            m_close = a_close;
        }

        /// <summary>The contract the client calls.</summary>
        public T Service { get; private set; }

        public IATConnectionClientControl Client { get; private set; }

        public void Close()
        {
            m_close();
        }
    }

    /// <summary>
    /// The host's connection layer: creates the call-center sessions of clients that connect.
    /// </summary>
    public static class ATConnectionHost
    {
        /// <summary>
        /// Opens a call-center client session: resolves <see cref="ICCServiceContract"/> with the client control and
        /// a callback wrapper around <paramref name="a_callback"/>, then calls OnInit. Null if the session refuses the client.
        /// </summary>
        public static ATClientSession<ICCServiceContract> OpenSession(IATConnectionClientControl a_client, ICCServiceCallbackContract a_callback)
        {
            ATCallbackContractWrapper<ICCServiceCallbackContract> wrapper = new ATCallbackContractWrapper<ICCServiceCallbackContract>(a_callback, a_client);
            ICCServiceContract service = ATObjectFactory.Instance.ClientObjectConfiguration.Resolve<ICCServiceContract>(
                new DependencyOverride<IATConnectionClientControl>(a_client),
                new DependencyOverride<ATCallbackContractWrapper<ICCServiceCallbackContract>>(wrapper));
            IATConnectionServerControlEvents events = service as IATConnectionServerControlEvents;
            if (events != null && !events.OnInit(a_client))
            {
                (service as IDisposable)?.Dispose();
                return null;
            }
            return new ATClientSession<ICCServiceContract>(service, a_client, () =>
            {
                events?.OnDispose(a_client, ATClientDisconnectReason.ClientClosed);
                (service as IDisposable)?.Dispose();
            });
        }

        /// <summary>
        /// Connects an info client: resolves <see cref="ICCInfoContract"/> and adds the client and its callback
        /// (AddClient); closing removes them (RemoveClient).
        /// </summary>
        public static ATClientSession<ICCInfoContract> AddInfoClient(IATConnectionClientControl a_client, ICCInfoCallbackContract a_callback)
        {
            ATCallbackContractWrapper<ICCInfoCallbackContract> wrapper = new ATCallbackContractWrapper<ICCInfoCallbackContract>(a_callback, a_client);
            ICCInfoContract service = ATObjectFactory.Instance.ClientObjectConfiguration.Resolve<ICCInfoContract>();
            IATConnectionServerControl<ICCInfoCallbackContract> control = service as IATConnectionServerControl<ICCInfoCallbackContract>;
            control?.AddClient(a_client, wrapper);
            return new ATClientSession<ICCInfoContract>(service, a_client, () => control?.RemoveClient(a_client, wrapper));
        }
    }
}
