// Stand-in for uLink's endpoints, RPC attribute, parameter writing and RPC dispatch, and its
// conversions between Lidgren buffers and streams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Lidgren.Network;

namespace uLink
{
    public class NetworkEndPoint
    {
        public static readonly NetworkEndPoint unassigned = new NetworkEndPoint(IPAddress.Any, 0);

        public IPAddress ipAddress { get; private set; }
        public int port { get; private set; }

        public NetworkEndPoint(IPAddress ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public static explicit operator string(NetworkEndPoint endpoint)
        {
            return endpoint == null ? "null" : endpoint.ToString();
        }

        public override string ToString()
        {
            return ipAddress + ":" + port;
        }
    }

    public static class NetworkUtility
    {
        public static IPAddress ResolveAddress(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
                return address;

            var addresses = Dns.GetHostAddresses(host);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RPCAttribute : Attribute
    {
    }

    public static class ParameterWriter
    {
        /// <summary>
        /// Writes each argument by its runtime type.
        /// </summary>
        public static void WriteUnprepared(BitStream stream, object[] args)
        {
            foreach (var arg in args)
                stream.Write(arg);
        }
    }

    public class ParameterWriterCache
    {
        public ParameterWriterCache(bool isTypeSafe)
        {
        }

        public void Write(BitStream stream, string rpcName, object[] args)
        {
            ParameterWriter.WriteUnprepared(stream, args);
        }
    }

    /// <summary>
    /// One received RPC: runs each [RPC] method of its name that the listeners' types have, with
    /// the parameters read from the stream by their declared types.
    /// </summary>
    public class RPCInstance
    {
        readonly List<KeyValuePair<object, MethodInfo>> _targets = new List<KeyValuePair<object, MethodInfo>>();
        readonly Type _infoType;
        readonly string _name;

        public RPCInstance(object[] listeners, string name, RuntimeTypeHandle infoType)
        {
            _name = name;
            _infoType = Type.GetTypeFromHandle(infoType);

            var seen = new HashSet<MethodInfo>();
            foreach (var listener in listeners)
            {
                for (var type = listener.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != name || !method.IsDefined(typeof(RPCAttribute), false))
                            continue;
                        // A static method runs once, however many listeners share its type.
                        if (method.IsStatic && !seen.Add(method))
                            continue;
                        _targets.Add(new KeyValuePair<object, MethodInfo>(method.IsStatic ? null : listener, method));
                    }
                }
            }
        }

        public void Execute(BitStream stream, object info)
        {
            if (_targets.Count == 0)
                throw new MissingMethodException("No listener has an RPC method named " + _name);

            int start = stream._position;
            foreach (var target in _targets)
            {
                stream._position = start;
                var args = target.Value.GetParameters()
                    .Select(p => p.ParameterType == _infoType ? info : stream._Read(p.ParameterType))
                    .ToArray();

                try
                {
                    target.Value.Invoke(target.Key, args);
                }
                catch (TargetInvocationException exception)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
        }
    }

    public static class Utility
    {
        /// <summary>
        /// A writing stream goes on after what the buffer holds; a reading stream starts at the
        /// buffer's position.
        /// </summary>
        public static BitStream ToStream(NetBuffer buffer, bool isWriting, bool isTypeSafe)
        {
            var data = buffer._ToArray();
            return new BitStream(data, isWriting ? data.Length : buffer._position, isTypeSafe);
        }

        public static NetBuffer ToBuffer(BitStream stream)
        {
            return NetBuffer.FromData(stream._data);
        }
    }
}
