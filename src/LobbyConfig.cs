using Lidgren.Network;

namespace uLobby
{
	partial class Lobby
	{
		/// <summary>
		/// <para>
		/// Holds configuring variables for the lobby. It is <b>highly</b> recommended that you do <b>not</b> modify any
		/// configuration parameter unless you <b>really</b> know what you are doing. The default values of the configuration
		/// parameters should provide good performance across most types of connection.
		/// </para>
		/// The idea of having this class is that if any parameter were too be configured in the future, it shouldn't require
		/// any changes by the library developer.
		/// </summary>
		/// See <seealso cref="Lobby.config"/> to gain access to this class.
		public class Config
		{
			internal Data d;

			/// <summary>
			/// Null leaves the bind address unset, so the network layer picks the local address.
			/// </summary>
			private string _localIP = null;
			private int _maximumTransmissionUnit = 1400;
			private float _timeBetweenPings = 10f;
			private float _timeoutDelay = 60f;
			private int _handshakeRetriesMaxCount = 5;
			private float _handshakeRetryDelay = 2.5f;
			/// <summary>
			/// 131071 bytes is 2^17 minus 1, used for both buffers and the throttle.
			/// </summary>
			private int _receiveBufferSize = 131071;
			private int _sendBufferSize = 131071;
			private int _throttleBytesPerSecond = 131071;

			internal Config(Data d)
			{
				this.d = d;
			}

			/// <summary>
			/// <para>
			/// Gets or sets the local IP that the lobby should use for networking. This parameter might be of interest
			/// if you have multiple local IPs on your system, e.g. if you use both a LAN and a WAN connection.
			///
			/// The IP of each socket is bound once the connection is established, so changing this parameter won't
			/// affect already open connections until the next time a connection is opened.
			///
			/// This parameter can still be changed once the lobby is connected.
			/// </para>
			/// </summary>
			public string localIP
			{
				get
				{
					return _localIP;
				}

				set
				{
					_localIP = value;
					_Apply();
				}
			}

			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			///	Gets or sets how the maximum transmission unit will be simulated by the network layer.
			/// Setting this to a value smaller than 1300 will split packets into multiple segments.
			/// </para>
			/// </summary>
			public int maximumTransmissionUnit
			{
				get
				{
					return _maximumTransmissionUnit;
				}

				set
				{
					_maximumTransmissionUnit = value;
					_Apply();
				}
			}

			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the time in seconds to resend a heartbeat when no other data has been sent on a particular
			/// connection.
			///
			/// Greater values may use less bandwidth but might also result in quicker timeout detection when sending
			/// more unreliable data.
			///
			/// The timeout checking relies on the ping frequency, so this must be set low enough to ensure that the lobby
			/// does not timeout. (See <see cref="timeoutDelay"/>.)
			/// </para>
			/// </summary>
			public float timeBetweenPings
			{
				get
				{
					return _timeBetweenPings;
				}

				set
				{
					_timeBetweenPings = value;
					_Apply();
				}
			}


			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the time in seconds before a connection is timed out after not receiving any data.
			/// It also affects how long a connection will be maintained before connection is established.
			/// </para>
			/// </summary>
			public float timeoutDelay
			{
				get
				{
					return _timeoutDelay;
				}

				set
				{
					_timeoutDelay = value;
					_Apply();
				}
			}


			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the maximum number of retries before a connection is registered as failed.
			/// </para>
			/// </summary>
			public int handshakeRetriesMaxCount
			{
				get
				{
					return _handshakeRetriesMaxCount;
				}

				set
				{
					_handshakeRetriesMaxCount = value;
					_Apply();
				}
			}


			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the time in seconds between a handshake package resend is attempted.
			/// </para>
			/// </summary>
			public float handshakeRetryDelay
			{
				get
				{
					return _handshakeRetryDelay;
				}

				set
				{
					_handshakeRetryDelay = value;
					_Apply();
				}
			}

			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets this lobby's receive buffer size in bytes.
			/// </para>
			/// </summary>
			public int receiveBufferSize
			{
				get
				{
					return _receiveBufferSize;
				}

				set
				{
					_receiveBufferSize = value;
					_Apply();
				}
			}

			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the lobby's send buffer size in bytes.
			/// </para>
			/// </summary>
			public int sendBufferSize
			{
				get
				{
					return _sendBufferSize;
				}

				set
				{
					_sendBufferSize = value;
					_Apply();
				}
			}

			/// <summary>
			/// <para>
			/// 	<b>
			/// 		This is an advanced setting! Only change this if you are aware of the consequences!
			/// 	</b>
			/// </para>
			/// <para>
			/// Gets or sets the upper bandwidth limit in bytes per second.
			///
			/// All connections and peers connecting to or from this peer will limit its sending and receiving rates so
			/// that the combined rate does not exceed this.
			/// </para>
			/// </summary>
			public int throttleBytesPerSecond
			{
				get
				{
					return _throttleBytesPerSecond;
				}

				set
				{
					_throttleBytesPerSecond = value;
					_Apply();
				}
			}

			/// <summary>
			/// Safe to call when disconnected; settings are held and pushed when InitializeLobby or
			/// _Connect creates the network object.
			/// </summary>
			internal void _Apply()
			{
				if (d.netBase == null)
					return;

				// Every setting is written on each call, so changing one property re-applies all
				// of them.
				d.netBase.Configuration.AddressStr = _localIP;

				d.netBase.Configuration.MaximumTransmissionUnit = _maximumTransmissionUnit;
				d.netBase.Configuration.PingFrequency = _timeBetweenPings;
				d.netBase.Configuration.TimeoutDelay = _timeoutDelay;
				d.netBase.Configuration.HandshakeAttemptsMaxCount = _handshakeRetriesMaxCount;
				d.netBase.Configuration.HandshakeAttemptRepeatDelay = _handshakeRetryDelay;
				d.netBase.Configuration.m_receiveBufferSize = _receiveBufferSize;
				d.netBase.Configuration.m_sendBufferSize = _sendBufferSize;
				d.netBase.Configuration.m_throttleBytesPerSecond = _throttleBytesPerSecond;
			}
		}
	}
}
