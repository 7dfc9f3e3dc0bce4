/*
 * Wraps a millisecond count as an unsigned 64-bit value for lobby timestamps and durations. The
 * value can come from the local Lidgren clock, from seconds or from a message buffer, and it is
 * written to and read from a NetBuffer as raw milliseconds. Every comparison, equality test, hash
 * and arithmetic operator works on that single field.
 */
using System;
using Lidgren.Network;

namespace uLobby
{
    internal struct LobbyTime : IComparable<LobbyTime>
    {
        // Instance variables.

        readonly public ulong milliseconds;

        // Constants.

        const long MARGIN_TICKS = 1000;

        // Static properties.

        public static LobbyTime localNow
        {
            // Built from NetTime.NowInMillis, so ElapsedFromNow measures against the local process
            // clock.
            get { return new LobbyTime(NetTime.NowInMillis); }
        }

        // Static variables.

        public static readonly LobbyTime zero = new LobbyTime(0);

        // Constructors.

        public LobbyTime(double seconds)
        {
            // Scales to milliseconds and truncates toward zero: 1.2345 seconds gives 1234.5, which
            // is stored as 1234.
            milliseconds = (ulong)(seconds * 1000);
        }

        /// <summary>
        /// The multiply happens in float precision, so large second counts lose more digits here
        /// than with the double overload.
        /// </summary>
        public LobbyTime(float seconds)
        {
            milliseconds = (ulong)(seconds * 1000);
        }

        public LobbyTime(ulong milliseconds)
        {
            this.milliseconds = milliseconds;
        }

        public LobbyTime(NetBuffer buffer)
        {
            // Reads a full 64 bits, so it pairs with Write(buffer) and not with the bit-limited
            // Write overload.
            milliseconds = buffer.ReadUInt64();
        }

        // Writing methods.

        public void Write(NetBuffer buffer)
        {
            buffer.Write(milliseconds);
        }

        public void Write(NetBuffer buffer, int numberOfBits)
        {
            // Writes only numberOfBits bits of the value, so the reader has to read the same bit
            // count.
            buffer.Write(milliseconds, numberOfBits);
        }

        // Math methods.

        public long ElapsedFromNow()
        {
            return Elapsed(LobbyTime.localNow);
        }

        /// <summary>
        /// Returns the absolute difference whatever the order of the two times: 3000 and 5000 give
        /// 2000 either way, so the result is never negative.
        /// </summary>
        public long Elapsed(LobbyTime newTime)
        {
            if (newTime.milliseconds < milliseconds)
                return (long)(milliseconds - newTime.milliseconds);
            else
                return (long)(newTime.milliseconds - milliseconds);
        }

        // Conversion methods.

        public double ToSeconds()
        {
            // For example, 1500 ms becomes 1.5 seconds.
            return milliseconds * 0.001;
        }

        // String methods.

        public override string ToString()
        {
            return milliseconds.ToString() + " ms";
        }

        public static bool operator ==(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds == rhs.milliseconds;
        }

        public static bool operator !=(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds != rhs.milliseconds;
        }

        public static bool operator >=(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds >= rhs.milliseconds;
        }

        public static bool operator <=(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds <= rhs.milliseconds;
        }

        public static bool operator >(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds > rhs.milliseconds;
        }

        public static bool operator <(LobbyTime lhs, LobbyTime rhs)
        {
            return lhs.milliseconds < rhs.milliseconds;
        }

        public static LobbyTime operator +(LobbyTime lhs, LobbyTime rhs)
        {
            return new LobbyTime(lhs.milliseconds + rhs.milliseconds);
        }

        public static LobbyTime operator -(LobbyTime lhs, LobbyTime rhs)
        {
            return new LobbyTime(lhs.milliseconds - rhs.milliseconds);
        }

        public override int GetHashCode()
        {
            return milliseconds.GetHashCode();
        }

        public override bool Equals(object other)
        {
            if ((other == null) || !(other is LobbyTime))
                return false;

            return this.milliseconds == ((LobbyTime)other).milliseconds;
        }

        /// <summary>
        /// Orders by milliseconds the same way the &lt; and &gt; operators do, so sorting agrees
        /// with them.
        /// </summary>
        public int CompareTo(LobbyTime other)
        {
            if (this.milliseconds > other.milliseconds)
                return 1;
            else if (this.milliseconds < other.milliseconds)
                return -1;
            else
                return 0;
        }
    }
}
