/*
 * Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections, which cannot run
 * here. There is no transport: a named message sent to the local client id is delivered in-process,
 * a message to any other client is kept in Sent, and Deliver hands in a message from another client.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>The session: who this machine is and its named-message channel.</summary>
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new();
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }

    /// <summary>Named messages: handlers by name, in-process delivery to this machine, an outbox for the rest.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>Messages addressed to other machines: name, client id and payload bytes.</summary>
        public List<(string name, ulong client, byte[] data)> Sent { get; } = new();
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) {
            var data = writer.ToArray();
            var me = NetworkManager.Singleton;
            if (me && me.CustomMessagingManager == this && clientId == me.LocalClientId) Deliver(name, me.LocalClientId, data);
            else Sent.Add((name, clientId, data));
        }
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) {
            foreach (var id in clientIds) SendNamedMessage(name, id, writer, delivery);
        }
        /// <summary>Hands in a message as if it had arrived from sender.</summary>
        public void Deliver(string name, ulong sender, byte[] data) {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    /// <summary>Writes values little-endian, strings as a length and UTF-16 characters.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly List<byte> bytes; readonly int capacity;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { bytes = new List<byte>(size); capacity = Math.Max(size, maxSize); }
        void Put(byte[] data) {
            if (bytes.Count + data.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            bytes.AddRange(data);
        }
        public void WriteValueSafe(in byte value) => Put(new[] { value });
        public void WriteValueSafe(in int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(in ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(string value, bool oneByteChars = false) {
            WriteValueSafe((int)value.Length);
            Put(Encoding.Unicode.GetBytes(value));
        }
        public byte[] ToArray() => bytes.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data; int position;
        public FastBufferReader(byte[] data) { this.data = data; position = 0; }
        ReadOnlySpan<byte> Take(int n) {
            if (position + n > data.Length) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(data, position, n); position += n; return span;
        }
        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4));
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8));
        public void ReadValueSafe(out string value, bool oneByteChars = false) {
            ReadValueSafe(out int length);
            if (length < 0) throw new OverflowException("Bad string length");
            value = Encoding.Unicode.GetString(Take(length * 2));
        }
        public void Dispose() { }
    }
}
