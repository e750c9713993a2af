/*
 * Keeps one pick-to-light controller's saved settings and its per-label cloud properties in step
 * with the hardware. SaveConfiguration records which of address, port and labels changed and
 * queues labels that were dropped. Connect then builds a Connector from address and port,
 * initializes the labels and calls RebuildProperties, which deletes the queued labels' properties
 * and creates and seeds four properties per label through synchronous commands to the service.
 * Writes and actions take the label id from the property name or the input, drive the connector,
 * update the slot lists kept in _properties and publish the new value. Connector events for
 * completed jobs and label errors flow back into the same slot lists and into the thing state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using common_agent.baseagent;
using common_agent.builders;
using common_agent.constants;
using common_agent.thingstate;
using common_agent.utils;
using Api;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using PTLConnector;
using PTLUtils;
using Value = Google.Protobuf.WellKnownTypes.Value;

namespace PTLAgent
{
    /// <summary>
    /// A Mutex guards the scalar flags, the attributes and the configuration; _properties and
    /// _removeLabels are concurrent dictionaries and are read and written without it.
    /// </summary>
    public class Device : IDevice
    {
        private readonly ulong _id;
        /// <summary>
        /// Local copies of the cloud properties, keyed by names of the form
        /// label_&lt;id&gt;_&lt;suffix&gt;, where the suffix is jobs, displays, leds or alarm; each
        /// holds the last value published for it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Gateway.Property> _properties;
        /// <summary>
        /// Labels that SaveConfiguration found missing from a new label list, keyed by label id;
        /// RemoveLabels turns them into delete commands, and RebuildProperties empties the map once
        /// every delete succeeded.
        /// </summary>
        private readonly ConcurrentDictionary<string, Value> _removeLabels;
        /// <summary>
        /// Per-label error messages from the connector; while any remain, the thing state is
        /// reported as Error.
        /// </summary>
        private readonly ErrorNotifications _notifications;
        /// <summary>
        /// Held around every read and write of _id, _stateUpdate, _autoReconnect, _attributes and
        /// _config.
        /// </summary>
        private readonly Mutex _lock;
        /// <summary>
        /// Held while a slot list is edited or a value is published, as job-completed events edit
        /// the same lists from the connector's thread.
        /// </summary>
        private readonly Lock _slotsLock;
        /// <summary>
        /// Debug when the constructor's debugConnector flag is set, otherwise None; handed to every
        /// Connector that Connect creates.
        /// </summary>
        private readonly LogLevel _logLevelConnector;
        /// <summary>
        /// Linked to the caller's token, so cancelling that token also cancels this source; Dispose
        /// releases it.
        /// </summary>
        private readonly CancellationTokenSource _ctx;
        /// <summary>
        /// Service used for synchronous create and delete commands, property value updates and
        /// thing state updates.
        /// </summary>
        private readonly IService _sender;

        /// <summary>
        /// Its Value Struct is expected to hold address (string), port (number) and labels (list of
        /// strings); ConfigurationFields and everything built on it assume it has been saved.
        /// </summary>
        private Gateway.Config _config;
        private bool _autoReconnect;
        private Struct _attributes;
        private bool _stateUpdate;
        /// <summary>
        /// Set by Connect only after the whole connect sequence succeeds and cleared by Disconnect;
        /// IsConnected also requires a Connector.
        /// </summary>
        private bool _isConnected;

        public IConnector Connector { get; set; }

        /// <summary>
        /// Write-only switch that sets the connected flag directly, outside the lock and without
        /// touching the Connector.
        /// </summary>
        public bool Connected
        {
            set { this._isConnected = value; }
        }

        /// <summary>
        /// Starts with no configuration, no properties, auto reconnect and state updates off, and
        /// no Connector; Connect must be called before any write or action can reach the hardware.
        /// </summary>
        public Device(ulong id, IService sender, CancellationToken ctx, bool debugConnector)
        {
            this._id = id;
            this._lock = new Mutex();
            this._slotsLock = new Lock();
            this._properties = new ConcurrentDictionary<string, Gateway.Property>();
            this._removeLabels = new ConcurrentDictionary<string, Value>();
            this._autoReconnect = false;
            this._stateUpdate = false;
            this._notifications = new ErrorNotifications();
            this._logLevelConnector = debugConnector ? LogLevel.Debug : LogLevel.None;
            this._ctx = CancellationTokenSource.CreateLinkedTokenSource(ctx);
            this._sender = sender;
        }

        /// <summary>
        /// The id never changes after construction, yet it is read under the lock like the other
        /// fields.
        /// </summary>
        public ulong ThingId()
        {
            this._lock.WaitOne();
            try
            {
                return _id;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }
        }

        public bool StateUpdate()
        {
            this._lock.WaitOne();
            try
            {
                return this._stateUpdate;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }
        }

        public void EnableStateUpdate(bool value)
        {
            this._lock.WaitOne();
            try
            {
                this._stateUpdate = value;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }
        }

        public bool AutoReconnect()
        {
            this._lock.WaitOne();
            try
            {
                return this._autoReconnect;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }
        }

        public void EnableAutoReconnect(bool value)
        {
            this._lock.WaitOne();
            try
            {
                this._autoReconnect = value;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns true only when no attributes were stored yet or attrs differs by protobuf value
        /// equality; identical attributes leave the stored ones in place and return false. Any
        /// exception is turned into an Errors with update still false.
        /// </summary>
        public (bool, Errors) UpdateAttributes(Struct attrs)
        {
            Errors err = null;
            var update = false;

            this._lock.WaitOne();
            try
            {
                if (this._attributes == null || !this._attributes.Equals(attrs))
                {
                    this._attributes = attrs;
                    update = true;
                }
            }
            catch (Exception e)
            {
                err = new Errors(e.Message);
            }
            finally
            {
                this._lock.ReleaseMutex();
            }

            return (update, err);
        }

        /// <summary>
        /// Returns a map holding only the keys that changed, each set to true. The first save
        /// stores the whole config and flags address, port and labels; later saves copy only the
        /// changed fields into the stored Struct, so the stored config object is kept and edited in
        /// place.
        /// </summary>
        public (Dictionary<string, bool>, Errors) SaveConfiguration(Gateway.Config config)
        {
            Errors err = null;
            var update = new Dictionary<string, bool>();

            this._lock.WaitOne();
            try
            {
                // A config with no Value counts as nothing saved yet and is replaced whole.
                if (this._config?.Value == null)
                {
                    this._config = config;
                    update.Add("address", true);
                    update.Add("port", true);
                    update.Add("labels", true);
                }
                else if (!this._config.Value.Equals(config.Value))
                {
                    var oldConfig = this._config.Value.Fields;
                    var newConfig = config.Value.Fields;
                    // Indexing a missing key throws, which the catch below turns into an error;
                    // keys copied before the throw stay copied and stay flagged in the returned
                    // map.
                    if (!oldConfig["address"].Equals(newConfig["address"]))
                    {
                        this._config.Value.Fields["address"] = newConfig["address"];
                        update.Add("address", true);
                    }

                    if (!oldConfig["port"].Equals(newConfig["port"]))
                    {
                        this._config.Value.Fields["port"] = newConfig["port"];
                        update.Add("port", true);
                    }

                    if (!oldConfig["labels"].Equals(newConfig["labels"]))
                    {
                        // Queues every old label that no longer appears in the new list. Example:
                        // old labels 01 and 02, new labels 02 and 03: 01 is not found, so removed
                        // stays true and 01 is queued; 02 is found and is kept.
                        foreach (var oldLabel in oldConfig["labels"].ListValue.Values)
                        {
                            var removed = true;
                            foreach (var newLabel in newConfig["labels"].ListValue.Values)
                            {
                                if (oldLabel.StringValue == newLabel.StringValue)
                                {
                                    removed = false;
                                    break;
                                }
                            }

                            if (removed)
                            {
                                // Adding the same label twice just overwrites its entry, so each
                                // label is queued at most once.
                                this._removeLabels.AddOrUpdate(oldLabel.StringValue, oldLabel, (k, _) => { return oldLabel; });
                            }
                        }

                        // The new list is stored as given; properties for labels new in it are
                        // created later by RebuildProperties, not here.
                        this._config.Value.Fields["labels"] = newConfig["labels"];
                        update.Add("labels", true);
                    }
                }
            }
            catch (Exception e)
            {
                err = new Errors(e.Message);
            }
            finally
            {
                this._lock.ReleaseMutex();
            }

            return (update, err);
        }

        /// <summary>
        /// Returns the stored Struct itself, so a caller that changes it changes the saved
        /// configuration. With no config saved, it returns ErrConfigNotFound; the null check runs
        /// before the lock is taken.
        /// </summary>
        public (Struct, Errors) ConfigurationValue()
        {
            if (this._config == null)
            {
                return (null, Constants.ErrConfigNotFound);
            }

            Struct value = null;

            this._lock.WaitOne();
            try
            {
                value = this._config.Value;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }

            return (value, null);
        }

        /// <summary>
        /// Returns the stored field map itself. Unlike ConfigurationValue there is no null check,
        /// so calling this before any configuration is saved throws.
        /// </summary>
        public MapField<string, Value> ConfigurationFields()
        {
            MapField<string, Value> fields = null;
            this._lock.WaitOne();
            try
            {
                fields = this._config.Value.Fields;
            }
            finally
            {
                this._lock.ReleaseMutex();
            }

            return fields;
        }

        /// <summary>
        /// On a miss, returns a null property together with ErrNotFound; callers here test the
        /// property for null. The property returned is the instance held in the dictionary, not a
        /// copy.
        /// </summary>
        public (Gateway.Property, Errors) FindProperty(string name)
        {
            Errors err = null;
            if (!this._properties.TryGetValue(name, out var foundProperty))
            {
                err = Constants.ErrNotFound;
            }

            return (foundProperty, err);
        }

        /// <summary>
        /// The returned flag is true only when an existing entry was replaced. A new property is
        /// added with the flag left false and no error; if the add fails because the name appeared
        /// in the meantime, an error is returned.
        /// </summary>
        public (bool, Errors) SaveProperty(Gateway.Property property)
        {
            Errors err = null;
            var update = false;

            try
            {
                var (foundProperty, errNotFound) = this.FindProperty(property.Id.Name);

                if (errNotFound == null)
                {
                    // Replaces only if the entry still equals the one just read, so a concurrent
                    // replacement makes this return false rather than overwrite it.
                    update = this._properties.TryUpdate(property.Id.Name, property, foundProperty);
                }
                else
                {
                    if (!this._properties.TryAdd(property.Id.Name, property))
                    {
                        return (false, new Errors("Property " + property.Id.Name + " was not saved"));
                    }
                }
            }
            catch (Exception e)
            {
                err = new Errors(e.Message);
            }

            return (update, err);
        }

        /// <summary>
        /// Deleting a name that is not present is not an error; the method returns null in every
        /// case.
        /// </summary>
        public Errors DeleteProperty(string name)
        {
            if (!this._properties.ContainsKey(name))
            {
                return null;
            }

            this._properties.TryRemove(name, out _);

            return null;
        }

        /// <summary>
        /// Brings the cloud properties in line with the saved label list, in this order: validate
        /// the labels, delete the properties of dropped labels, then create and seed the missing
        /// properties. Each command waits up to five seconds, and the first failure returns at
        /// once, leaving the earlier commands applied.
        /// </summary>
        public Errors RebuildProperties()
        {
            // Runs first so that a repeated label id is reported before any command is sent.
            var (labels, errLabel) = this.GetLabels();
            if (errLabel != null)
            {
                return errLabel;
            }

            var commands = this.RemoveLabels();
            if (commands.Count > 0)
            {
                foreach (var command in commands)
                {
                    var (responses, errResponse) = this._sender.SynchronousRequestCommand(command, TimeSpan.FromSeconds(5));
                    if (errResponse != null)
                    {
                        return errResponse;
                    }

                    // The local copy is removed under the name carried in the delete response.
                    this.DeleteProperty(responses[0].Delete.Id.Name);
                }
            }

            // A failed delete returns above and keeps the labels queued for the next rebuild.
            this._removeLabels.Clear();

            // Only properties missing from _properties get a create command, so properties of
            // labels that are kept are left untouched.
            commands = this.CreateLabels(labels);
            foreach (var command in commands)
            {
                var (responses, errResponse) = this._sender.SynchronousRequestCommand(command, TimeSpan.FromSeconds(5));
                if (errResponse != null)
                {
                    return errResponse;
                }

                // The property returned by the service is saved locally before its initial value
                // is published.
                var property = responses[0].Property;
                (_, errResponse) = this.SaveProperty(property);
                if (errResponse != null)
                {
                    return errResponse;
                }

                // The initial value depends on the suffix found in the name; names matching none
                // of the four branches are saved but get no value published.
                Value value = Value.ForNull();
                if (property.Id.Name.Contains("alarm"))
                {
                    value = Value.ForBool(false);
                }
                else if (property.Id.Name.Contains("leds"))
                {
                    // Nine LED entries, all zero; TurnLeds indexes into this list, so an LED index
                    // above 8 cannot be stored.
                    var list = new List<Value>
                    {
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0),
                        Value.ForNumber(0)
                    };
                    value = Value.ForList(list.ToArray());
                }
                else if (property.Id.Name.Contains("jobs"))
                {
                    // Five empty job slots; HandleJobs fills them front to back, so a label tracks
                    // at most five distinct job orders.
                    var list = new List<Value>
                    {
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"job", Value.ForNull()},
                                    {"count", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"job", Value.ForNull()},
                                    {"count", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"job", Value.ForNull()},
                                    {"count", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"job", Value.ForNull()},
                                    {"count", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"job", Value.ForNull()},
                                    {"count", Value.ForNull()}
                                }
                            }
                        })
                    };
                    value = Value.ForList(list.ToArray());
                }
                else if (property.Id.Name.Contains("displays"))
                {
                    // Five empty display slots with null page and text, filled by HandleDisplays
                    // in the same way as job slots.
                    var list = new List<Value>
                    {
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"page", Value.ForNull()},
                                    {"text", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"page", Value.ForNull()},
                                    {"text", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"page", Value.ForNull()},
                                    {"text", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"page", Value.ForNull()},
                                    {"text", Value.ForNull()}
                                }
                            }
                        }),
                        Value.ForStruct(new Struct
                        {
                            Fields =
                            {
                                new Dictionary<string, Value>
                                {
                                    {"page", Value.ForNull()},
                                    {"text", Value.ForNull()}
                                }
                            }
                        })
                    };
                    value = Value.ForList(list.ToArray());
                }
                else
                {
                    continue;
                }

                // Publishes the seed value first, then stores it locally so later slot updates
                // start from the same empty lists.
                this._sender.UpdatePropertyValue(property.Id.ThingId, new PropertyDelta
                {
                    Name = property.Id.Name,
                    Value = value
                });

                // The stored property is replaced by a clone that carries the new value; the
                // compare in TryUpdate skips the change if the entry was replaced in the meantime.
                if (this._properties.TryGetValue(property.Id.Name, out var foundProperty))
                {
                    var clone = foundProperty.Clone();
                    clone.Value = value;
                    this._properties.TryUpdate(property.Id.Name, clone, foundProperty);
                }
            }

            return null;
        }

        /// <summary>
        /// Applies a cloud write to the hardware. The property must exist locally and the device
        /// must be connected; the name must split into exactly three parts, and the middle one, the
        /// label id, must be accepted by StringToByteArray. The last part selects the connector
        /// call.
        /// </summary>
        public Errors WriteProperty(Gateway.Write write)
        {
            var (property, errProperty) = this.FindProperty(write.Id.Name);
            if (errProperty != null)
            {
                return new Errors("Property " + write.Id.Name + " " + errProperty.Message);
            }

            if (!this.IsConnected())
            {
                return new Errors("Error writing property " + write.Id.Name + ": " + Constants.ErrDeviceNotConnected.Message);
            }

            // Example: label_01_jobs splits into label, 01 and jobs. The first part is not
            // checked.
            var parts = write.Id.Name.Split('_');
            if (parts.Length != 3)
            {
                return new Errors("Property name " + write.Id.Name + " is invalid");
            }

            try
            {
                // The result is thrown away; this call only checks that the label id can be
                // converted before any hardware call.
                Utils.StringToByteArray(parts[1]);
            }
            catch
            {
                return new Errors("Property name " + write.Id.Name + " cannot be encoded");
            }

            Errors err = null;
            var labelId = parts[1];
            var lastPart = parts[2];
            switch (lastPart)
            {
                case "jobs":
                    var jobs = new List<Job>();
                    // Each list element must be a struct with job and count fields. The numbers
                    // are read through the Value's JSON text, so a value outside 0 to 255 for job,
                    // or 0 to 65535 for count, or a fractional one, throws here instead of
                    // returning an Errors.
                    foreach (var jobValue in write.Value.ListValue.Values)
                    {
                        var job = new Job
                        {
                            JobOrder = Convert.ToByte(jobValue.StructValue.Fields["job"].ToString()),
                            MaterialCount = Convert.ToUInt16(jobValue.StructValue.Fields["count"].ToString())
                        };
                        // The local slot is updated before SetMaterial runs, so it reflects the
                        // written job even when the connector call returns an error.
                        this.HandleJobs(write.Id.Name, job);
                        jobs.Add(job);
                    }

                    // All jobs in the write go to the label in one call.
                    err = this.Connector.SetMaterial(labelId, jobs);
                    break;
                case "displays":
                    var displays = new List<Job>();
                    foreach (var displayValue in write.Value.ListValue.Values)
                    {
                        var job = new Job
                        {
                            JobOrder = Convert.ToByte(displayValue.StructValue.Fields["page"].ToString()),
                            DataToShow = Utils.StringToString(displayValue.StructValue.Fields["text"].StringValue)
                        };
                        // As with jobs, the local display slot changes before ShowControl is
                        // called.
                        this.HandleDisplays(write.Id.Name, job);
                        displays.Add(job);
                    }

                    err = this.Connector.ShowControl(labelId, displays);
                    break;
                case "alarm":
                    // The connector takes the alarm as 1 for on and 0 for off.
                    err = this.Connector.AlarmControl(labelId, write.Value.BoolValue ? 1 : 0);
                    if (err == null)
                    {
                        property.Value = Value.ForBool(write.Value.BoolValue);
                    }

                    break;
                case "leds":
                    // Each list element is one LED: its position is the LED index and its number
                    // is the status byte sent for it.
                    byte index = 0;
                    foreach (var ledValue in write.Value.ListValue.Values)
                    {
                        var status = Convert.ToByte(ledValue.NumberValue);
                        err = this.Connector.LedControl(labelId, index, status);
                        if (err != null)
                        {
                            // Stops at the first LED the connector rejects; the LEDs before it
                            // stay as they were set, and the error is wrapped below.
                            break;
                        }

                        // The stored list holds the status of each LED the connector took.
                        if (index < property.Value.ListValue.Values.Count)
                        {
                            property.Value.ListValue.Values[index] = Value.ForNumber(status);
                        }

                        index++;
                    }

                    break;
                default:
                    return new Errors("Property " + write.Id.Name + ": Suffix " + lastPart + " does not match any rule");
            }

            if (err != null)
            {
                return new Errors("Error writing property " + write.Id.Name + ": " + err.Message);
            }

            return null;
        }

        /// <summary>
        /// Sends one job to one label. The input struct needs label, job and count; surrounding
        /// quote characters are trimmed from the label id. The label must already have a jobs
        /// property.
        /// </summary>
        public Errors AddJob(ActionRequested request)
        {
            if (!this.IsConnected())
            {
                return Constants.ErrDeviceNotConnected;
            }

            var jobs = new List<Job>();
            var fields = request.Input.StructValue.Fields;
            var labelId = fields["label"].StringValue.Trim('"');

            var (property, errProperty) = this.FindProperty("label_" + labelId + "_jobs");
            if (property == null)
            {
                return new Errors("There is no property associated with label " + labelId);
            }

            var job = new Job
            {
                JobOrder = Convert.ToByte(fields["job"].ToString()),
                MaterialCount = Convert.ToUInt16(fields["count"].ToString())
            };
            jobs.Add(job);

            // The hardware is set first, and the local slot and the published value change only if
            // the connector call succeeds.
            var err = this.Connector.SetMaterial(labelId, jobs);
            if (err != null)
            {
                return err;
            }

            this.HandleJobs(property.Id.Name, job);
            this.UpdateToIotHub(property.Id.Name);

            return null;
        }

        /// <summary>
        /// Shows one page on one label. The input struct needs label, page and text, and the label
        /// must have a displays property; the local slot is updated and published only after
        /// ShowControl succeeds.
        /// </summary>
        public Errors AddDisplay(ActionRequested request)
        {
            if (!this.IsConnected())
            {
                return Constants.ErrDeviceNotConnected;
            }

            var jobs = new List<Job>();
            var fields = request.Input.StructValue.Fields;
            var labelId = fields["label"].StringValue.Trim('"');

            var (property, errProperty) = this.FindProperty("label_" + labelId + "_displays");
            if (property == null)
            {
                return new Errors("There is no property associated with label " + labelId);
            }

            var job = new Job
            {
                JobOrder = Convert.ToByte(fields["page"].ToString()),
                DataToShow = Utils.StringToString(fields["text"].StringValue)
            };
            jobs.Add(job);
            var err = this.Connector.ShowControl(labelId, jobs);
            if (err != null)
            {
                return err;
            }

            this.HandleDisplays(property.Id.Name, job);
            this.UpdateToIotHub(property.Id.Name);

            return null;
        }

        /// <summary>
        /// Unlike the other actions, the input here is the bare label id string, and it is not
        /// trimmed.
        /// </summary>
        public Errors TurnAlarm(ActionRequested request, bool enabled)
        {
            if (!this.IsConnected())
            {
                return Constants.ErrDeviceNotConnected;
            }

            var labelId = request.Input.StringValue;
            var (property, errProperty) = this.FindProperty("label_" + labelId + "_alarm");
            if (property == null)
            {
                return new Errors("There is no property associated with label " + labelId);
            }

            var status = enabled ? 1 : 0;
            var err = this.Connector.AlarmControl(labelId, status);
            if (err != null)
            {
                return err;
            }

            // property is the instance held in _properties, so this changes the stored value at
            // once, after AlarmControl succeeded.
            property.Value = Value.ForBool(enabled);

            // Then the stored entry is swapped for a clone carrying the new value, and the value
            // is published.
            if (this._properties.TryGetValue(property.Id.Name, out var foundProperty))
            {
                var clone = foundProperty.Clone();
                clone.Value = property.Value;
                this._properties.TryUpdate(property.Id.Name, clone, foundProperty);
            }

            this.UpdateToIotHub(property.Id.Name);

            return null;
        }

        /// <summary>
        /// Sets every LED index listed in the input's leds field to the same status. Example:
        /// stored LEDs 0,1,0,... with status 1 and leds 0 and 1: LED 0 is sent to the connector,
        /// while LED 1 already holds 1 and is skipped. The value is published after each index.
        /// </summary>
        public Errors TurnLeds(ActionRequested request, int status)
        {
            if (!this.IsConnected())
            {
                return Constants.ErrDeviceNotConnected;
            }

            var fields = request.Input.StructValue.Fields;
            var labelId = fields["label"].StringValue.Trim('"');
            var (property, errProperty) = this.FindProperty("label_" + labelId + "_leds");
            if (property == null)
            {
                return new Errors("There is no property associated with label " + labelId);
            }

            foreach (var ledValue in fields["leds"].ListValue.Values)
            {
                // Convert.ToByte throws for a status outside 0 to 255 or a fractional LED index.
                var s = Convert.ToByte(status);
                var index = Convert.ToByte(ledValue.NumberValue);

                // Reads the stored property in place; an index above 8 falls outside the nine
                // seeded entries and throws.
                if ((int) property.Value.ListValue.Values[index].NumberValue != s)
                {
                    // The first connector error returns at once, leaving this entry as it was;
                    // the stored list is edited only after LedControl succeeded.
                    var err = this.Connector.LedControl(labelId, index, s);
                    if (err != null)
                    {
                        return err;
                    }

                    property.Value.ListValue.Values[index] = Value.ForNumber(s);
                }

                if (this._properties.TryGetValue(property.Id.Name, out var foundProperty))
                {
                    var clone = foundProperty.Clone();
                    clone.Value.ListValue.Values[index] = property.Value.ListValue.Values[index];
                    this._properties.TryUpdate(property.Id.Name, clone, foundProperty);
                }

                this.UpdateToIotHub(property.Id.Name);
            }

            return null;
        }

        /// <summary>
        /// Does nothing if already connected. Otherwise builds a new Connector from the saved
        /// address and port, subscribes to its job-completed and label-error events, connects and
        /// blocks on the result, initializes the labels and rebuilds the properties. The connected
        /// flag is set only when every step succeeds; on failure the new Connector stays assigned
        /// until the next Connect closes it, and IsConnected still reports false.
        /// </summary>
        public Errors Connect()
        {
            if (this.IsConnected())
            {
                return null;
            }

            var fields = this.ConfigurationFields();
            var address = fields["address"].StringValue;
            var port = (int) fields["port"].NumberValue;

            // A connector left by an earlier connect is closed and its events dropped first.
            if (this.Connector != null)
            {
                this.Connector.Disconnect();
                this.Connector.JobCompletedEvent -= this._Connector_JobCompletedEvent;
                this.Connector.LabelErrorEvent -= this._Connector_LabelErrorEvent;
            }

            this.Connector = new Connector(new PtlGateway(address, port, "", ""), this._logLevelConnector);
            this.Connector.JobCompletedEvent += this._Connector_JobCompletedEvent;
            this.Connector.LabelErrorEvent += this._Connector_LabelErrorEvent;

            // Blocks the calling thread until the connect task completes.
            var err = this.Connector.Connect().Result;
            if (err != null)
            {
                return err;
            }

            // A repeated label id stops the connect with GetLabels' error before InitLabel.
            var (labels, errLabels) = this.GetLabels();
            if (errLabels != null)
            {
                return errLabels;
            }

            err = this.Connector.InitLabel(labels);
            if (err != null)
            {
                return err;
            }

            err = this.RebuildProperties();
            if (err != null)
            {
                return err;
            }

            this._isConnected = true;
            return null;
        }

        /// <summary>
        /// Both the flag and a Connector are required, so the flag alone cannot make a device
        /// without a Connector look connected.
        /// </summary>
        public bool IsConnected()
        {
            return this._isConnected && this.Connector != null;
        }

        /// <summary>
        /// The flag is cleared even when the connector reports an error; with no Connector the
        /// result is null.
        /// </summary>
        public Errors Disconnect()
        {
            var err = this.Connector?.Disconnect();
            this._isConnected = false;

            return err;
        }

        /// <summary>
        /// Disconnects first, then drops all local properties and releases the lock and the linked
        /// token source; the device is not usable afterwards.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
            this._properties.Clear();

            this._lock?.Dispose();
            this._ctx?.Dispose();
        }

        /// <summary>
        /// Turns the saved label list into connector labels whose Name and Id are the label id
        /// string and whose Address comes from StringToByteArray. A label id that appears twice
        /// stops the whole call with an error and no list; a conversion exception propagates to the
        /// caller.
        /// </summary>
        private (List<PtlLabel>, Errors) GetLabels()
        {
            var labels = new List<PtlLabel>();
            var ids = new List<string>();
            var fields = ConfigurationFields();
            foreach (var labelValue in fields["labels"].ListValue.Values)
            {
                var idStr = labelValue.StringValue;

                if (ids.Contains(idStr))
                {
                    return (null, new Errors("Label " + idStr + " is repeated"));
                }

                ids.Add(idStr);
                labels.Add(new PtlLabel
                {
                    Address = Utils.StringToByteArray(idStr),
                    Name = idStr,
                    Id = idStr
                });
            }

            return (labels, null);
        }

        /// <summary>
        /// Builds one delete command for each of the four suffixes that a queued label still has
        /// locally; RebuildProperties empties the queue once every delete succeeded. Iterating
        /// over a snapshot keeps the loop valid if labels are queued while it runs.
        /// </summary>
        private List<Gateway.CommandRequest> RemoveLabels()
        {
            var commands = new List<Gateway.CommandRequest>();
            foreach (var (key, _) in this._removeLabels.ToArray())
            {
                var initialName = "label_" + key;

                var propertyName = initialName + "_jobs";
                if (this._properties.ContainsKey(propertyName))
                {
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Delete, null)
                    );
                }

                propertyName = initialName + "_displays";
                if (this._properties.ContainsKey(propertyName))
                {
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Delete, null)
                    );
                }

                propertyName = initialName + "_leds";
                if (this._properties.ContainsKey(propertyName))
                {
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Delete, null)
                    );
                }

                propertyName = initialName + "_alarm";
                if (this._properties.ContainsKey(propertyName))
                {
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Delete, null)
                    );
                }
            }

            return commands;
        }

        /// <summary>
        /// Builds create commands for any of the four properties a label is missing. Each command
        /// carries a title such as Label 01 - Jobs, a readOnly flag of true, and the type array, or
        /// boolean for the alarm.
        /// </summary>
        private List<Gateway.CommandRequest> CreateLabels(List<PtlLabel> labels)
        {
            var commands = new List<Gateway.CommandRequest>();
            foreach (var label in labels)
            {
                var labelStr = "Label " + label.Name;
                var initialName = "label_" + label.Name;
                var propertyName = initialName + "_jobs";
                if (!this._properties.ContainsKey(propertyName))
                {
                    var structValue = new Struct();
                    structValue.Fields["title"] = Value.ForString(labelStr + " - Jobs");
                    structValue.Fields["readOnly"] = Value.ForBool(true);
                    structValue.Fields["type"] = Value.ForString("array");
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Create, structValue)
                    );
                }

                propertyName = initialName + "_displays";
                if (!this._properties.ContainsKey(propertyName))
                {
                    var structValue = new Struct();
                    structValue.Fields["title"] = Value.ForString(labelStr + " - Display");
                    structValue.Fields["readOnly"] = Value.ForBool(true);
                    structValue.Fields["type"] = Value.ForString("array");
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Create, structValue)
                    );
                }

                propertyName = initialName + "_leds";
                if (!this._properties.ContainsKey(propertyName))
                {
                    var structValue = new Struct();
                    structValue.Fields["title"] = Value.ForString(labelStr + " - LEDs");
                    structValue.Fields["readOnly"] = Value.ForBool(true);
                    structValue.Fields["type"] = Value.ForString("array");
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Create, structValue)
                    );
                }

                propertyName = initialName + "_alarm";
                if (!this._properties.ContainsKey(propertyName))
                {
                    var structValue = new Struct();
                    structValue.Fields["title"] = Value.ForString(labelStr + " - Alarm");
                    structValue.Fields["readOnly"] = Value.ForBool(true);
                    structValue.Fields["type"] = Value.ForString("boolean");
                    commands.Add(
                        SingleCommandBuilder.CreateCommand(ThingId(), propertyName, Gateway.CommandRequest.Types.CommandType.Create, structValue)
                    );
                }
            }

            return commands;
        }

        /// <summary>
        /// Handles a batch of label status reports. A label whose first error byte is 0xE1 has its
        /// stored notification removed; any other code saves or replaces one for that label. Once
        /// the batch is processed, the thing state is Error with the combined message while any
        /// notification remains; otherwise it is Connected or Disconnected according to
        /// IsConnected.
        /// </summary>
        private void _Connector_LabelErrorEvent(List<PtlLabel> labels)
        {
            foreach (var label in labels)
            {
                // Only the first byte decides; an empty ErrorCode would throw here.
                if (label.ErrorCode[0] == 0xE1)
                {
                    this._notifications.Remove(label.Name);
                    continue;
                }

                var errorMsg = "Error code " + Utils.ByteToString(label.ErrorCode);
                this._notifications.Save(label.Name, new Errors(errorMsg));
            }

            if (this._notifications.Count() > 0)
            {
                this._sender.UpdateThingState(ThingId(), ThingStatus.Error, StateOption.WithReason(this._notifications.Message()));
            }
            else
            {
                var status = IsConnected() ? ThingStatus.Connected : ThingStatus.Disconnected;
                this._sender.UpdateThingState(ThingId(), status);
            }
        }

        /// <summary>
        /// For each completed job, the label id from BaseLabelAddressStr picks both the jobs and
        /// displays properties. The same Job updates a slot in each, and both values are published;
        /// a label without these properties is skipped silently.
        /// </summary>
        private void _Connector_JobCompletedEvent(List<Job> jobs)
        {
            foreach (var job in jobs)
            {
                var jobsName = "label_" + job.BaseLabelAddressStr + "_jobs";
                var displaysName = "label_" + job.BaseLabelAddressStr + "_displays";
                this.HandleJobs(jobsName, job);
                this.HandleDisplays(displaysName, job);
                this.UpdateToIotHub(jobsName);
                this.UpdateToIotHub(displaysName);
            }

        }

        /// <summary>
        /// Puts a job into the first slot that is empty or already holds the same job order, then
        /// stops. Slots are filled front to back and are not emptied here. Example: slots
        /// {2,5},{null},... and job 2 with count 0 update the first slot to {2,0}; job 7 then fills
        /// the second. When all five slots hold other orders, the job is not recorded.
        /// </summary>
        private void HandleJobs(string propertyName, Job job)
        {
            using var slots = this._slotsLock.EnterScope();
            var (property, _) = this.FindProperty(propertyName);
            if (property == null)
            {
                return;
            }

            // This is the stored property's own list, so the slot edits below change the stored
            // value in place.
            var listValue = property.Value.ListValue.Values;
            for (var i = 0; i < listValue.Count; i++)
            {
                var mapField = listValue[i].StructValue.Fields;
                if (mapField["job"].KindCase == Value.KindOneofCase.NullValue)
                {
                    listValue[i].StructValue.Fields["job"] = Value.ForNumber(job.JobOrder);
                    listValue[i].StructValue.Fields["count"] = Value.ForNumber(job.MaterialCount);
                    break;
                }

                if ((int)mapField["job"].NumberValue == job.JobOrder)
                {
                    listValue[i].StructValue.Fields["job"] = Value.ForNumber(job.JobOrder);
                    listValue[i].StructValue.Fields["count"] = Value.ForNumber(job.MaterialCount);
                    break;
                }
            }
            // Wraps the edited elements in a new list Value on the stored property.
            property.Value = Value.ForList(listValue.ToArray());

            // property and foundProperty are normally the same instance, so the compare succeeds
            // and the entry is replaced by a clone carrying the new list.
            if (this._properties.TryGetValue(propertyName, out var foundProperty))
            {
                var clone = foundProperty.Clone();
                clone.Value = property.Value;
                this._properties.TryUpdate(propertyName, clone, foundProperty);
            }
        }

        /// <summary>
        /// Same slot rule as HandleJobs, keyed on page: the first empty slot or the slot with the
        /// same page number gets the page and the text from DataToShowStr.
        /// </summary>
        private void HandleDisplays(string propertyName, Job job)
        {
            using var slots = this._slotsLock.EnterScope();
            var (property, _) = this.FindProperty(propertyName);
            if (property == null)
            {
                return;
            }

            var listValue = property.Value.ListValue.Values;
            for (var i = 0; i < listValue.Count; i++)
            {
                var mapField = listValue[i].StructValue.Fields;
                if (mapField["page"].KindCase == Value.KindOneofCase.NullValue)
                {
                    listValue[i].StructValue.Fields["page"] = Value.ForNumber(job.JobOrder);
                    listValue[i].StructValue.Fields["text"] = Value.ForString(job.DataToShowStr());
                    break;
                }

                if ((int)mapField["page"].NumberValue == job.JobOrder)
                {
                    listValue[i].StructValue.Fields["page"] = Value.ForNumber(job.JobOrder);
                    listValue[i].StructValue.Fields["text"] = Value.ForString(job.DataToShowStr());
                    break;
                }
            }

            property.Value = Value.ForList(listValue.ToArray());

            if (this._properties.TryGetValue(propertyName, out var foundProperty))
            {
                var clone = foundProperty.Clone();
                clone.Value = property.Value;
                this._properties.TryUpdate(propertyName, clone, foundProperty);
            }
        }

        /// <summary>
        /// Publishes the current local value of the named property under this device's thing id; an
        /// unknown name does nothing.
        /// </summary>
        private void UpdateToIotHub(string propertyName)
        {
            using var slots = this._slotsLock.EnterScope();
            var (property, _) = this.FindProperty(propertyName);
            if (property == null)
            {
                return;
            }

            this._sender.UpdatePropertyValue(this.ThingId(), new PropertyDelta
            {
                Name = property.Id.Name,
                Value = property.Value
            });
        }
    }
}
