using System;
using UnityEngine;

namespace uLobby
{
    static public class LogUtility
    {
        // Methods.

        static public string ToString(object[] args)
        {
            string text = "";

            foreach (object arg in args)
                text += arg ?? "Null";

            return text;
        }

        static public T ObjectOf<T>(object[] args) where T : class
        {
            foreach (object arg in args)
            {
                if (arg is T)
                    return (arg as T);
            }

            return null;
        }
    }

    /// <summary>
    /// The logging class.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Whether it is a development build.
        /// </summary>
        /// <remarks>
        /// Allows for excluding code that slows down the release version.
        /// </remarks>
        public const bool isDebugBuild =
        #if DEVELOPMENT_BUILD
        true;
        #elif UNITY_EDITOR
        false;
        #else
        false;
        #endif

        /// <summary>
        /// Number of log levels.
        /// </summary>
        public const int LEVELS = 4;

        // Static variables.

        /// <summary>
        /// The error writer.
        /// </summary>
        public static Writer errorWriter = delegate(LogFlags flags, object[] args)
        {
            UnityEngine.Debug.LogError(LogUtility.ToString(args), LogUtility.ObjectOf<UnityEngine.Object>(args));
        };

        /// <summary>
        /// The warning writer.
        /// </summary>
        public static Writer warningWriter = delegate(LogFlags flags, object[] args)
        {
            UnityEngine.Debug.LogWarning(LogUtility.ToString(args), LogUtility.ObjectOf<UnityEngine.Object>(args));
        };

        /// <summary>
        /// The info writer.
        /// </summary>
        public static Writer infoWriter = delegate(LogFlags flags, object[] args)
        {
            UnityEngine.Debug.Log(LogUtility.ToString(args), LogUtility.ObjectOf<UnityEngine.Object>(args));
        };

        /// <summary>
        /// The debug writer.
        /// </summary>
        public static Writer debugWriter = delegate(LogFlags flags, object[] args)
        {
            UnityEngine.Debug.Log(LogUtility.ToString(args), LogUtility.ObjectOf<UnityEngine.Object>(args));
        };

        /// <summary>
        /// The minimum log level.
        /// </summary>
        public static LogLevel minLevel = LogLevel.Warning;

        static LogFlags[] _levelFlags = new LogFlags[(int)LogLevel.Debug];

        // Properties

        /// <summary>
        /// The log flags for the error level.
        /// </summary>
        public static LogFlags errorFlags { get { return _levelFlags[(int)LogLevel.Error - 1]; } set { _levelFlags[(int)LogLevel.Error - 1] = value; } }

        /// <summary>
        /// The log flags for the warning level.
        /// </summary>
        public static LogFlags warningFlags { get { return _levelFlags[(int)LogLevel.Warning - 1]; } set { _levelFlags[(int)LogLevel.Warning - 1] = value; } }

        /// <summary>
        /// The log flags for the info level.
        /// </summary>
        public static LogFlags infoFlags { get { return _levelFlags[(int)LogLevel.Info - 1]; } set { _levelFlags[(int)LogLevel.Info - 1] = value; } }

        /// <summary>
        /// The log flags for the debug level.
        /// </summary>
        public static LogFlags debugFlags { get { return _levelFlags[(int)LogLevel.Debug - 1]; } set { _levelFlags[(int)LogLevel.Debug - 1] = value; } }

        // Methods.

        /// <summary>
        /// Logs debug output.
        /// </summary>
        /// <param name="flags">Flags to categorize the output.</param>
        /// <param name="args">Arguments to output.</param>
        public static void Debug(LogFlags flags, params object[] args)
        {
            if (minLevel >= LogLevel.Debug || (_levelFlags[(int)LogLevel.Debug - 1] & flags) != 0)
                debugWriter(flags, args);
        }

        /// <summary>
        /// Logs info output.
        /// </summary>
        /// <param name="flags">Flags to categorize the output.</param>
        /// <param name="args">Arguments to output.</param>
        public static void Info(LogFlags flags, params object[] args)
        {
            if (minLevel >= LogLevel.Info || (_levelFlags[(int)LogLevel.Info - 1] & flags) != 0)
                infoWriter(flags, args);
        }

        /// <summary>
        /// Logs warning output.
        /// </summary>
        /// <param name="flags">Flags to categorize the output.</param>
        /// <param name="args">Arguments to output.</param>
        public static void Warning(LogFlags flags, params object[] args)
        {
            if (minLevel >= LogLevel.Warning || (_levelFlags[(int)LogLevel.Warning - 1] & flags) != 0)
                warningWriter(flags, args);
        }

        /// <summary>
        /// Logs error output.
        /// </summary>
        /// <param name="flags">Flags to categorize the output.</param>
        /// <param name="args">Arguments to output.</param>
        public static void Error(LogFlags flags, params object[] args)
        {
            if (minLevel >= LogLevel.Error || (_levelFlags[(int)LogLevel.Error - 1] & flags) != 0)
                errorWriter(flags, args);
        }

        /// <summary>
        /// Checks if a flags has a log level.
        /// </summary>
        /// <param name="flags">Flags to check.</param>
        /// <param name="level">The log level to check.</param>
        /// <returns>True if the flags have the log level, false if not.</returns>
        public static bool HasLevel(LogFlags flags, LogLevel level)
        {
            return minLevel >= level || (_levelFlags[(int)level - 1] & flags) != 0;
        }

        /// <summary>
        /// Adds a log level to a flags.
        /// </summary>
        /// <param name="flags">Flags to set.</param>
        /// <param name="level">The log level to add.</param>
        public static void SetLevel(LogFlags flags, LogLevel level)
        {
            for (int i = 0; i < (int)level; ++i)
                _levelFlags[i] |= flags;

            for (int i = (int)level; i < (int)LogLevel.Debug; ++i)
                _levelFlags[i] &= ~flags;
        }

        /// <summary>
        /// Gets the maximum log level for a flags.
        /// </summary>
        /// <param name="flags">Flags to get log level for.</param>
        /// <returns>The max log level.</returns>
        public static LogLevel GetMaxLevel(LogFlags flags)
        {
            for (int i = 0; i < (int)LogLevel.Debug; ++i)
            {
                if ((_levelFlags[i] & flags) == 0)
                    return (LogLevel)i;
            }

            return LogLevel.Debug;
        }

        /// <summary>
        /// Gets the minimum log level for a flags.
        /// </summary>
        /// <param name="flags">Flags to get log level for.</param>
        /// <returns>The min log level.</returns>
        public static LogLevel GetMinLevel(LogFlags flags)
        {
            for (int i = 0; i < (int)LogLevel.Debug; ++i)
            {
                if ((_levelFlags[i] & flags) != flags)
                    return (LogLevel)i;
            }

            return LogLevel.Debug;
        }

        /// <summary>
        /// The delegate to write output.
        /// </summary>
        /// <param name="flags">Flags to categorize the output.</param>
        /// <param name="args">Arguments to output.</param>
        public delegate void Writer(LogFlags flags, object[] args);
    }

}
