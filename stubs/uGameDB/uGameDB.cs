// Stand-in for the uGameDB database client. No database server of that kind can be had here, so
// each bucket's values are kept in this process's memory, as the bytes that uGameDB.BitStream
// writes through the registered codecs. The store is the server's: it outlives Disconnect.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace uGameDB
{
    public class BitStream : uLink.ByteStream<BitStream>
    {
        public BitStream() : base(new byte[0], 0, true)
        {
        }

        public BitStream(byte[] data) : base(data, 0, true)
        {
        }
    }

    public enum BitStreamTypeCode : byte
    {
        Undefined
    }

    public delegate object BitStreamCodecReader(BitStream stream, params object[] codecOptions);

    public delegate void BitStreamCodecWriter(BitStream stream, object value, params object[] codecOptions);

    public static class BitStreamCodec
    {
        /// <summary>
        /// Registers T, and T[] as a length and its elements.
        /// </summary>
        public static void AddAndMakeArray<T>(BitStreamCodecReader reader, BitStreamCodecWriter writer, BitStreamTypeCode typeCode = default(BitStreamTypeCode), bool isTypeSafe = true)
        {
            BitStream._AddCodec(typeof(T), stream => reader(stream), (stream, value) => writer(stream, value));
        }
    }

    public enum Encoding
    {
        Binary
    }

    public enum RequestError
    {
        None,
        NotFound,
        NotConnected
    }

    public static class Database
    {
        static readonly Dictionary<string, Dictionary<string, byte[]>> _buckets = new Dictionary<string, Dictionary<string, byte[]>>();
        static readonly List<string> _nodes = new List<string>();

        public static bool isConnected { get; private set; }

        public static void AddNode(string name, string host, int port)
        {
            _nodes.Add(name + " " + host + ":" + port);
        }

        /// <summary>
        /// Fails when no node has been added.
        /// </summary>
        public static void Connect(Action onSuccess, Action<string> onFailure)
        {
            if (_nodes.Count == 0)
            {
                onFailure("No database node has been added");
                return;
            }

            // Any added node counts as reachable, and its host and port are never contacted. This
            // is unlike uGameDB, which connects to the database node over the network before
            // reporting success.
            isConnected = true;
            onSuccess();
        }

        public static void Disconnect()
        {
            isConnected = false;
        }

        internal static Dictionary<string, byte[]> _Bucket(string name)
        {
            Dictionary<string, byte[]> bucket;
            if (!_buckets.TryGetValue(name, out bucket))
                _buckets[name] = bucket = new Dictionary<string, byte[]>();
            return bucket;
        }
    }

    public class Bucket
    {
        readonly string _name;

        public Bucket(string name)
        {
            _name = name;
        }

        public GetRequest Get(string key)
        {
            var request = new GetRequest();
            byte[] value;
            if (!Database.isConnected)
                request._error = RequestError.NotConnected;
            else if (!Database._Bucket(_name).TryGetValue(key, out value))
                request._error = RequestError.NotFound;
            else
                request._value = value;
            return request;
        }

        public SetRequest<T> Set<T>(string key, T value, Encoding encoding = Encoding.Binary)
        {
            var request = new SetRequest<T>();
            if (!Database.isConnected)
            {
                request._error = RequestError.NotConnected;
                return request;
            }

            var stream = new BitStream();
            stream.Write<T>(value);
            Database._Bucket(_name)[key] = stream._data;
            return request;
        }
    }

    /// <summary>
    /// A request to the store; the in-memory store answers it at once.
    /// </summary>
    public abstract class DatabaseRequest
    {
        internal RequestError _error;

        public bool isSuccessful
        {
            get { return _error == RequestError.None; }
        }

        public Coroutine WaitUntilDone()
        {
            return new Coroutine(true);
        }

        public RequestError GetError()
        {
            return _error;
        }

        public string GetErrorString()
        {
            return _error == RequestError.NotConnected ? "Not connected to the database" : _error.ToString();
        }
    }

    public class GetRequest : DatabaseRequest
    {
        internal byte[] _value;

        public T GetValue<T>()
        {
            return new BitStream(_value).Read<T>();
        }
    }

    public class SetRequest<T> : DatabaseRequest
    {
    }
}
