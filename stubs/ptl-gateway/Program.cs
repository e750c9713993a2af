/*
 * Stands in for the PTL gateway hardware. Listens on 127.0.0.1 (port 5000 unless given) and takes
 * the connector's connection; a new connection replaces the old one. Prints every block of bytes
 * received as hex on one line, and sends each standard-input line (hex bytes, spaces allowed) to
 * the connector as raw bytes, as the hardware sends its frames. Runs until it is stopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

var port = args.Length > 0 ? int.Parse(args[0]) : 5000;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.Error.WriteLine("ptl-gateway: listening on 127.0.0.1:" + port);
TcpClient current = null;

new Thread(() =>
{
    while (true)
    {
        var client = listener.AcceptTcpClient();
        Interlocked.Exchange(ref current, client)?.Close();
        Console.Error.WriteLine("ptl-gateway: connector connected");
        new Thread(() =>
        {
            var buffer = new byte[1024];
            try
            {
                int count;
                while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    Console.WriteLine(BitConverter.ToString(buffer, 0, count).Replace('-', ' '));
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException)
            {
            }

            Console.Error.WriteLine("ptl-gateway: connection closed");
        }) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        var bytes = Convert.FromHexString(line.Replace(" ", ""));
        current.GetStream().Write(bytes);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine("ptl-gateway: not sent: " + e.Message);
    }
}

Thread.Sleep(Timeout.Infinite);
