/*
 * Keeps the cached state of one device reached through an IConnector. That state is a
 * configuration with address, port and a list of label strings, a concurrent map of properties
 * named label_<label>_<suffix>, and a queue of pending actions. Connect reads the saved
 * configuration, builds a Connector, initialises its labels and calls RebuildProperties. That asks
 * the IService to delete the properties of labels dropped by SaveConfiguration and to create the
 * four per-label properties (jobs, displays, leds, alarm), each seeded with an empty value. Writes
 * and actions go to the connector first, then update the cached Property and push its value
 * through IService.UpdateValue, and connector events update the same cache. Scalar fields, the
 * queue and the configuration are guarded by one Mutex, while properties rely on
 * ConcurrentDictionary compare-and-swap updates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using common_agent;
using Gateway;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using PTLConnector;
using PTLUtils;
using Action = Gateway.Action;

namespace PTLAgent
{
    public class Device : IDevice
    {
        private readonly ulong _id;
        /// <summary>
        /// Keyed by the property's Id.Name, for example label_A1_jobs. Entries are replaced by
        /// cloning the current instance and calling TryUpdate against it, so a replacement only
        /// lands if no other thread swapped the entry in between.
        /// </summary>
        private readonly ConcurrentDictionary<string, Property> _properties;
        /// <summary>
        /// Labels that were in the previous configuration but not in the new one. SaveConfiguration
        /// fills it and RemoveLabels drains it during RebuildProperties. Being keyed by the label
        /// string, a label dropped twice is stored once.
        /// </summary>
        private readonly ConcurrentDictionary<string, Value> _removeLabels;
        /// <summary>
        /// Per-label error notes written by _Connector_LabelErrorEvent; while it holds any entry,
        /// the reported state is with_error.
        /// </summary>
        private readonly ErrorNotifications _notifications;
        /// <summary>
        /// Guards _stateUpdate, _autoReconnect, _pendingActions, _attributes and _config. A Mutex
        /// belongs to the thread that acquired it and may be re-entered by that thread, so ThingId
        /// can be called while it is held; ReleaseMutex must run on the acquiring thread.
        /// </summary>
        private readonly Mutex _lock;
        private readonly Queue<Action> _pendingActions;
        /// <summary>
        /// Debug when the constructor got debugConnector true, otherwise None; handed to every
        /// Connector built by Connect.
        /// </summary>
        private readonly LogLevel _logLevelConnector;
        /// <summary>
        /// Linked to the token given to InitDevice, so cancelling that token also cancels this
        /// source.
        /// </summary>
        private CancellationTokenSource _ctx;
        private IService _sender;
        private Config _config;
        private bool _autoReconnect;
        private Struct _attributes;
        private bool _stateUpdate;
        /// <summary>
        /// Set true only at the end of a fully successful Connect and cleared by Disconnect; the
        /// Connected setter writes it without taking _lock.
        /// </summary>
        private bool _isConnected;

        public IConnector Connector { get; set; }

        /// <summary>
        /// Write-only; IsConnected still also requires a non-null Connector.
        /// </summary>
        public bool Connected
        {
            set => _isConnected = value;
        }

        /// <summary>
        /// Starts with auto-reconnect and state updates off and with empty maps and queue; _config
        /// and _attributes stay null until SaveConfiguration and UpdateAttributes are called.
        /// </summary>
        public Device(ulong id, IService sender, CancellationToken ctx, bool debugConnector)
        {
            _id = id;
            _sender = sender;
            _lock = new Mutex();
            _properties = new ConcurrentDictionary<string, Property>();
            _removeLabels = new ConcurrentDictionary<string, Value>();
            _autoReconnect = false;
            _pendingActions = new Queue<Action>();
            _stateUpdate = false;
            _notifications = new ErrorNotifications();
            _logLevelConnector = debugConnector ? LogLevel.Debug : LogLevel.None;

            InitDevice(ctx, sender);
        }

        /// <summary>
        /// Replaces _ctx with a source linked to ctx and swaps the sender; always returns null.
        /// </summary>
        public Errors InitDevice(CancellationToken ctx, IService sender)
        {
            _ctx = CancellationTokenSource.CreateLinkedTokenSource(ctx);
            _sender = sender;

            return null;
        }

        /// <summary>
        /// _id is readonly, yet the read still goes through the mutex like the other getters.
        /// </summary>
        public ulong ThingId()
        {
            _lock.WaitOne();
            try
            {
                return _id;
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        public bool StateUpdate()
        {
            _lock.WaitOne();
            try
            {
                return _stateUpdate;
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        public void EnableStateUpdate(bool value)
        {
            _lock.WaitOne();
            try
            {
                _stateUpdate = value;
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        public bool AutoReconnect()
        {
            _lock.WaitOne();
            try
            {
                return _autoReconnect;
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        public void EnableAutoReconnect(bool value)
        {
            _lock.WaitOne();
            try
            {
                _autoReconnect = value;
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Queued actions wait here until AllPendingActions hands them all over at once.
        /// </summary>
        public void AddPendingAction(Action action)
        {
            _lock.WaitOne();
            try
            {
                _pendingActions.Enqueue(action);
            }
            finally
            {
                _lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a copy of the queue and empties the device's own under the lock, so the caller
        /// owns what it dequeues.
        /// </summary>
        public Queue<Action> AllPendingActions()
        {
            Queue<Action> tmpPendingActions = null;
            _lock.WaitOne();
            try
            {
                // The Queue copy constructor enumerates in dequeue order, so the copy keeps
                // first-in-first-out order.
                tmpPendingActions = new Queue<Action>(_pendingActions);
                _pendingActions.Clear();
            }
            finally
            {
                _lock.ReleaseMutex();
            }

            return tmpPendingActions;
        }

        /// <summary>
        /// Protobuf Struct equality compares contents. The first call, or any call with a different
        /// struct, stores the passed instance and returns (true, null), while a call with an equal
        /// struct returns (false, null). An exception inside the lock comes back as Errors instead
        /// of escaping.
        /// </summary>
        public (bool, Errors) UpdateAttributes(Struct attrs)
        {
            Errors error = null;
            bool updated = false;

            _lock.WaitOne();

            try
            {
                if (_attributes == null || !_attributes.Equals(attrs))
                {
                    _attributes = attrs;
                    updated = true;
                }
            }
            catch (Exception e)
            {
                error = new Errors(e.Message);
            }
            finally
            {
                _lock.ReleaseMutex();
            }

            return (updated, error);
        }

        /// <summary>
        /// Returns the names of the configuration keys whose values changed. The first save, or one
        /// over a stored config with a null Value, reports address, port and labels. Later saves
        /// compare each of the three fields and copy only the changed ones into the stored Struct
        /// in place. A missing key makes the MapField indexer throw; that is caught and returned as
        /// Errors, and fields copied before the throw stay changed.
        /// </summary>
        public (Dictionary<string, bool>, Errors) SaveConfiguration(Config config)
        {
            Errors innerError = null;
            var updatedKeys = new Dictionary<string, bool>();

            _lock.WaitOne();


            try
            {
                if (_config?.Value == null)
                {
                    // The first save keeps the caller's instance itself; later saves mutate
                    // _config.Value.Fields rather than replacing _config.
                    _config = config;
                    updatedKeys.Add("address", true);
                    updatedKeys.Add("port", true);
                    updatedKeys.Add("labels", true);
                }
                else if (!_config.Value.Equals(config.Value))
                {
                    MapField<string, Value> oldFields = _config.Value.Fields;
                    MapField<string, Value> newFields = config.Value.Fields;
                    // Example: old address and labels equal the new ones but port goes from 80 to
                    // 81, so only port is copied and the result is {port: true}.
                    if (!oldFields["address"].Equals(newFields["address"]))
                    {
                        _config.Value.Fields["address"] = newFields["address"];
                        updatedKeys.Add("address", true);
                    }

                    if (!oldFields["port"].Equals(newFields["port"]))
                    {
                        _config.Value.Fields["port"] = newFields["port"];
                        updatedKeys.Add("port", true);
                    }

                    if (!oldFields["labels"].Equals(newFields["labels"]))
                    {
                        // Each old label is searched among the new labels by StringValue, and
                        // those not found are queued for deletion. Example: old [A1, A2], new [A2,
                        // A3] queues A1. A3 is not handled here; CreateLabels later creates its
                        // properties because none are cached.
                        foreach (var oldLabel in oldFields["labels"].ListValue.Values)
                        {
                            var toRemove = true;
                            foreach (var newLabel in newFields["labels"].ListValue.Values)
                            {
                                if (oldLabel.StringValue == newLabel.StringValue)
                                {
                                    toRemove = false;
                                    break;
                                }
                            }

                            if (toRemove)
                                _removeLabels.AddOrUpdate(oldLabel.StringValue, oldLabel, (k, _) => oldLabel);
                        }


                        // The whole new list replaces the old one, so order and additions follow
                        // the new configuration.
                        _config.Value.Fields["labels"] = newFields["labels"];
                        updatedKeys.Add("labels", true);
                    }
                }
            }
            catch (Exception e)
            {
                innerError = new Errors(e.Message);
            }
            finally
            {
                _lock.ReleaseMutex();
            }

            return (updatedKeys, innerError);
        }

        /// <summary>
        /// Returns ErrConfigNotFound before anything is saved. Otherwise it returns the live
        /// Struct, so the caller sees later in-place changes made by SaveConfiguration.
        /// </summary>
        public (Struct, Errors) ConfigurationValue()
        {
            if (_config == null)
                return (null, Constants.ErrConfigNotFound);

            Struct value = null;
            _lock.WaitOne();
            try
            {
                value = _config.Value;
            }
            finally
            {
                _lock.ReleaseMutex();
            }

            return (value, null);
        }

        /// <summary>
        /// Needs a configuration to have been saved, since it dereferences _config.Value; the
        /// returned map is the live one.
        /// </summary>
        public MapField<string, Value> ConfigurationFields()
        {
            MapField<string, Value> value = null;
            _lock.WaitOne();
            try
            {
                value = _config.Value.Fields;
            }
            finally
            {
                _lock.ReleaseMutex();
            }

            return value;
        }

        /// <summary>
        /// Gives (null, ErrNotFound) for an unknown name. A found Property is the cached instance
        /// itself, so changing it changes the cache.
        /// </summary>
        public (Property, Errors) FindProperty(string name)
        {
            Errors error = null;
            if (!_properties.TryGetValue(name, out var prop))
                error = Constants.ErrNotFound;

            return (prop, error);
        }

        /// <summary>
        /// Adds a new property or replaces an existing one. The flag is true only when an existing
        /// entry was replaced; a fresh add returns (false, null). If another thread changes the
        /// entry between FindProperty and TryUpdate, TryUpdate returns false and no error is
        /// reported. If another thread adds the same name first, TryAdd fails and an error is
        /// returned.
        /// </summary>
        public (bool, Errors) SaveProperty(Property property)
        {
            Errors error = null;
            bool updated = false;

            try
            {
                var (previous, notFound) = FindProperty(property.Id.Name);
                if (notFound == null)
                {
                    updated = _properties.TryUpdate(property.Id.Name, property, previous);
                }
                else if (!_properties.TryAdd(property.Id.Name, property))
                {
                    return (false, new Errors("Property " + property.Id.Name + " was not saved"));
                }
            }
            catch (Exception e)
            {
                error = new Errors(e.Message);
            }

            return (updated, error);
        }

        /// <summary>
        /// Always returns null; unknown names are ignored.
        /// </summary>
        public Errors DeleteProperty(string name)
        {
            if (!_properties.ContainsKey(name))
                return null;

            _properties.TryRemove(name, out var _);
            return null;
        }

        /// <summary>
        /// Runs in a fixed order: validate the configured labels, delete properties of dropped
        /// labels, create the properties missing for current labels, then seed and push each
        /// created value. Every request waits up to five seconds. The first service or save error
        /// is returned at once, and steps already done stay done.
        /// </summary>
        public Errors RebuildProperties()
        {
            var (labels, error) = GetLabels();
            if (error != null)
            {
                return error;
            }

            // _removeLabels is emptied while these commands are built, before any delete request
            // is sent.
            var removeLabels = RemoveLabels();
            if (removeLabels.Count > 0)
            {
                foreach (var toRemove in removeLabels)
                {
                    var (response, responseError) =
                        _sender.SynchronousRequestCommand(toRemove, TimeSpan.FromSeconds(5));
                    if (responseError != null)
                    {
                        return responseError;
                    }

                    // The cache entry removed is the one named in the service's reply, not in the
                    // request.
                    DeleteProperty(response[0].Delete.Id.Name);
                }
            }

            // Only properties absent from the cache get a Create command, so a rebuild on an
            // unchanged configuration sends none.
            var newLabels = CreateLabels(labels);
            foreach (var toCreate in newLabels)
            {
                var (response, responseError) = _sender.SynchronousRequestCommand(toCreate, TimeSpan.FromSeconds(5));
                if (responseError != null)
                {
                    return responseError;
                }

                // The property returned by the service goes into the cache before its seed value
                // is chosen, so the later clone-and-swap finds it.
                var createdProp = response[0].Property;
                (_, responseError) = SaveProperty(createdProp);
                if (responseError != null)
                {
                    return responseError;
                }

                // The seed is chosen by substring of the name, checked in this order: alarm gets
                // false, leds nine zeros, jobs and displays five empty slots each. A name matching
                // none is skipped without pushing a value.
                var value = Value.ForNull();
                if (createdProp.Id.Name.Contains("alarm"))
                {
                    value = Value.ForBool(false);
                }
                else if (createdProp.Id.Name.Contains("leds"))
                {
                    // Nine entries, one per LED index; TurnLeds and WriteProperty index this list
                    // by LED number, so it covers LEDs 0 to 8.
                    value = Value.ForList(new Value[]
                    {
                        Value.ForNumber(0), Value.ForNumber(0), Value.ForNumber(0),
                        Value.ForNumber(0), Value.ForNumber(0), Value.ForNumber(0),
                        Value.ForNumber(0), Value.ForNumber(0), Value.ForNumber(0)
                    });
                }
                else if (createdProp.Id.Name.Contains("jobs"))
                {
                    // Five slots with null job and count; HandleJobs fills the first null slot or
                    // the slot already holding the same job number.
                    var emptyJobs = new List<Value>();
                    emptyJobs.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"job", Value.ForNull()}, {"count", Value.ForNull()}
                        }
                    }));
                    emptyJobs.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"job", Value.ForNull()}, {"count", Value.ForNull()}
                        }
                    }));
                    emptyJobs.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"job", Value.ForNull()}, {"count", Value.ForNull()}
                        }
                    }));
                    emptyJobs.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"job", Value.ForNull()}, {"count", Value.ForNull()}
                        }
                    }));
                    emptyJobs.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"job", Value.ForNull()}, {"count", Value.ForNull()}
                        }
                    }));

                    value = Value.ForList(emptyJobs.ToArray());
                }
                else if (createdProp.Id.Name.Contains("displays"))
                {
                    // Five slots with null page and text, filled by HandleDisplays on the same
                    // rule keyed on page.
                    var emptyDisplay = new List<Value>();
                    emptyDisplay.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"page", Value.ForNull()},
                            {"text", Value.ForNull()}
                        }
                    }));
                    emptyDisplay.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"page", Value.ForNull()},
                            {"text", Value.ForNull()}
                        }
                    }));
                    emptyDisplay.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"page", Value.ForNull()},
                            {"text", Value.ForNull()}
                        }
                    }));
                    emptyDisplay.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"page", Value.ForNull()},
                            {"text", Value.ForNull()}
                        }
                    }));
                    emptyDisplay.Add(Value.ForStruct(new Struct()
                    {
                        Fields =
                        {
                            {"page", Value.ForNull()},
                            {"text", Value.ForNull()}
                        }
                    }));

                    value = Value.ForList(emptyDisplay.ToArray());
                }
                else
                {
                    continue;
                }

                // The seed is pushed to the service before the cache is updated.
                _sender.UpdateValue(ProtoUtils.DeltaSingleRead(createdProp.Id.ThingId, createdProp.Id.Name, value));

                // A clone carrying the seed replaces the cached entry only if it is still the
                // instance just read.
                if (_properties.TryGetValue(createdProp.Id.Name, out var prevProp))
                {
                    var newProp = prevProp.Clone();
                    newProp.Value = value;
                    _properties.TryUpdate(createdProp.Id.Name, newProp, prevProp);
                }
            }

            return null;
        }

        /// <summary>
        /// Checks run in order: the property exists, the device is connected, the name splits on
        /// '_' into exactly three parts, and the middle part converts with Utils.StringToByteArray.
        /// Only then is the suffix dispatched. Example: label_L1_leds splits into label, L1 and
        /// leds. A label containing '_' gives more than three parts and is rejected.
        /// </summary>
        public Errors WriteProperty(Write write)
        {
            var (prop, findPropError) = FindProperty(write.Id.Name);

            if (findPropError != null)
                return new Errors("Property " + write.Id.Name + " " + findPropError.Message);

            if (!IsConnected())
                return new Errors("Error writing property " + write.Id.Name + ": " +
                                  Constants.ErrDeviceNotConnected.Message);

            var nameSplit = write.Id.Name.Split('_');
            if (nameSplit.Length != 3)
                return new Errors("Property name " + write.Id.Name + " is invalid");

            try
            {
                // The converted bytes are discarded; this call only proves the label converts
                // without throwing.
                Utils.StringToByteArray(nameSplit[1]);
            }
            catch
            {
                return new Errors("Property name " + write.Id.Name + " cannot be encoded");
            }

            Errors error = null;
            var label = nameSplit[1];
            var suffix = nameSplit[2];
            List<Job> jobs;
            switch (suffix)
            {
                // Each entry's job and count are parsed from the Value's string form, so a value
                // that is not a whole number in range throws, and that exception leaves this
                // method. The cache is updated for each job before SetMaterial sends the whole
                // list for the label.
                case "jobs":
                    jobs = new List<Job>();
                    foreach (var job in write.Value.ListValue.Values)
                    {
                        var iotJob = new Job()
                        {
                            JobOrder = Convert.ToByte(job.StructValue.Fields["job"].ToString()),
                            MaterialCount =
                                Convert.ToUInt16(job.StructValue.Fields["count"].ToString())
                        };
                        HandleJobs(write.Id.Name, iotJob);
                        jobs.Add(iotJob);
                    }

                    error = Connector.SetMaterial(label, jobs);
                    break;
                case "displays":
                    jobs = new List<Job>();
                    foreach (var job in write.Value.ListValue.Values)
                    {
                        // Page numbers are parsed like job numbers, and the text passes through
                        // Utils.StringToString before reaching the connector.
                        var iotDisplay = new Job()
                        {
                            JobOrder = Convert.ToByte(job.StructValue.Fields["page"].ToString()),
                            DataToShow = Utils.StringToString(job.StructValue.Fields["text"]
                                .StringValue)
                        };
                        HandleDisplays(write.Id.Name, iotDisplay);
                        jobs.Add(iotDisplay);
                    }

                    error = Connector.ShowControl(label, jobs);
                    break;
                case "alarm":
                    // true is sent as 1 and false as 0; the cached value changes only when the
                    // connector reports no error.
                    error = Connector.AlarmControl(label, write.Value.BoolValue ? 1 : 0);
                    if (error == null)
                        prop.Value = Value.ForBool(write.Value.BoolValue);
                    break;
                case "leds":
                    // i is the LED index, taken from the position in the list. The loop stops at
                    // the first LED the connector rejects, and LEDs set before it keep their new
                    // state.
                    byte i = 0;
                    foreach (var status in write.Value.ListValue.Values)
                    {
                        var ledStatus = Convert.ToByte(status.NumberValue);
                        error = Connector.LedControl(label, i, ledStatus);
                        if (error != null)
                            break;

                        // The cache keeps the state of each LED the connector took.
                        if (i < prop.Value.ListValue.Values.Count)
                            prop.Value.ListValue.Values[i] = Value.ForNumber(ledStatus);
                        i++;
                    }

                    break;
                default:
                    // Any suffix other than jobs, displays, alarm or leds is refused before
                    // anything is sent.
                    return new Errors("Property " + write.Id.Name + ": Suffix " + suffix + " does not match any rule");
            }

            // A connector error is wrapped with the property name; cache changes already made stay
            // in place.
            if (error != null)
                return new Errors("Error writing property " + write.Id.Name + ": " + error.Message);

            return null;
        }

        /// <summary>
        /// Expects a struct input with label, job and count. Surrounding double quotes are trimmed
        /// from the label, so "A1" in quotes maps to label_A1_jobs. The cache is updated and pushed
        /// only after SetMaterial succeeds.
        /// </summary>
        public Errors AddJob(Api.ActionRequested request)
        {
            if (!IsConnected())
                return Constants.ErrDeviceNotConnected;

            var jobs = new List<Job>();

            var fields = request.Input.StructValue.Fields;
            var label = fields["label"].StringValue.Trim('"');
            var (propJobs, error) = FindProperty("label_" + label + "_jobs");
            // The FindProperty error is not used; the null property alone decides the early
            // return.
            if (propJobs == null)
            {
                return new Errors("There is no property associated with label " + label);
            }

            Job job = new Job()
            {
                JobOrder = Convert.ToByte(fields["job"].ToString()),
                MaterialCount = Convert.ToUInt16(fields["count"].ToString())
            };
            jobs.Add(job);
            error = Connector.SetMaterial(label, jobs);
            if (error != null)
            {
                return error;
            }

            HandleJobs(propJobs.Id.Name, job);
            UpdateToIotHub(propJobs.Id.Name);
            return null;
        }

        /// <summary>
        /// Same flow as AddJob with page and text fields, ShowControl and the
        /// label_&lt;label&gt;_displays property.
        /// </summary>
        public Errors AddDisplay(Api.ActionRequested request)
        {
            if (!IsConnected())
                return Constants.ErrDeviceNotConnected;

            var jobs = new List<Job>();

            var fields = request.Input.StructValue.Fields;
            var label = fields["label"].StringValue.Trim('"');
            var (propJobs, error) = FindProperty("label_" + label + "_displays");
            if (propJobs == null)
            {
                return new Errors("There is no property associated with label " + label);
            }

            Job job = new Job()
            {
                JobOrder = Convert.ToByte(fields["page"].ToString()),
                DataToShow = Utils.StringToString(fields["text"].StringValue)
            };
            jobs.Add(job);
            error = Connector.ShowControl(label, jobs);
            if (error != null)
            {
                return error;
            }

            HandleDisplays(propJobs.Id.Name, job);
            UpdateToIotHub(propJobs.Id.Name);
            return null;
        }

        /// <summary>
        /// Unlike the other actions, the input is the plain label string, used without trimming
        /// quotes.
        /// </summary>
        public Errors TurnAlarm(Api.ActionRequested request, bool enabled)
        {
            if (!IsConnected())
                return Constants.ErrDeviceNotConnected;

            var label = request.Input.StringValue;
            var (prop, error) = FindProperty("label_" + label + "_alarm");
            if (prop == null)
            {
                return new Errors("There is no property associated with label " + label);
            }

            int alarmStatus = enabled ? 1 : 0;
            error = Connector.AlarmControl(label, alarmStatus);
            if (error != null)
            {
                return error;
            }

            // This sets the value on the cached instance itself, once the connector took it.
            prop.Value = Value.ForBool(enabled);

            // A clone carrying the new value replaces the entry, provided it is still the instance
            // read here.
            if (_properties.TryGetValue(prop.Id.Name, out var prevProp))
            {
                var newProp = prevProp.Clone();
                newProp.Value = prop.Value;
                _properties.TryUpdate(prop.Id.Name, newProp, prevProp);
            }

            UpdateToIotHub(prop.Id.Name);
            return null;
        }

        /// <summary>
        /// Applies one status to each LED index listed in the leds field. Example: cached
        /// [0,1,0,…], leds [0,1], status 1 sends only LED 0, since LED 1 already shows 1. The first
        /// connector error is returned, and LEDs handled before it keep their change.
        /// </summary>
        public Errors TurnLeds(Api.ActionRequested request, int status)
        {
            if (!IsConnected())
                return Constants.ErrDeviceNotConnected;

            var fields = request.Input.StructValue.Fields;
            var label = fields["label"].StringValue.Trim('"');
            var (prop, getPropError) = FindProperty("label_" + label + "_leds");
            if (prop == null)
            {
                return new Errors("There is no property associated with label " + label);
            }

            var selected = fields["leds"];
            foreach (var id in selected.ListValue.Values)
            {
                // Convert.ToByte throws when status is outside 0 to 255.
                var ledStatus = Convert.ToByte(status);
                // Convert.ToByte rounds a double to the nearest integer, with ties going to the
                // even one, so 2.5 selects LED 2.
                var led = Convert.ToByte(id.NumberValue);
                if ((int) (prop.Value.ListValue.Values[led].NumberValue) != ledStatus)
                {
                    // The cached instance is changed only after the hardware call succeeded.
                    var error = Connector.LedControl(label, led, ledStatus);
                    if (error != null)
                    {
                        return error;
                    }

                    prop.Value.ListValue.Values[led] = Value.ForNumber(ledStatus);
                }

                // The cache entry is swapped for a clone after each LED, not once at the end.
                if (_properties.TryGetValue(prop.Id.Name, out var prevProp))
                {
                    var newProp = prevProp.Clone();
                    newProp.Value.ListValue.Values[led] = prop.Value.ListValue.Values[led];
                    _properties.TryUpdate(prop.Id.Name, newProp, prevProp);
                }

                // The value is pushed once per listed LED, so three selected LEDs produce three
                // updates.
                UpdateToIotHub(prop.Id.Name);
            }

            return null;
        }

        /// <summary>
        /// Needs a saved configuration. The port is cast from a double, so any fraction is dropped.
        /// Steps run in order: tear down any old connector, build and connect a new one, initialise
        /// labels, rebuild properties. _isConnected turns true only after all of them succeed; on
        /// any failure the device still reports disconnected even though Connector is set.
        /// </summary>
        public Errors Connect()
        {
            if (IsConnected())
                return null;

            var fields = ConfigurationFields();
            var address = fields["address"].StringValue;
            var port = (int) fields["port"].NumberValue;
            // A connector left by an earlier Connect call is closed and its handlers removed
            // before the new one gets its own.
            if (Connector != null)
            {
                Connector.Disconnect();
                Connector.JobCompletedEvent -= _Connector_JobCompletedEvent;
                Connector.LabelErrorEvent -= _Connector_LabelErrorEvent;
            }

            Connector = new Connector(new PtlGateway(address, port, "", ""), _logLevelConnector);
            Connector.JobCompletedEvent += _Connector_JobCompletedEvent;
            Connector.LabelErrorEvent += _Connector_LabelErrorEvent;
            // .Result blocks this thread until the connector's task completes; an exception from
            // it arrives wrapped in an AggregateException.
            var connError = Connector.Connect().Result;
            if (connError != null) return connError;

            // GetLabels refuses repeated labels before any label reaches InitLabel.
            var (labels, getLabelsError) = GetLabels();
            if (getLabelsError != null) return getLabelsError;

            connError = Connector.InitLabel(labels);
            if (connError != null) return connError;

            connError = RebuildProperties();
            if (connError != null)
            {
                return connError;
            }

            _isConnected = true;
            return null;
        }

        /// <summary>
        /// Both conditions are needed, since the Connected setter can set the flag while no
        /// connector exists.
        /// </summary>
        public bool IsConnected()
        {
            return _isConnected && Connector != null;
        }

        /// <summary>
        /// Keeps the Connector object and its event handlers; the next Connect detaches them.
        /// Returns the connector's error, or null when there is no connector.
        /// </summary>
        public Errors Disconnect()
        {
            var error = Connector?.Disconnect();
            _isConnected = false;
            return error;
        }

        /// <summary>
        /// The connector is disconnected before the cache is cleared and the mutex disposed; after
        /// this, any method that waits on _lock throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _properties.Clear();
            _lock?.Dispose();
            _ctx?.Dispose();
        }

        /// <summary>
        /// Builds one PtlLabel per configured label string, with its address from
        /// Utils.StringToByteArray and the string as name and id. Example: [A1, A1] returns the
        /// error "Label A1 is repeated" and no list. A conversion exception is not caught here.
        /// </summary>
        private (List<PtlLabel>, Errors) GetLabels()
        {
            var labels = new List<PtlLabel>();
            var tmpLabels = new List<string>();
            foreach (var label in ConfigurationFields()["labels"].ListValue.Values)
            {
                var strLabel = label.StringValue;
                if (tmpLabels.Contains(strLabel))
                {
                    return (null, new Errors("Label " + strLabel + " is repeated"));
                }

                tmpLabels.Add(strLabel);

                labels.Add(new PtlLabel()
                {
                    Address = Utils.StringToByteArray(strLabel), Name = strLabel, Id = strLabel
                });
            }

            return (labels, null);
        }

        /// <summary>
        /// For each label queued by SaveConfiguration, one Delete command is added for each of its
        /// four properties found in the cache. ToArray takes a snapshot, and the queue is cleared
        /// before the list is returned.
        /// </summary>
        private List<CommandRequest> RemoveLabels()
        {
            var commands = new List<CommandRequest>();
            var commandType = CommandRequest.Types.CommandType.Delete;
            foreach (var (k, _) in _removeLabels.ToArray())
            {
                var basePropName = "label_" + k;
                var propName = basePropName + "_jobs";
                if (_properties.ContainsKey(propName))
                {
                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, null));
                }

                propName = basePropName + "_displays";
                if (_properties.ContainsKey(propName))
                {
                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, null));
                }

                propName = basePropName + "_leds";
                if (_properties.ContainsKey(propName))
                {
                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, null));
                }

                propName = basePropName + "_alarm";
                if (_properties.ContainsKey(propName))
                {
                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, null));
                }
            }

            _removeLabels.Clear();
            return commands;
        }

        /// <summary>
        /// For each label, a Create command is added for each of its four properties not yet
        /// cached. The metadata has a title, readOnly true and type array, except alarm, which is
        /// boolean. Example: a new label A1 yields four commands titled from "Label A1 - Jobs" to
        /// "Label A1 - Alarm".
        /// </summary>
        private List<CommandRequest> CreateLabels(List<PtlLabel> labels)
        {
            var commands = new List<CommandRequest>();
            var commandType = CommandRequest.Types.CommandType.Create;

            foreach (var label in labels)
            {
                var basePropDescr = "Label " + label.Name;
                var basePropName = "label_" + label.Name;
                var propName = basePropName + "_jobs";
                Struct metadata;
                if (!_properties.ContainsKey(propName))
                {
                    metadata = new Struct();
                    metadata.Fields["title"] = Value.ForString(basePropDescr + " - Jobs");
                    metadata.Fields["readOnly"] = Value.ForBool(true);
                    metadata.Fields["type"] = Value.ForString("array");

                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, metadata));
                }

                propName = basePropName + "_displays";
                if (!_properties.ContainsKey(propName))
                {
                    metadata = new Struct();
                    metadata.Fields["title"] = Value.ForString(basePropDescr + " - Display");
                    metadata.Fields["readOnly"] = Value.ForBool(true);
                    metadata.Fields["type"] = Value.ForString("array");

                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, metadata));
                }

                propName = basePropName + "_leds";
                if (!_properties.ContainsKey(propName))
                {
                    metadata = new Struct();
                    metadata.Fields["title"] = Value.ForString(basePropDescr + " - LEDs");
                    metadata.Fields["readOnly"] = Value.ForBool(true);
                    metadata.Fields["type"] = Value.ForString("array");

                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, metadata));
                }

                propName = basePropName + "_alarm";
                if (!_properties.ContainsKey(propName))
                {
                    metadata = new Struct();
                    metadata.Fields["title"] = Value.ForString(basePropDescr + " - Alarm");
                    metadata.Fields["readOnly"] = Value.ForBool(true);
                    metadata.Fields["type"] = Value.ForString("boolean");

                    commands.Add(SingleCommandBuilder.CreateCommand(ThingId(), propName, commandType, metadata));
                }
            }

            return commands;
        }

        /// <summary>
        /// For each reported label, a first ErrorCode byte of 0xE1 removes its notification, and
        /// any other value saves one naming the code. The state pushed afterwards is with_error
        /// with the combined message while any notification remains; otherwise it is connected or
        /// disconnected.
        /// </summary>
        private void _Connector_LabelErrorEvent(List<PtlLabel> labels)
        {
            foreach (var label in labels)
            {
                if (label.ErrorCode[0] == 0xE1)
                {
                    _notifications.Remove(label.Name);
                }
                else
                {
                    _notifications.Save(label.Name, new Errors("Error code " + Utils.ByteToString(label.ErrorCode)));
                }
            }

            if (_notifications.Count() > 0)
            {
                _sender.UpdateValue(ProtoUtils.StateUpdate(ThingId(), "with_error", _notifications.Message()));
            }
            else
            {
                var status = IsConnected() ? "connected" : "disconnected";
                _sender.UpdateValue(ProtoUtils.StateUpdate(ThingId(), status, ""));
            }
        }

        /// <summary>
        /// Each completed job updates both the jobs and the displays property of its base label and
        /// pushes both. A missing property is skipped by HandleJobs, HandleDisplays and
        /// UpdateToIotHub without error.
        /// </summary>
        private void _Connector_JobCompletedEvent(List<Job> jobs)
        {
            foreach (var job in jobs)
            {
                HandleJobs("label_" + job.BaseLabelAddressStr + "_jobs", job);
                HandleDisplays("label_" + job.BaseLabelAddressStr + "_displays", job);
                UpdateToIotHub("label_" + job.BaseLabelAddressStr + "_jobs");
                UpdateToIotHub("label_" + job.BaseLabelAddressStr + "_displays");
            }
        }

        /// <summary>
        /// Mutates the cached list in place, scanning slots in order and writing into the first
        /// slot that is null or already holds the same job number. Example: slots [{job 2, count
        /// 5}, {null}, …] and job 2 with count 7 update slot 0; job 4 fills slot 1. When all five
        /// slots hold other job numbers, nothing changes.
        /// </summary>
        private void HandleJobs(string propertyName, Job job)
        {
            var (prop, getError) = FindProperty(propertyName);
            if (prop == null)
            {
                return;
            }

            var jobs = prop.Value.ListValue.Values;

            for (int i = 0; i < jobs.Count; i++)
            {
                var search = jobs[i];
                var fields = search.StructValue.Fields;
                // A job field that is neither null nor a number reads NumberValue as 0, so it
                // matches job order 0.
                if (fields["job"].KindCase == Value.KindOneofCase.NullValue)
                {
                    jobs[i].StructValue.Fields["job"] = Value.ForNumber(job.JobOrder);
                    jobs[i].StructValue.Fields["count"] = Value.ForNumber(job.MaterialCount);
                    break;
                }
                else if ((int) (fields["job"].NumberValue) == job.JobOrder)
                {
                    jobs[i].StructValue.Fields["job"] = Value.ForNumber(job.JobOrder);
                    jobs[i].StructValue.Fields["count"] = Value.ForNumber(job.MaterialCount);
                    break;
                }
            }

            // The list is rewrapped in a new Value holding the same slot instances, then a clone
            // with it replaces the entry if unchanged since read.
            prop.Value = Value.ForList(jobs.ToArray());
            if (_properties.TryGetValue(propertyName, out var prevProp))
            {
                var newProp = prevProp.Clone();
                newProp.Value = prop.Value;
                _properties.TryUpdate(propertyName, newProp, prevProp);
            }
        }

        /// <summary>
        /// Same slot rule as HandleJobs, keyed on page, with the text taken from
        /// job.DataToShowStr().
        /// </summary>
        private void HandleDisplays(string propertyName, Job job)
        {
            var (prop, getError) = FindProperty(propertyName);
            if (prop == null)
            {
                return;
            }

            var displays = prop.Value.ListValue.Values;

            for (int i = 0; i < displays.Count; i++)
            {
                var fields = displays[i].StructValue.Fields;
                if (fields["page"].KindCase == Value.KindOneofCase.NullValue)
                {
                    displays[i].StructValue.Fields["page"] = Value.ForNumber(job.JobOrder);
                    displays[i].StructValue.Fields["text"] =
                        Value.ForString(job.DataToShowStr());
                    break;
                }
                else if ((int) fields["page"].NumberValue == job.JobOrder)
                {
                    displays[i].StructValue.Fields["page"] = Value.ForNumber(job.JobOrder);
                    displays[i].StructValue.Fields["text"] =
                        Value.ForString(job.DataToShowStr());
                    break;
                }
            }

            prop.Value = Value.ForList(displays.ToArray());
            if (_properties.TryGetValue(propertyName, out var prevProp))
            {
                var newProp = prevProp.Clone();
                newProp.Value = prop.Value;
                _properties.TryUpdate(propertyName, newProp, prevProp);
            }
        }

        /// <summary>
        /// Sends the cached value as a single-property delta using this device's ThingId; nothing
        /// is sent for an unknown property.
        /// </summary>
        private void UpdateToIotHub(string propertyName)
        {
            var (prop, getError) = FindProperty(propertyName);
            if (prop == null) return;

            _sender.UpdateValue(ProtoUtils.DeltaSingleRead(ThingId(), prop.Id.Name, prop.Value));
        }
    }
}
