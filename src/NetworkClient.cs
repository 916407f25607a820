using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using ConnectorLib.JSON;

namespace PriroTia;

// The link to the effect service on this machine. Each message either way is one JSON object
// followed by a NUL byte. Requests are read on a background thread and wait in a queue for the
// game's main thread; responses are sent from there.
public class NetworkClient
{
    private const string HOST = "127.0.0.1";
    private const int PORT = 51337;
    // How long to wait before trying again while the service isn't there.
    private const int RETRY_MS = 3000;

    private static readonly JsonSerializerOptions JSON = new() { IncludeFields = true };

    private readonly PriroTiaMod m_mod;
    private readonly ConcurrentQueue<EffectRequest> m_requests = new();
    private readonly object m_sendLock = new();
    private volatile NetworkStream m_stream;

    public NetworkClient(PriroTiaMod mod) => m_mod = mod;

    public void Start() => new Thread(Run) { IsBackground = true, Name = "PriroTia network" }.Start();

    /// <summary>The next request that has come in, for the main thread.</summary>
    public bool TryTake(out EffectRequest request) => m_requests.TryDequeue(out request);

    public void Send(EffectResponse response)
    {
        var stream = m_stream;
        // With no service there is nobody to answer.
        if (stream == null) return;
        var bytes = new List<byte>(JsonSerializer.SerializeToUtf8Bytes(response, JSON)) { 0 };
        try
        {
            lock (m_sendLock) stream.Write(bytes.ToArray());
        }
        catch (Exception e) { m_mod.Logger.LogWarning($"Could not send a response: {e.Message}"); }
    }

    private void Run()
    {
        while (true)
        {
            try
            {
                using var tcp = new TcpClient();
                tcp.Connect(HOST, PORT);
                var stream = m_stream = tcp.GetStream();
                m_mod.Logger.LogInfo($"Connected to the effect service on {HOST}:{PORT}.");
                Read(stream);
                m_mod.Logger.LogInfo("The effect service closed the connection.");
            }
            catch (SocketException) { }
            catch (Exception e) { m_mod.Logger.LogWarning($"Lost the effect service: {e.Message}"); }
            m_stream = null;
            Thread.Sleep(RETRY_MS);
        }
    }

    private void Read(NetworkStream stream)
    {
        var message = new List<byte>();
        var buffer = new byte[4096];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != 0)
                {
                    message.Add(buffer[i]);
                    continue;
                }
                var request = JsonSerializer.Deserialize<EffectRequest>(message.ToArray(), JSON);
                if (request != null) m_requests.Enqueue(request);
                message.Clear();
            }
        }
    }
}
