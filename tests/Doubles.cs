/*
 * Test doubles for the two ends of the agent. HubDouble implements IService and records each
 * state, value, confirmation, action response and command request the agent sends. Every recorder
 * and reader takes the HubDouble's own lock. GatewayListener accepts the agent's TCP link on a
 * free loopback port and keeps the bytes it reads as hex text. Rig builds a PtlAgent, initializes
 * it on the HubDouble, then provisions and configures thing 1 to point at the listener's port.
 * Tests drive the agent through Rig's helpers and poll the doubles with WaitFor, because bytes
 * reach the listener on its own reader thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using common_agent.baseagent;
using common_agent.thingstate;
using common_agent.utils;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Xunit;

namespace PTLAgent.Tests
{
    /// <summary>
    /// Stands for the hub behind IService: records what the agent sends and answers command
    /// requests as the hub does.
    /// </summary>
    public class HubDouble : IService
    {
        /// <summary>
        /// Only the first option's Reason and Error text are kept, so an entry of (status, null,
        /// null) means no option was given, or the first one carried neither.
        /// </summary>
        public readonly List<(ThingStatus Status, string Reason, string Error)> States = new();
        public readonly List<PropertyDelta> Values = new();
        public readonly List<PropertyDelta> Confirms = new();
        public readonly List<Api.ActionResponse> Responses = new();
        public readonly List<Gateway.CommandRequest> Commands = new();

        public void UpdateThingState(ulong thingId, ThingStatus status, params StateOption[] options)
        {
            lock (this)
            {
                this.States.Add((status, options.FirstOrDefault()?.Reason, options.FirstOrDefault()?.Error?.Message));
            }
        }

        public void UpdatePropertyValue(ulong thingId, PropertyDelta delta)
        {
            lock (this)
            {
                // Clone copies the value, so a record keeps what was published even if the caller
                // changes the same message later. The delta is rebuilt with only Name and Value.
                this.Values.Add(new PropertyDelta { Name = delta.Name, Value = delta.Value.Clone() });
            }
        }

        public void ConfirmPropertyWrite(ulong thingId, PropertyDelta delta)
        {
            lock (this)
            {
                this.Confirms.Add(delta);
            }
        }

        public void ResponseToAction(Api.ActionResponse response)
        {
            lock (this)
            {
                this.Responses.Add(response);
            }
        }

        public (List<Gateway.CommandResponse>, Errors) SynchronousRequestCommand(Gateway.CommandRequest request, TimeSpan timeout)
        {
            lock (this)
            {
                // Only the list append needs the lock, because the answer is built from the
                // request alone.
                this.Commands.Add(request);
            }

            // A Create request echoes its id and metadata back as a Property. Any other type gets
            // a Delete for the same id. The error half of the result is always null.
            var response = request.Type == Gateway.CommandRequest.Types.CommandType.Create
                ? new Gateway.CommandResponse { Property = new Gateway.Property { Id = request.Id, Metadata = request.Metadata } }
                : new Gateway.CommandResponse { Delete = new Gateway.Delete { Id = request.Id } };
            return (new List<Gateway.CommandResponse> { response }, null);
        }

        /// <summary>The last value published for the property.</summary>
        public Value Last(string name)
        {
            lock (this)
            {
                // Values is appended in arrival order, so the newest entry wins. The result is
                // null when nothing was published under the name.
                return this.Values.LastOrDefault(v => v.Name == name)?.Value;
            }
        }

        public bool WaitFor(Func<bool> done)
        {
            // The predicate runs under the same lock the recorders take, so a list is never read
            // while it is being appended. The call gives false once 5000 ms pass without success.
            return SpinWait.SpinUntil(() => { lock (this) { return done(); } }, 5000);
        }

        /// <summary>
        /// Rig.Connected uses this, so later assertions see only what follows the connect.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                this.States.Clear();
                this.Values.Clear();
                this.Confirms.Clear();
                this.Responses.Clear();
                this.Commands.Clear();
            }
        }
    }

    /// <summary>
    /// Stands for the PTL gateway: a listener on 127.0.0.1 that keeps what it receives as hex text.
    /// </summary>
    public class GatewayListener : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free port, which the constructor reads back. This lets
        /// tests that run side by side use separate listeners.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly StringBuilder _received = new();
        /// <summary>
        /// This is the latest accepted connection. Send needs one to exist, because it is null
        /// until the first accept.
        /// </summary>
        private TcpClient _client;

        public GatewayListener()
        {
            this._listener.Start();
            this.Port = ((IPEndPoint)this._listener.LocalEndpoint).Port;
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }
        /// <summary>
        /// Closed is set when a read ends or fails, and reset on each accept. Accepted counts every
        /// connection taken.
        /// </summary>
        public bool Closed { get; private set; }
        public int Accepted { get; private set; }

        public string Received
        {
            get { lock (this._received) { return this._received.ToString(); } }
        }

        /// <summary>
        /// This is a substring test on all text received since the last Clear. It gives false after
        /// 5000 ms.
        /// </summary>
        public bool WaitFor(string hex)
        {
            return SpinWait.SpinUntil(() => this.Received.Contains(hex), 5000);
        }

        public void Send(string hex)
        {
            // Spaces are stripped before FromHexString, so an odd digit count or a non-hex
            // character throws FormatException.
            this._client.GetStream().Write(Convert.FromHexString(hex.Replace(" ", "")));
        }

        public void Clear()
        {
            lock (this._received)
            {
                this._received.Clear();
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes a blocked AcceptTcpClient throw, which ends the reader
            // thread through the catch below. Closing the client ends a read that is in progress.
            this._listener.Stop();
            this._client?.Close();
        }

        private void Accept()
        {
            try
            {
                // Each connection is read until its peer closes before the next one is accepted. A
                // second connection is therefore not counted until the first has ended.
                while (true)
                {
                    var client = this._listener.AcceptTcpClient();
                    this._client = client;
                    this.Closed = false;
                    this.Accepted++;
                    var buffer = new byte[1024];
                    int count;
                    while ((count = client.GetStream().Read(buffer)) > 0)
                    {
                        lock (this._received)
                        {
                            // Each block becomes upper-case hex pairs plus a trailing space; for
                            // example, bytes AA and 55 read together become "AA 55 ". Expected
                            // strings therefore end in a space, and a frame split across two reads
                            // still joins into the same text.
                            this._received.Append(BitConverter.ToString(buffer, 0, count).Replace('-', ' ') + " ");
                        }
                    }

                    this.Closed = true;
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException || e is ObjectDisposedException || e is System.IO.IOException)
            {
                this.Closed = true;
            }
        }
    }

    /// <summary>
    /// A PtlAgent initialized on a HubDouble, with thing 1 configured for a GatewayListener.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly HubDouble Hub = new();
        public readonly GatewayListener Gateway = new();
        public readonly PtlAgent Agent = new("token", LogLevel.None, false);

        /// <summary>
        /// Construction fails the test unless provisioning and configuring thing 1 both return no
        /// error.
        /// </summary>
        public Rig(params string[] labels)
        {
            this.Agent.Initialize(CancellationToken.None, this.Hub);
            Assert.Null(this.Agent.HandleThing(new Gateway.Thing { Id = new Gateway.Id { ThingId = 1 } }));
            Assert.Null(this.Agent.HandleConfiguration(this.Config(labels)));
        }

        /// <summary>
        /// Cache.Get gives a pair whose first item is the thing's device, cast here to Device.
        /// </summary>
        public Device Device => (Device)this.Agent.Cache.Get(1).Item1;

        public static Value Json(string json)
        {
            return JsonParser.Default.Parse<Value>(json);
        }

        public Gateway.Config Config(params string[] labels)
        {
            return Config(this.Gateway.Port, labels);
        }

        public static Gateway.Config Config(int port, params string[] labels)
        {
            var value = new Struct();
            value.Fields["address"] = Value.ForString("127.0.0.1");
            value.Fields["port"] = Value.ForNumber(port);
            value.Fields["labels"] = Value.ForList(labels.Select(Value.ForString).ToArray());
            return new Gateway.Config { Id = new Gateway.Id { ThingId = 1 }, Value = value };
        }

        public Errors Action(string name, string inputJson = null)
        {
            // Every action uses the id "a1". Input stays null when no JSON is passed, for actions
            // that take none.
            return this.Agent.HandleAction(new Gateway.Action
            {
                Id = new Gateway.Id { ThingId = 1, Name = name },
                Request = new Api.ActionRequested { ActionId = "a1", Input = inputJson == null ? null : Json(inputJson) }
            });
        }

        public Errors Write(string name, string valueJson)
        {
            return this.Agent.HandleWrite(new Gateway.Write { Id = new Gateway.Id { ThingId = 1, Name = name }, Value = Json(valueJson) });
        }

        /// <summary>Connects thing 1 and forgets what the connect sent.</summary>
        public Rig Connected()
        {
            Assert.Null(this.Action("connect"));
            this.Hub.Clear();
            this.Gateway.Clear();
            return this;
        }

        public void Dispose()
        {
            // The agent is closed before the listener, so its link ends while the listener is
            // still reading.
            this.Agent.Close();
            this.Gateway.Dispose();
        }
    }
}
