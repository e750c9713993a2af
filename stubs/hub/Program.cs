/*
 * Stands in for the IoT hub. Listens on 127.0.0.1 (port 9090 unless given), takes the agent's
 * connection over the agent SDK replacement's link, sends each standard-input line (one HubMessage
 * in protobuf JSON) to the agent, prints every message from the agent as one JSON line, and
 * answers command requests as the hub does. When standard input ends it closes the link and exits.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using common_agent.rpc;
using Google.Protobuf;

var port = args.Length > 0 ? int.Parse(args[0]) : 9090;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.Error.WriteLine("hub: listening on 127.0.0.1:" + port);
var agent = listener.AcceptTcpClient();
listener.Stop();
Console.Error.WriteLine("hub: agent connected");
var stream = agent.GetStream();
var writeLock = new object();
var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));

void Send(HubMessage message)
{
    lock (writeLock)
    {
        message.WriteDelimitedTo(stream);
        stream.Flush();
    }
}

new Thread(() =>
{
    try
    {
        while (true)
        {
            var message = AgentMessage.Parser.ParseDelimitedFrom(stream);
            Console.WriteLine(formatter.Format(message));
            if (message.MessageCase != AgentMessage.MessageOneofCase.CommandRequest)
            {
                continue;
            }

            var request = message.CommandRequest;
            var response = new Gateway.CommandResponse();
            if (request.Type == Gateway.CommandRequest.Types.CommandType.Create)
            {
                response.Property = new Gateway.Property { Id = request.Id, Metadata = request.Metadata };
            }
            else
            {
                response.Delete = new Gateway.Delete { Id = request.Id };
            }

            Send(new HubMessage { CommandResult = new CommandResult { RequestId = request.RequestId, Responses = { response } } });
        }
    }
    catch (Exception e) when (e is InvalidProtocolBufferException || e is System.IO.IOException || e is ObjectDisposedException)
    {
        Console.Error.WriteLine("hub: link closed");
        Environment.Exit(0);
    }
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0)
    {
        continue;
    }

    try
    {
        Send(JsonParser.Default.Parse<HubMessage>(line));
    }
    catch (InvalidProtocolBufferException e)
    {
        Console.Error.WriteLine("hub: not a hub message: " + e.Message);
    }
}

agent.Close();
