/*
 * Counts events in a long and estimates a per-second rate from how much the count changed since
 * the last rate check. OperationStatistic adds two child counters, so an operation's attempts,
 * successes and failures can be tracked side by side.
 */
using System;

namespace uLobby {
    /// <summary>
    ///   Describes a statistic.
    /// </summary>
    public class Statistic {
        internal long _value;

        internal Statistic() {
        }

        /// <summary>
        ///   Gets the amount per second that this statistic is incrementing.
        /// </summary>
        /// <returns>
        ///   The amount per second that this statistic is incrementing.
        /// </returns>
        public long perSecond {
            get {
                var now = DateTime.Now;

                // The rate is recomputed only when more than a second has passed since the last
                // check; otherwise the previous rate is returned. For example, a value rising from
                // 10 to 40 over 3 seconds gives Round(30 / 3) = 10. Reading this property moves
                // the baseline, so calling ToString also moves it.
                if (now > _lastPerSecondCheck + _minDeltaSpan) {
                    var deltaTime = now - _lastPerSecondCheck;
                    _valuePerSecond = (long) Math.Round((_value - _lastValue)/deltaTime.TotalSeconds);
                    _lastValue = _value;
                    _lastPerSecondCheck = now;
                }

                return _valuePerSecond;
            }
        }

        /// <summary>
        ///   Increments this statistic.
        /// </summary>
        /// <param name="amount">
        ///   The amount to increment with.
        /// </param>
        internal void Increment(uint amount = 1) {
            _value += amount;
        }

        /// <summary>
        ///   Decrements this statistic.
        /// </summary>
        /// <param name="amount">
        ///   The amount to decrement with.
        /// </param>
        internal void Decrement(uint amount = 1) {
            _value -= amount;
        }

        /// <summary>
        ///   Converts a statistic to an integer.
        /// </summary>
        public static implicit operator long(Statistic statistic) {
            return statistic._value;
        }

        public override string ToString() {
            return _value + " (" + perSecond + " / s)";
        }

        private long _lastValue;
        private long _valuePerSecond;
        /// <summary>
        /// Set at construction, so the first rate covers the time since the statistic was created.
        /// </summary>
        private DateTime _lastPerSecondCheck = DateTime.Now;
        private TimeSpan _minDeltaSpan = TimeSpan.FromSeconds(1);
    }

    /// <summary>
    ///   Describes a statistic of an operation.
    /// </summary>
    public class OperationStatistic : Statistic {
        internal OperationStatistic() {
            successful = new Statistic();
            failed = new Statistic();
        }

        /// <summary>
        ///   Gets a statistic describing the amount of successful tries.
        /// </summary>
        /// <returns>
        ///   The statistic describing the amount of successful tries.
        /// </returns>
        public Statistic successful { get; private set; }

        /// <summary>
        ///   Gets a statistic describing the amount of failed tries.
        /// </summary>
        /// <returns>
        ///   The statistic describing the amount of failed tries.
        /// </returns>
        public Statistic failed { get; private set; }

        /// <summary>
        ///   Converts an operation statistic to an integer.
        /// </summary>
        public static implicit operator long(OperationStatistic statistic) {
            // The cast selects the base conversion, so the result is this statistic's own count,
            // not successful plus failed.
            return (Statistic) statistic;
        }

        public override string ToString() {
            // Prints the total, successful and failed counts, each with its own rate.
            return base.ToString() + " - " + successful + " - " + failed;
        }
    }
}
