/*
 * Tracks lobby statistics: the lobby's connect, disconnect and RPC paths update the peer, server
 * and client counts and the operation tallies, while byte and packet counts are read live from the
 * network layer.
 */
using Lidgren.Network;

namespace uLobby
{
	partial class Lobby
	{
		public class Statistics
		{
			/// <summary>
			/// Each reset builds a new Data, which creates a new Statistics, so every count here
			/// starts again from zero after a disconnect.
			/// </summary>
			private Data d;

			private Statistic _bytesSent = new Statistic();
			private Statistic _bytesReceived = new Statistic();
			private Statistic _packetsSent = new Statistic();
			private Statistic _packetsReceived = new Statistic();

			public readonly Statistic peers = new Statistic();
			public readonly Statistic servers = new Statistic();
			public readonly Statistic clients = new Statistic();

			public readonly OperationStatistic peerConnects = new OperationStatistic();
			public readonly OperationStatistic peerDisconnects = new OperationStatistic();
			public readonly OperationStatistic rpcsSent = new OperationStatistic();
			public readonly OperationStatistic rpcsReceived = new OperationStatistic();

			internal Statistics(Data d)
			{
				this.d = d;
			}

			/// <summary>
			/// Each read overwrites the cached Statistic's value and returns that same object. The
			/// value is zero unless the status is Connected, so it also reads zero while connecting
			/// or disconnecting.
			/// </summary>
			public Statistic bytesSent { get { _bytesSent._value = d.isConnected ? d.netBase.Statistics.BytesSent : 0; return _bytesSent; } }
			public Statistic bytesReceived { get { _bytesReceived._value = d.isConnected ? d.netBase.Statistics.BytesReceived : 0; return _bytesReceived; } }
			public Statistic packetsSent { get { _packetsSent._value = d.isConnected ? d.netBase.Statistics.PacketsSent : 0; return _packetsSent; } }
			public Statistic packetsReceived { get { _packetsReceived._value = d.isConnected ? d.netBase.Statistics.PacketsReceived : 0; return _packetsReceived; } }
		}
	}
}
