/*
 * Implements the hub's agent callbacks for pick-to-light devices and keeps each device in an
 * in-memory cache keyed by its thing id. Initialize must run first, because it sets the token,
 * service and cache that every other handler uses. Every handler except HandleThing looks its
 * device up in the cache and returns the cache's error when the device is absent. Results go back
 * to the hub through the service as thing state updates, write confirmations or action responses.
 * The status last set by HandleComState decides whether a configuration change may reconnect a
 * device.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using common_agent.agentconfig;
using common_agent.baseagent;
using common_agent.basecache;
using common_agent.utils;
using common_agent.protoutils;
using common_agent.logger;
using Microsoft.Extensions.Logging;
using PTLConnector;

namespace PTLAgent
{
    /// <summary>
    /// A PTL agent to integrate PTL devices.
    /// </summary>
    public class PtlAgent : IBaseAgent
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Passed to every new Device, so connector debugging follows the command-line flag.
        /// </summary>
        private readonly bool _debugConnectors;

        /// <summary>
        /// Only stores its arguments; Service, Ctx and Cache stay null until Initialize runs.
        /// </summary>
        public PtlAgent(string token, LogLevel logLevel, bool debugConnectors)
        {
            _agentToken = token;
            _debugConnectors = debugConnectors;
            _logger = Logger.CreateLogger<PtlAgent>(logLevel);
        }
        public IService Service { get; set; }
        public CancellationToken Ctx { get; set; }
        public IAgentCache<ulong, IDevice> Cache { get; set; }
        /// <summary>
        /// Set to Connecting in Initialize and replaced on every HandleComState; Ready reads it.
        /// </summary>
        public Gateway.ComState.Types.ComStatus Status { get; set; }

        private string _agentToken;

        /// <summary>
        /// Method called when the agent connects with the IoT-Hub.
        /// </summary>
        public Errors Initialize(CancellationToken ctx, IService service)
        {
            _logger.LogDebug("Initializing");
            Ctx = ctx;
            Status = Gateway.ComState.Types.ComStatus.Connecting;
            Service = service;
            // Each call creates a new, empty cache, replacing any earlier one along with the
            // devices it held.
            Cache = new InMemoryCache<ulong, IDevice>();
            return null;
        }

        /// <summary>
        /// Handler for communication with IoT-Hub. 
        /// Method called when the IoT-Hub wants to know if the agents 
        /// is connected to other services.
        /// </summary>
        public Errors HandleComState(Gateway.ComState state)
        {
            _logger.LogDebug("Received ComState: " + state);
            // Only Connected makes Ready true, and HandleConfiguration needs Ready before it
            // reconnects a device.
            Status = state.Status;
            return null;
        }

        /// <summary>
        /// Method called when a new device must be provisioned.
        /// </summary>
        public Errors HandleThing(Gateway.Thing thing)
        {
            _logger.LogDebug("Received Thing: " + thing.Id);
            // A successful lookup means the thing was provisioned before; a lookup error is read
            // as not yet registered rather than as a failure.
            var (cached, cacheError) = Cache.Get(thing.Id.ThingId);
            if (cacheError == null)
            {
                // Thing already exists: disconnect it and update its attributes
                cacheError = cached.Disconnect();
                // When disconnecting fails, the attributes stay unchanged and the error goes back
                // to the hub.
                if (cacheError != null)
                {
                    return cacheError;
                }

                // The device is left disconnected and no state update is sent; other handlers,
                // such as the connect action, bring it back.
                cached.UpdateAttributes(thing.Attributes);

                return null;
            }

            // A new device is reported as Inactive once it is in the cache.
            var device = new Device(thing.Id.ThingId, Service, Ctx, _debugConnectors);

            // Save device in cache
            var error = Cache.Save(thing.Id.ThingId, device);
            // When saving fails, no state update is sent and the device is not reachable by the
            // other handlers.
            if (error != null)
            {
                return error;
            }

            // Update thing state
            Service.UpdateThingState(thing.Id.ThingId, common_agent.thingstate.ThingStatus.Inactive);
            _logger.LogDebug("Device registered: " + thing.Id.ThingId);

            return null;
        }

        /// <summary>
        /// Method called when a new device configuration must be provisioned.
        /// </summary>
        public Errors HandleConfiguration(Gateway.Config config)
        {
            _logger.LogDebug("Received Config: " + config.Id);

            var (device, error) = Cache.Get(config.Id.ThingId);
            if (error != null)
            {
                return error;
            }

            // The lookup runs before validation, so an unknown thing fails with the cache error
            // even when its configuration is also invalid.
            error = Validator.ValidateConfiguration(config);
            if (error != null)
            {
                _logger.LogError("Configuration error: " + error.Message);
                return error;
            }

            // A failed save is returned to the caller; otherwise only the number of changed keys
            // decides whether a reconnect is considered.
            var (changes, saveError) = device.SaveConfiguration(config);
            if (saveError != null)
            {
                return saveError;
            }

            if (changes.Count > 0)
            {
                // A reconnect happens only when the hub is Connected and AutoReconnect is true,
                // which the connect action sets and the disconnect action clears; otherwise the
                // configuration is only saved.
                if (Ready() && device.AutoReconnect())
                {
                    _logger.LogWarning("Applying new configuration: reconnecting");
                    Service.UpdateThingState(device.ThingId(), common_agent.thingstate.ThingStatus.Initializing,
                        common_agent.thingstate.StateOption.WithReason("Applying new configuration: reconnecting"));

                    device.EnableStateUpdate(true);

                    Errors restartErrors = null;
                    // Each step's error is raised as an exception so that the first failure skips
                    // the remaining steps and lands in one catch: for example, a failed Disconnect
                    // means labels are not rebuilt and Connect is never tried.
                    try
                    {
                        var restartErr = device.Disconnect();
                        if (restartErr != null)
                            throw new Exception(restartErr.Message);

                        // Properties are rebuilt only when the labels key changed, and only while
                        // the device is disconnected.
                        if (changes.ContainsKey("labels"))
                        {
                            var pErr = device.RebuildProperties();
                            if (pErr != null)
                                throw new Exception(pErr.Message);
                        }

                        restartErr = device.Connect();
                        if (restartErr != null)
                            throw new Exception(restartErr.Message);
                    }
                    catch (Exception e)
                    {
                        restartErrors = new Errors(e.Message);
                    }

                    // The new configuration stays saved even when reconnecting fails; the thing is
                    // marked Error and the hub receives an error, whereas the success path returns
                    // null.
                    if (restartErrors != null)
                    {
                        _logger.LogError("Configuration updated but an error occurred while reconnecting: " +
                                         restartErrors.Message);
                        Service.UpdateThingState(device.ThingId(), common_agent.thingstate.ThingStatus.Error,
                            common_agent.thingstate.StateOption.WithError(restartErrors));
                        return new Errors("Configuration updated but an error occurred while reconnecting: " +
                                          restartErrors.Message);
                    }

                    // The reported status is read from IsConnected after Connect: Active when
                    // connected, Inactive otherwise.
                    var status = common_agent.thingstate.ThingStatus.Inactive;
                    if (device.IsConnected())
                    {
                        status = common_agent.thingstate.ThingStatus.Active;
                    }

                    Service.UpdateThingState(device.ThingId(), status,
                        common_agent.thingstate.StateOption.WithReason(
                            "New configuration correctly applied: reconnected"));
                    _logger.LogInformation("New configuration correctly applied: reconnected");
                }
            }

            return null;
        }

        /// <summary>
        /// Method called when a property must be updated/added.
        /// </summary>
        public Errors HandleProperty(Gateway.Property property)
        {
            _logger.LogDebug("Received Property: " + property.Id);

            var (device, err) = Cache.Get(property.Id.ThingId);
            if (err != null)
            {
                return err;
            }

            // Only the error result is used; a failure is logged and returned prefixed with the
            // property name, for example "color error: ..." for a property named color.
            var (_, error) = device.SaveProperty(property);
            if (error != null)
            {
                _logger.LogError(property.Id.Name + " error: " + error.Message);
                return new Errors(property.Id.Name + " error: " + error.Message);
            }

            return null;
        }

        /// <summary>
        /// Method called when the foundations wants to delete a object.
        /// </summary>
        public Errors HandleDelete(Gateway.Delete delete)
        {
            _logger.LogDebug("Received Delete: " + delete.Id);

            var (device, error) = Cache.Get(delete.Id.ThingId);
            if (error != null)
            {
                return error;
            }

            // A non-empty name targets a single property; an empty name deletes the whole thing.
            if (delete.Id.Name != "")
            {
                _logger.LogWarning("Deleting property: " + delete.Id.Name);
                error = device.DeleteProperty(delete.Id.Name);

                // State updates are re-enabled even when DeleteProperty failed, and that error is
                // still returned.
                device.EnableStateUpdate(true);
            }
            else
            {
                _logger.LogWarning("Deleting thing: " + device.ThingId());
                // The device is disposed first and then removed, and the hub receives the cache's
                // result.
                device.Dispose();
                error = Cache.Delete(delete.Id.ThingId);
            }

            return error;
        }

        /// <summary>
        /// Method called when the agent wants to write something.
        /// </summary>
        public Errors HandleWrite(Gateway.Write write)
        {
            _logger.LogDebug("Received Write: " + write.Id);

            var (device, error) = Cache.Get(write.Id.ThingId);
            if (error != null)
            {
                return error;
            }

            // The write is confirmed to the hub only after the device accepted it, and the
            // confirmation echoes the written name and value.
            error = device.WriteProperty(write);
            if (error != null)
            {
                _logger.LogError(error.Message);
                return error;
            }

            Service.ConfirmPropertyWrite(device.ThingId(),
                new PropertyDelta()
                {
                    Name = write.Id.Name,
                    Value = write.Value,
                });
            _logger.LogDebug("Write completed");

            return null;
        }

        /// <summary>
        /// Method called when the agent wants to execute an action.
        /// </summary>
        public Errors HandleAction(Gateway.Action action)
        {
            _logger.LogDebug("Received Action: " + action.Id);

            var (device, error) = Cache.Get(action.Id.ThingId);
            if (error != null)
            {
                return error;
            }

            // Names outside this list reach default and get a Failed response like any other
            // error.
            switch (action.Id.Name)
            {
                case "connect":
                    // Only in this case are properties rebuilt before connecting, and the
                    // rebuild's result is not checked.
                    if (action.Request.ActionId == "") // If triggered by UI button call write
                        device.RebuildProperties();

                    // A connected device is disconnected first, so connect always starts from a
                    // disconnected device; the disconnect result is not checked.
                    if (device.IsConnected())
                        device.Disconnect();
                    error = device.Connect();

                    // Auto-reconnect is enabled even when Connect failed, so a later configuration
                    // change can still reconnect the device.
                    device.EnableAutoReconnect(true);

                    common_agent.thingstate.ThingStatus status;
                    string message;
                    if (error == null)
                    {
                        status = common_agent.thingstate.ThingStatus.Active;
                        message = "Active";
                    }
                    else
                    {
                        status = common_agent.thingstate.ThingStatus.Error;
                        message = error.Message;
                    }

                    Service.UpdateThingState(device.ThingId(), status,
                        common_agent.thingstate.StateOption.WithReason(message));
                    break;

                case "disconnect":
                    error = device.Disconnect();

                    // Clearing auto-reconnect keeps HandleConfiguration from reconnecting a device
                    // the hub asked to disconnect, whether or not Disconnect succeeded.
                    device.EnableAutoReconnect(false);

                    common_agent.thingstate.ThingStatus disconnectStatus;
                    string disconnectMessage;
                    if (error == null)
                    {
                        disconnectStatus = common_agent.thingstate.ThingStatus.Inactive;
                        disconnectMessage = "Inactive";
                    }
                    else
                    {
                        disconnectStatus = common_agent.thingstate.ThingStatus.Error;
                        disconnectMessage = error.Message;
                    }

                    Service.UpdateThingState(device.ThingId(), disconnectStatus,
                        common_agent.thingstate.StateOption.WithReason(disconnectMessage));
                    break;

                case "add_job":
                {
                    error = device.AddJob(action.Request);
                    break;
                }

                case "add_display":
                {
                    error = device.AddDisplay(action.Request);
                    break;
                }

                case "turn_off_alarm":
                {
                    error = device.TurnAlarm(action.Request, false);
                    break;
                }

                case "turn_on_alarm":
                {
                    error = device.TurnAlarm(action.Request, true);
                    break;
                }

                case "blink_leds":
                {
                    // TurnLeds takes a mode number: 2 blinks, 1 turns the LEDs on and 0 turns them
                    // off, as the three LED actions use it.
                    error = device.TurnLeds(action.Request, 2);
                    break;
                }

                case "turn_on_leds":
                {
                    error = device.TurnLeds(action.Request, 1);
                    break;
                }

                case "turn_off_leds":
                {
                    error = device.TurnLeds(action.Request, 0);
                    break;
                }

                default:
                {
                    error = new Errors("Action " + action.Id.Name + " is not supported");
                    break;
                }
            }

            // Every action, unsupported ones included, gets exactly one response: failures carry
            // the error message as a string value, while successes echo the request's input.
            if (error != null)
            {
                _logger.LogError("Error while processing action: " + action.Id + ". Error: " + error.Message);
                Service.ResponseToAction(ProtoUtils.ActionResponse(
                    action.Id.ThingId,
                    action.Request.ActionId,
                    action.Id.Name,
                    Api.ResponseStatus.Failed,
                    Google.Protobuf.WellKnownTypes.Value.ForString(error.Message)));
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

            return error;
        }

        /// <summary>
        /// Clear all resources used by the Agent.
        /// </summary>
        public Errors Close()
        {
            _logger.LogWarning("Closing agent");
            Errors err = null;
            try
            {
                _logger.LogDebug("Cleaning agent cache");
                // Cache is null if Initialize never ran; the null-conditional then leaves tasks
                // null and the cleanup is skipped.
                var tasks = Cache
                    ?.All()
                    .Select(device => new Task(device.Dispose))
                    .ToList();
                if (tasks != null)
                {
                    // The tasks are created unstarted, so they must be started here or WhenAll
                    // would never complete; each one disposes one device.
                    Parallel.ForEach(tasks, (task) => task.Start());

                    // The cache is cleaned only after every dispose task ends, and a cancelled Ctx
                    // ends the wait with an exception that becomes the returned error.
                    Task.WhenAll(tasks).ContinueWith(done => { Cache?.Clean(); }, Ctx)
                        .Wait(Ctx);
                }
            }
            catch (Exception e)
            {
                err = new Errors(e.Message);
            }

            return err;
        }

        /// <summary>
        /// Indicates if agent is connected
        /// </summary>
        private bool Ready()
        {
            // Any other status, including the Connecting set by Initialize, counts as not ready.
            return Status == Gateway.ComState.Types.ComStatus.Connected;
        }
    }
}
