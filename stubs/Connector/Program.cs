// Stand-in for the effect service: listens on 127.0.0.1:51337, sends one request for each effect code
// typed on standard input and prints every response it gets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using ConnectorLib.JSON;

const int PORT = 51337;
var json = new JsonSerializerOptions { IncludeFields = true };
// The code of each request sent, by id.
var codes = new ConcurrentDictionary<uint, string>();
NetworkStream game = null;

var listener = new TcpListener(IPAddress.Loopback, PORT);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{PORT}. Type an effect code (the keys in src/EffectNames.cs), or quit.");

new Thread(() =>
{
    while (true)
    {
        var client = listener.AcceptTcpClient();
        game = client.GetStream();
        Console.WriteLine("The game connected.");
        new Thread(() => Read(client)) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();

uint lastId = 0;
string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    if (line.Length == 0) continue;
    if (game == null)
    {
        Console.WriteLine("The game isn't connected yet.");
        continue;
    }
    var request = new EffectRequest { id = ++lastId, code = line };
    codes[request.id] = line;
    var bytes = new List<byte>(JsonSerializer.SerializeToUtf8Bytes(request, json)) { 0 };
    try { game.Write(bytes.ToArray()); }
    catch (Exception e) { Console.WriteLine($"Could not send: {e.Message}"); }
}

// Prints each NUL-ended response as it comes.
void Read(TcpClient client)
{
    var message = new List<byte>();
    var buffer = new byte[4096];
    try
    {
        int read;
        while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != 0)
                {
                    message.Add(buffer[i]);
                    continue;
                }
                var response = JsonSerializer.Deserialize<EffectResponse>(message.ToArray(), json);
                message.Clear();
                codes.TryGetValue(response.id, out var code);
                Console.WriteLine($"#{response.id} {code}: {response.status}" +
                                  (response.message == null ? "" : $" - {response.message}") +
                                  (response.timeRemaining > 0 ? $" ({response.timeRemaining} ms)" : ""));
            }
        }
    }
    catch (Exception e) { Console.WriteLine($"Lost the game: {e.Message}"); }
    Console.WriteLine("The game disconnected.");
}
