/*
 * Implements the agent callbacks driven by the service given to Initialize. The Handle methods
 * look up devices in a cache keyed by thing id, pass the work to the device and report states or
 * action results back through that service. Status, set from ComState messages, gates behaviour:
 * while it is Initialization, actions are queued on their device, and when Ready arrives each
 * device's queue is drained on a background task. Close disposes the cached devices in parallel
 * and then empties the cache.
 */
using common_agent;
using Gateway;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using PTLConnector;

namespace PTLAgent
{
    /// <summary>
    /// Per-thing device contract used by PtlAgent; connection, cache and pending-action members
    /// come from IBaseDevice.
    /// </summary>
    public interface IDevice : IBaseDevice, IDisposable
    {
        // state update
        bool StateUpdate();
        void EnableStateUpdate(bool value);
   
        Google.Protobuf.Collections.MapField<String, Google.Protobuf.WellKnownTypes.Value> ConfigurationFields();
   
        // device logic
        Errors RebuildProperties();
   
        Errors AddJob(Api.ActionRequested request);
        Errors AddDisplay(Api.ActionRequested request);
        Errors TurnAlarm(Api.ActionRequested request, bool enabled);
        /// <summary>
        /// HandleAction passes 0 for turn_off_leds, 1 for turn_on_leds and 2 for blink_leds.
        /// </summary>
        Errors TurnLeds(Api.ActionRequested request, int status);
   }

    public class PtlAgent : IBaseAgent
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Passed to every Device created in HandleThing.
        /// </summary>
        private readonly bool _debugConnectors;
        private string _agentToken;

        public IService Service { get; set; }
        public CancellationToken Ctx { get; set; }
        /// <summary>
        /// Keyed by the thing id from message ids; it is created in Initialize.
        /// </summary>
        public IAgentCache<UInt64, IDevice> Cache { get; set; }
        /// <summary>
        /// Starts as Initialization in Initialize and is replaced by each HandleComState;
        /// HandleAction and HandleConfiguration branch on it.
        /// </summary>
        public ComState.Types.ComStatus Status { get; set; }

        public PtlAgent(string token, LogLevel logLevel, bool debugConnectors)
        {
            _agentToken = token;
            _debugConnectors = debugConnectors;
            _logger = Logger.CreateLogger<PtlAgent>(logLevel);
        }

        #region IBaseAgent Interface implementation

        /// <summary>
        /// The Handle methods dereference Cache and Service, which stay null until this runs. A
        /// null return means success here and in every handler.
        /// </summary>
        public Errors Initialize(CancellationToken ctx, IService service)
        {
            _logger.LogDebug("Initializing");
            Ctx = ctx;
            Status = ComState.Types.ComStatus.Initialization;
            Service = service;
            Cache = new BaseCache<UInt64, IDevice>();
            return null;
        }

        /// <summary>
        /// Only a Ready status triggers replay of queued actions; other statuses just record the
        /// new value.
        /// </summary>
        public Errors HandleComState(ComState state)
        {
            _logger.LogDebug("Received ComState: " + state);
            Status = state.Status;

            if (Ready())
            {
                foreach (var device in Cache.All())
                {
                    // Each device gets its own fire-and-forget task tied to Ctx, so different
                    // devices' queues drain concurrently and nothing waits for them.
                    var _ = Task.Run(async () =>
                    {
                        var pendings = device.AllPendingActions();
                        var total = pendings.Count;
                        Gateway.Action pending = pendings.Count > 0 ? pendings.Dequeue() : null;
                        while (pending != null)
                        {
                            // Count is read after the dequeue, so with 3 queued actions the first
                            // log line reads "1 of 3".
                            _logger.LogDebug($"Processing pending actions ({total - pendings.Count} of {total}): {pending.Id}");
                            // The returned error is dropped; HandleAction itself sends the Failed
                            // or Completed response.
                            HandleAction(pending);
                            pending = pendings.Count > 0 ? pendings.Dequeue() : null;
                        }
                    }, Ctx);
                }
            }

            return null;
        }

        /// <summary>
        /// A known thing is disconnected and gets new attributes without a "created" state; an
        /// unknown thing becomes a new Device, is cached and reported as "created".
        /// </summary>
        public Errors HandleThing(Thing thing)
        {
            _logger.LogDebug("Received Thing: " + thing.Id);
            var (device, err) = Cache.Get(thing.Id.ThingId);

            if (err == null) // Thing already in cache
            {
                err = device.Disconnect();  // in this way we are acting as a gateway, ignoring device topology info (parent, children)
                // If Disconnect fails, the attributes are left as they were.
                if (err != null)
                    return err;

                device.UpdateAttributes(thing.Attributes);
                return null;
            }

            device = new Device(thing.Id.ThingId, Service, Ctx, _debugConnectors);
            err = Cache.Save(thing.Id.ThingId, device);
            if (err != null)
                return err;

            Service.UpdateValue(ProtoUtils.StateUpdate(thing.Id.ThingId, "created", ""));
            _logger.LogDebug("Device registered: " + thing.Id.ThingId);
            return null;
        }

        public Errors HandleConfiguration(Config config)
        {
            _logger.LogDebug("Received Config: " + config.Id);
            var (device, err) = Cache.Get(config.Id.ThingId);
            if (err != null)
                return err;

            // Validation comes before saving, so an invalid config never reaches the device.
            err = Validator.ValidateConfiguration(config);
            if (err != null)
            {
                _logger.LogError("Configuration error: " + err.Message);
                return err;
            }

            // The configuration is saved even when the device is not reconnected; a reconnect
            // happens only if something changed, the link is Ready and auto-reconnect is on. A
            // failed save is returned to the caller.
            var (changed, saveErr) = device.SaveConfiguration(config);
            if (saveErr != null)
                return saveErr;
            // changed is keyed by configuration field name; an empty result means nothing to
            // apply.
            if (changed.Count > 0 && Ready() && device.AutoReconnect())
            {
                _logger.LogDebug("Applying new configuration changes");
                Service.UpdateValue(ProtoUtils.StateUpdate(device.ThingId(), "auto_reconnect", "Applying new configuration"));
                // Full state updates are turned on before the reconnect steps run.
                device.EnableStateUpdate(true);

                Errors connErr = null;
                // Each step's error is turned into an exception, so the first failure skips the
                // rest; for example, a failed Disconnect means no rebuild and no Connect.
                try
                {
                    err = device.Disconnect();
                    if (err != null)
                        throw new Exception(err.Message);

                    // Properties are rebuilt only when the labels field changed.
                    if (changed.ContainsKey("labels"))
                    {
                        err = device.RebuildProperties();
                        if (err != null)
                            throw new Exception(err.Message);
                    }

                    err = device.Connect();
                    if (err != null)
                        throw new Exception(err.Message);
                }
                catch (Exception ex)
                {
                    connErr = new Errors(ex.Message);
                }

                if (connErr != null)
                {
                    _logger.LogWarning("Configuration updated but an error occurred while reconnecting: " + connErr.Message);
                    Service.UpdateValue(ProtoUtils.StateUpdate(device.ThingId(), "error", connErr.Message));
                    // The configuration stays saved even though this error is returned.
                    return new Errors("Configuration updated but an error occurred while reconnecting: " + connErr.Message);
                }

                // After a successful reconnect, the state is "connected" only if the device
                // reports a connection; otherwise it stays "auto_reconnect".
                var stateUpdate = "auto_reconnect";
                if (device.IsConnected())
                    stateUpdate = "connected";

                Service.UpdateValue(ProtoUtils.StateUpdate(device.ThingId(), stateUpdate, "New configuration correctly applied"));
                _logger.LogDebug("New configuration correctly applied");
            }

            return null;
        }

        public Errors HandleProperty(Property property)
        {
            _logger.LogDebug("Received Property: " + property.Id);
            var (device, err) = Cache.Get(property.Id.ThingId);
            if (err != null)
                return err;

            // Only the error part of SaveProperty's result is used, and it is returned prefixed
            // with the property name.
            err = device.SaveProperty(property).Item2;
            if (err != null)
            {
                _logger.LogError(property.Id.Name + " error: " + err.Message);
                return new Errors(property.Id.Name + " error: " + err.Message);
            }

            return null;
        }

        public Errors HandleDelete(Delete delete)
        {
            _logger.LogDebug("Received Delete: " + delete.Id);
            var (device, err) = Cache.Get(delete.Id.ThingId);
            if (err != null)
                return err;

            // property delete message is an exception. property_id will be always empty
            if (delete.Id.Name != "")
            {
                // A non-empty name deletes one property and turns on full state updates even if
                // the delete failed; the delete's error is still returned.
                _logger.LogWarning("Deleting property: " + delete.Id.Name);
                err = device.DeleteProperty(delete.Id.Name);
                // in property case also enable full state post
                device.EnableStateUpdate(true);
            }
            else
            {
                _logger.LogWarning("Deleting thing: " + device.ThingId());
                // The device is disposed before it leaves the cache, and the cache delete's error
                // is what the caller gets.
                device.Dispose();
                err = Cache.Delete(delete.Id.ThingId);
            }

            return err;
        }

        public Errors HandleWrite(Write write)
        {
            _logger.LogDebug("Received Write: " + write.Id);
            var (device, err) = Cache.Get(write.Id.ThingId);
            if (err != null)
                return err;

            // Names starting with an underscore count as static; the write is skipped but reported
            // as success, with no delta sent.
            if (write.Id.Name.StartsWith("_"))
            {
                _logger.LogWarning("Ignoring write attempt to a static property: " + write.Id.Name);
                return null;
            }

            err = device.WriteProperty(write);
            if (err != null)
            {
                _logger.LogError(err.Message);
                return err;
            }

            // A single-property delta carrying the written value is sent only after the device
            // accepted the write.
            Service.UpdateValue(ProtoUtils.DeltaSingleWrote(device.ThingId(), write.Id.Name, write.Value));
            _logger.LogDebug("Write completed");
            return null;
        }

        public Errors HandleMultipleWrite(Writes writes)
        {
            _logger.LogWarning("HandleMultipleWrite is not supported by this agent");
            // Every call fails, whatever the payload.
            return Constants.ErrNotSupported;
        }

        public Errors HandleAction(Gateway.Action action)
        {
            _logger.LogDebug("Received Action: " + action.Id);
            // An unknown thing returns the error without sending any action response.
            var (device, err) = Cache.Get(action.Id.ThingId);
            if (err != null)
                return err;

            // While initializing, the action is queued on the device with no response;
            // HandleComState replays it once Ready arrives.
            if (Initializing())
            {
                device.AddPendingAction(action);
                return null;
            };

            switch (action.Id.Name)
            {
                case "connect":
                    {
                        // A connect with an empty action id rebuilds properties before connecting.
                        if (action.Request.ActionId == "")
                            device.RebuildProperties();

                        // An existing connection is dropped first, and a Disconnect error there is
                        // ignored.
                        if (device.IsConnected())
                            device.Disconnect();

                        err = device.Connect();
                        // Auto-reconnect is turned on even when Connect failed; the failure shows
                        // up as an "error" state and a Failed response.
                        device.EnableAutoReconnect(true); // start always reconnect
                        string status = "";
                        string description = "";
                        if (err != null)
                        {
                            status = "error";
                            description = err.Message;
                        }
                        else
                        {
                            status = "connected";
                            description = "Active";
                        }
                        Service.UpdateValue(ProtoUtils.StateUpdate(device.ThingId(), status, description));
                    }
                    break;
                case "disconnect":
                    {
                        err = device.Disconnect();
                        // Auto-reconnect is turned off even if Disconnect returned an error.
                        device.EnableAutoReconnect(false); // disconnect, no more autoreconnect
                        string status = "";
                        string description = "";
                        if (err != null)
                        {
                            status = "error";
                            description = err.Message;
                        }
                        else
                        {
                            status = "disconnected";
                            description = "Inactive";
                        }
                        Service.UpdateValue(ProtoUtils.StateUpdate(device.ThingId(), status, description));
                    }
                    break;

                case "add_job":
                    {
                        err = device.AddJob(action.Request);
                    }
                    break;

                 case "add_display":
                    {
                        err = device.AddDisplay(action.Request);
                    }
                    break;

                case "turn_off_alarm":
                    {
                        err = device.TurnAlarm(action.Request, false);
                    }
                    break;

                case "turn_on_alarm":
                    {
                        err = device.TurnAlarm(action.Request, true);
                    }
                    break;


                case "blink_leds":
                    {
                        err = device.TurnLeds(action.Request, 2);
                    }
                    break;

                case "turn_on_leds":
                    {
                        err = device.TurnLeds(action.Request, 1);
                    }
                    break;    

                 case "turn_off_leds":
                    {
                        err = device.TurnLeds(action.Request, 0);
                    }
                    break;
                       
                default:
                    // Unknown action names fall through to a Failed response that carries this
                    // message.
                    err = new Errors("Action " + action.Id.Name + " is not supported");
                    break;
            }

            // Every action that reaches the switch gets one response: Failed with the error text,
            // or Completed echoing the request input.
            if (err != null)
            {
                _logger.LogError("Error while processing action: " + action.Id + ". Error: " + err.Message);
                Service.ResponseToAction(ProtoUtils.ActionResponse(
                    action.Id.ThingId, 
                    action.Request.ActionId, 
                    action.Id.Name, 
                    Api.ResponseStatus.Failed,
                    Google.Protobuf.WellKnownTypes.Value.ForString(err.Message)));
            }
            else
            {
                _logger.LogDebug("Action correctly processed: " + action.Id);
                Service.ResponseToAction(ProtoUtils.ActionResponse(
                    action.Id.ThingId, 
                    action.Request.ActionId, 
                    action.Id.Name, 
                    Api.ResponseStatus.Completed,
                    action.Request.Input));
            }

            return err;
        }

        /// <summary>
        /// Exceptions from disposal, waiting or cancellation are caught and returned as an Errors
        /// value instead of being thrown.
        /// </summary>
        public Errors Close()
        {
            _logger.LogWarning("Closing agent");
            Errors err = null;
            try
            {
                _logger.LogDebug("Cleaning agent cache");
                // The tasks are created unstarted so that all of them can be started together by
                // Parallel.ForEach below.
                var tasks = Cache?.All().Select(device => new Task(() => device.Dispose())).ToList();
                System.Threading.Tasks.Parallel.ForEach(tasks, task => task.Start());
                // The cache is cleaned only after every dispose task has finished; Wait(Ctx)
                // throws if Ctx is cancelled first, and that lands in the catch.
                Task.WhenAll(tasks).ContinueWith(done =>
                {
                    Cache?.Clean();
                }, Ctx).Wait(Ctx);
            }
            catch(Exception ex)
            {
                err = new Errors(ex.Message);
            }
            return err;
        }
        #endregion

        // utilities
        bool Initializing() { if (Status == ComState.Types.ComStatus.Initialization) return true; return false; }
        bool Ready() { if (Status == ComState.Types.ComStatus.Ready) return true; return false; }
    }


}
