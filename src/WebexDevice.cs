/*
 * Owns one Webex connection behind an async lock: a REST client, an optional websocket client and
 * a telephony monitor id. It also exposes the three features that borrow that connection. Each
 * keep-alive tick creates the connection if there is none, initializes peer availability once per
 * new connection and then polls peers. A failure tears the connection down with a Failed hook
 * state and rethrows. Unloading and disposing also tear it down, stopping the monitor before the
 * clients are disposed.
 */
namespace Device.Webex;

[DeviceDescription("Webex", DeviceType = DeviceType.Webex)]
public partial class WebexDevice : DeviceBase, IDisposable
{
    /// <summary>
    /// Shared by all features. They borrow the current object through ReaderLock calls, while
    /// creation and teardown replace it through UpdateObject calls. A null value means there is no
    /// connection.
    /// </summary>
    private AsyncLocked<WebexConnectionObject> Connection { get; }= new();

    /// <summary>
    /// Decides whether the websocket and telephony event monitor are opened, and whether call
    /// history is fetched at all.
    /// </summary>
    private bool TelephonyMode { get; set; }

    private readonly WebexPeerFeature _peerFeature;
    private readonly WebexCallHistoryFeature _callHistoryFeature;
    private readonly WebexTelephonyFeature _telephonyFeature;
    
    public WebexDevice() : base(DeviceType.Webex)
    {
        _peerFeature = new WebexPeerFeature(this);
        _callHistoryFeature = new WebexCallHistoryFeature(this);
        _telephonyFeature = new WebexTelephonyFeature(this);
    }

    /// <summary>
    /// Any feature type not listed here yields null.
    /// </summary>
    public override IFeature GetFeature(FeatureType type) =>
        type switch
        {
            FeatureType.Peer => _peerFeature,
            FeatureType.CallHistory => _callHistoryFeature,
            FeatureType.Telephony => _telephonyFeature,
            _ => null
        };

    protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
    {
        OwnerContactExt = CreateContact(new ContactInfo(cfg.ExternalTel, cfg.OwnerName, null));
        // Must be set before the first keep-alive tick, because CreateConnectionIfNeeded reads it
        // when it builds the connection.
        TelephonyMode = cfg.DeviceClass == DeviceClass.Telephony;
        return Task.FromResult<object>(null);
    }

    protected override Task InnerUnload(bool reset)
    {
        return DropConnection(HookState.Disconnected);
    }

    protected override async Task KeepAliveProc(KeepAliveState arg)
    {
        arg.NextIterationDelay = 5000;
        try
        {
            // The call returns true only when it built a new connection. That means Initialize and
            // ReadyState(true) run once per connection, not on every tick.
            if (await CreateConnectionIfNeeded())
            {
                await _peerFeature.Initialize();
                ReadyState(true, HookState.OnHook);
            }
            await _peerFeature.MonitorPeers();

        } catch
        {
            // Replaces the connection with null, so the next tick builds a new one from scratch;
            // the exception is then rethrown to the keep-alive caller.
            await DropConnection(HookState.Failed);
            throw;
        }
    }

    /// <summary>
    /// Drops connection asynchronously.
    /// </summary>
    /// <returns>Task</returns> 
    private async Task DropConnection(HookState hookState)
    {
        // Die stops the telephony monitor before the clients are disposed. Its exceptions are
        // logged instead of thrown, so the lock's value still becomes null and ReadyState still
        // runs afterwards.
        await Connection.UpdateObject(async (o) =>
        {
            try
            {
                await (o?.Die() ?? Task.CompletedTask);
                o?.Dispose();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
            finally
            {
                o?.Dispose();
            }
            return null;
        });

        ReadyState(false, hookState);
    }

    private Task<bool> CreateConnectionIfNeeded()
    {
        // If a connection exists, returns false together with the existing object. Otherwise it
        // builds new clients and returns true with the new object, which the lock then stores.
        return Connection.UpdateObjectForResult<bool>(async (old) =>
        {
            if (old != null)
            {
                return new Tuple<bool, WebexConnectionObject>(false, old);
            }

            Client.WebexClient restClient = null;
            Client.WebexWsClient wsClient = null;
            string monitorId = null;
            try
            {
                var tokenService = new WebexTokenService();
                restClient = new Client.WebexClient(tokenService, Client.WebexClient.DefaultUrl);
                if (TelephonyMode)
                {
                    // The websocket uses the access token from the same token service as the REST
                    // client, and its raw traffic goes to the data logger.
                    wsClient = new Client.WebexWsClient(tokenService.AccessToken.Value, Branding.Login.WebsocketServer.Value, s =>
                    {
                        DataLogger.Log(DeviceType.ToString(), DataDirection.Internal, s);
                    });
                    wsClient.MessageHandler = o =>
                    {
                        // Every websocket message is cast to CallEventDto and passed to the
                        // telephony feature.
                        _telephonyFeature.ProcessCallEvent((Client.DTO.CallEventDto)o);
                    };
                    await wsClient.Connect();
                    // The monitor is started after the websocket has connected. Its id is kept so
                    // that Die can stop it later.
                    monitorId = await restClient.MonitorStart("telephony_events");
                }
                return new Tuple<bool, WebexConnectionObject>(true, new WebexConnectionObject(restClient, wsClient, monitorId));
                
            }
            catch (Exception)
            {
                // On any failure, the clients built so far are disposed and the exception
                // propagates to KeepAliveProc, which then drops the connection.
                restClient?.Dispose();
                wsClient?.Dispose();
                throw;
            }
        });
    }

    public void Dispose()
    {
        _peerFeature?.Dispose();

        // Teardown runs on the thread pool and is not awaited, so Dispose returns before the
        // monitor has been stopped.
        Task.Run(() => Connection.UpdateObject(async (o) =>
        {
            try
            {
                await (o?.Die() ?? Task.CompletedTask);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
            o?.Dispose();
            return null;
        }));
    }

    /// <summary>
    /// Holds everything that belongs to one live connection, and is replaced as a whole when the
    /// device reconnects.
    /// </summary>
    class WebexConnectionObject : IDisposable
    {
        public Client.WebexClient RestClient { get; }
        private string MonitorId { get; }
        
        public Client.WebexWsClient WsClient { get; }

        public WebexConnectionObject(
            Client.WebexClient restClient,
            Client.WebexWsClient wsClient,
            string monitorId)
        {
            RestClient = restClient;
            WsClient = wsClient;
            MonitorId = monitorId;
        }

        /// <summary>
        /// Stops the monitor started in CreateConnectionIfNeeded. In non-telephony mode, MonitorId
        /// is null here.
        /// </summary>
        public async Task Die()
        {
            await RestClient.MonitorStop(MonitorId);
        }

        public void Dispose()
        {
            RestClient?.Dispose();
            WsClient?.Dispose();
        }
    }
}
