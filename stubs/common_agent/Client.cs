/*
 * Stands in for the agent SDK (common_agent.rpc): the client that links an agent to the IoT hub.
 * The link is one TCP connection carrying length-delimited protobuf envelopes (protos/link.proto):
 * HubMessage from the hub, AgentMessage to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using common_agent.agentconfig;
using common_agent.baseagent;
using common_agent.logger;
using common_agent.thingstate;
using common_agent.utils;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace common_agent.rpc
{
    public class Client
    {
        private readonly AgentConfig _config;
        private readonly ILogger _logger;

        private Client(AgentConfig config)
        {
            this._config = config;
            this._logger = Logger.CreateLogger<Client>(config.LogLevel);
        }

        public static Client NewClient(AgentConfig config)
        {
            return new Client(config);
        }

        /// <summary>
        /// Connects to the hub, initializes the agent and hands it the hub's messages, in order, on
        /// this thread, while another thread reads the link. Returns when the hub closes the link or
        /// the process gets Ctrl+C or SIGTERM, after agent.Close() and the cancel of ctx.
        /// </summary>
        public void Run(IBaseAgent agent, CancellationTokenSource ctx)
        {
            var colon = this._config.Gateway.LastIndexOf(':');
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(this._config.Gateway.Substring(0, colon), int.Parse(this._config.Gateway.Substring(colon + 1)));
            }
            catch (Exception e)
            {
                this._logger.LogError("Cannot connect to the IoT hub gateway " + this._config.Gateway + ": " + e.Message);
                return;
            }

            var stream = tcp.GetStream();
            var link = new Link(stream, this._logger);
            var messages = new BlockingCollection<HubMessage>();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                tcp.Close();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
            {
                c.Cancel = true;
                tcp.Close();
            });

            link.Send(new AgentMessage { Hello = new Hello { Token = this._config.Token, Type = this._config.Type ?? "" } });
            var error = agent.Initialize(ctx.Token, link);
            if (error != null)
            {
                link.Send(new AgentMessage { Error = error.Message });
            }

            var reader = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var message = HubMessage.Parser.ParseDelimitedFrom(stream);
                        if (message.MessageCase == HubMessage.MessageOneofCase.CommandResult)
                        {
                            link.Complete(message.CommandResult);
                        }
                        else
                        {
                            messages.Add(message);
                        }
                    }
                }
                catch (Exception e)
                {
                    this._logger.LogInformation("IoT hub link closed: " + e.Message);
                }

                link.Close();
                messages.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            foreach (var message in messages.GetConsumingEnumerable())
            {
                if (link.Closed)
                {
                    break;
                }

                this.Dispatch(agent, link, message);
            }

            tcp.Close();
            agent.Close();
            ctx.Cancel();
        }

        private void Dispatch(IBaseAgent agent, Link link, HubMessage message)
        {
            Errors error;
            try
            {
                error = message.MessageCase switch
                {
                    HubMessage.MessageOneofCase.ComState => agent.HandleComState(message.ComState),
                    HubMessage.MessageOneofCase.Thing => agent.HandleThing(message.Thing),
                    HubMessage.MessageOneofCase.Config => agent.HandleConfiguration(message.Config),
                    HubMessage.MessageOneofCase.Property => agent.HandleProperty(message.Property),
                    HubMessage.MessageOneofCase.Delete => agent.HandleDelete(message.Delete),
                    HubMessage.MessageOneofCase.Write => agent.HandleWrite(message.Write),
                    HubMessage.MessageOneofCase.Action => agent.HandleAction(message.Action),
                    _ => new Errors("Empty message")
                };
            }
            catch (Exception e)
            {
                this._logger.LogError(message.MessageCase + " handler failed: " + e);
                error = new Errors(e.Message);
            }

            if (error != null)
            {
                link.Send(new AgentMessage { Error = message.MessageCase + ": " + error.Message });
            }
        }

        /// <summary>
        /// The service an agent answers through; writes are serialised, as connector events publish
        /// from their own threads.
        /// </summary>
        private class Link : IService
        {
            private readonly Stream _stream;
            private readonly ILogger _logger;
            private readonly object _writeLock = new object();
            private readonly ConcurrentDictionary<string, TaskCompletionSource<CommandResult>> _pending =
                new ConcurrentDictionary<string, TaskCompletionSource<CommandResult>>();

            public Link(Stream stream, ILogger logger)
            {
                this._stream = stream;
                this._logger = logger;
            }

            public bool Closed { get; private set; }

            public void Send(AgentMessage message)
            {
                lock (this._writeLock)
                {
                    try
                    {
                        message.WriteDelimitedTo(this._stream);
                        this._stream.Flush();
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        this._logger.LogWarning("Not sent, the IoT hub link is closed: " + message.MessageCase);
                    }
                }
            }

            public void Complete(CommandResult result)
            {
                if (this._pending.TryRemove(result.RequestId, out var waiting))
                {
                    waiting.TrySetResult(result);
                }
            }

            /// <summary>
            /// Ends every command that waits for an answer.
            /// </summary>
            public void Close()
            {
                this.Closed = true;
                foreach (var waiting in this._pending.Values)
                {
                    waiting.TrySetResult(null);
                }
            }

            public void UpdateThingState(ulong thingId, ThingStatus status, params StateOption[] options)
            {
                var state = new ThingState { ThingId = thingId, Status = status };
                foreach (var option in options)
                {
                    state.Reason = option.Reason ?? state.Reason;
                    state.Error = option.Error?.Message ?? state.Error;
                }

                this.Send(new AgentMessage { ThingState = state });
            }

            public void UpdatePropertyValue(ulong thingId, PropertyDelta delta)
            {
                this.Send(new AgentMessage { PropertyValue = Value(thingId, delta) });
            }

            public void ConfirmPropertyWrite(ulong thingId, PropertyDelta delta)
            {
                this.Send(new AgentMessage { WriteConfirmed = Value(thingId, delta) });
            }

            public void ResponseToAction(Api.ActionResponse response)
            {
                this.Send(new AgentMessage { ActionResponse = response });
            }

            public (List<Gateway.CommandResponse>, Errors) SynchronousRequestCommand(Gateway.CommandRequest request, TimeSpan timeout)
            {
                request.RequestId = Guid.NewGuid().ToString();
                var waiting = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                this._pending[request.RequestId] = waiting;
                if (this.Closed)
                {
                    waiting.TrySetResult(null);
                }

                this.Send(new AgentMessage { CommandRequest = request });
                var answered = waiting.Task.Wait(timeout);
                this._pending.TryRemove(request.RequestId, out _);
                if (!answered)
                {
                    return (null, new Errors("No answer from the IoT hub to " + request.Type + " " + request.Id.Name + " within " + timeout));
                }

                if (waiting.Task.Result == null)
                {
                    return (null, new Errors("The IoT hub link closed before " + request.Type + " " + request.Id.Name + " was answered"));
                }

                return (waiting.Task.Result.Responses.ToList(), null);
            }

            private static PropertyValue Value(ulong thingId, PropertyDelta delta)
            {
                return new PropertyValue { ThingId = thingId, Name = delta.Name, Value = delta.Value };
            }
        }
    }
}
