using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using ConnectorLib.JSON;
using Game;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests;

// The store and the plug-in as the Host joins them, with the effect service's end of the wire:
// requests go out as the service sends them and the responses are read back as NetworkClient sends
// them. Every test starts on a new store.
public abstract class StoreTest
{
    protected const float FRAME = 1f / 60f;

    private static readonly JsonSerializerOptions JSON = new() { IncludeFields = true };
    private static readonly TcpListener m_listener = new(IPAddress.Loopback, 51337);
    private static readonly ConcurrentQueue<EffectResponse> m_incoming = new();
    // Responses read but not yet awaited.
    private static readonly List<EffectResponse> m_received = new();
    private static NetworkStream m_service;
    private static uint m_lastId;

    static StoreTest()
    {
        m_listener.Start();
        Store.Build();
        new PriroTiaMod().Load();
        Accept();
    }

    // The restart on the way undoes whatever the last test left running.
    protected StoreTest()
    {
        Store.ShowLoadingScreen();
        Store.Step(FRAME);
        Store.Build();
        Store.Step(FRAME);
    }

    /// <summary>Drops the plug-in's connection and waits for it to connect again.</summary>
    protected static void Reconnect()
    {
        m_service.Close();
        Accept();
    }

    private static void Accept()
    {
        var accepted = m_listener.AcceptTcpClientAsync();
        Assert.True(accepted.Wait(TimeSpan.FromSeconds(10)), "The plug-in didn't connect.");
        var stream = m_service = accepted.Result.GetStream();
        new Thread(() => Read(stream)) { IsBackground = true }.Start();
    }

    private static void Read(NetworkStream stream)
    {
        var message = new List<byte>();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                foreach (var b in buffer.Take(read))
                {
                    if (b != 0) { message.Add(b); continue; }
                    m_incoming.Enqueue(JsonSerializer.Deserialize<EffectResponse>(message.ToArray(), JSON));
                    message.Clear();
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>A request as the service frames it: JSON ended by a NUL byte.</summary>
    protected static byte[] Message(out uint id, string code)
    {
        id = ++m_lastId;
        return JsonSerializer.SerializeToUtf8Bytes(new EffectRequest { id = id, code = code }, JSON).Append((byte)0).ToArray();
    }

    protected static void Write(byte[] bytes) => m_service.Write(bytes);

    /// <summary>Runs frames until the response to the request comes back.</summary>
    protected static EffectResponse Await(uint id)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            Store.Step(FRAME);
            Thread.Sleep(1);
            while (m_incoming.TryDequeue(out var response)) m_received.Add(response);
            var found = m_received.Find(r => r.id == id);
            if (found == null) continue;
            m_received.Remove(found);
            return found;
        }
        throw new TimeoutException($"No response to request {id}.");
    }

    protected static EffectResponse Run(string code)
    {
        Write(Message(out var id, code));
        return Await(id);
    }

    protected static EffectResponse Started(string code)
    {
        var response = Run(code);
        Assert.True(response.status == EffectStatus.Success, $"{code}: {response.status} {response.message}");
        return response;
    }

    /// <summary>Lets the seconds pass in one frame and returns the effect's next response.</summary>
    protected static EffectResponse Expire(EffectResponse started, float seconds)
    {
        Store.Step(seconds);
        return Await(started.id);
    }

    protected static T One<T>() where T : Object => Object.FindObjectOfType<T>(true);

    protected static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>(true);

    protected static Duck[] LooseDucks =>
        All<Duck>().Where(d => d.gameObject.activeInHierarchy && !d.IsOnShelf() && d.transform.parent == null).ToArray();

    protected static int Shelved => DataTracking.Instance.GetTotalDucksOnShelves();
}
