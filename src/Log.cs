/*
 * Routes log messages to a BepInEx log source once Source is set, and to Unity's console before
 * that, with one wrapper per level.
 */
using BepInEx.Logging;
using System.Diagnostics;
using UnityEngine;

namespace Alnolin
{
    internal static class Log
    {
        internal static ManualLogSource Source { get; set; }

        internal static void Print(LogLevel level, object message)
        {
            // Without a source, Fatal and Error go to Debug.LogError and Warning to
            // Debug.LogWarning. None is dropped, and every other level goes to Debug.Log.
            if (Source == null)
            {
                switch (level)
                {
                    case LogLevel.Fatal: UnityEngine.Debug.LogError(message); return;
                    case LogLevel.Error: UnityEngine.Debug.LogError(message); return;
                    case LogLevel.Warning: UnityEngine.Debug.LogWarning(message); return;
                    case LogLevel.Message: UnityEngine.Debug.Log(message); return;
                    case LogLevel.Info: UnityEngine.Debug.Log(message); return;
                    case LogLevel.Debug: UnityEngine.Debug.Log(message); return;
                    case LogLevel.All: UnityEngine.Debug.Log(message); return;
                    case LogLevel.None: return;
                    default: UnityEngine.Debug.Log(message); return;
                }
            }
            Source.Log(level, message);
        }

        public static void Fatal(object data) { Print(LogLevel.Fatal, data); }
        public static void Error(object data) { Print(LogLevel.Error, data); }
        public static void Warning(object data) { Print(LogLevel.Warning, data); }
        public static void Message(object data) { Print(LogLevel.Message, data); }
        public static void Info(object data) { Print(LogLevel.Info, data); }

        /// <summary>
        /// Calls are compiled out of builds without DEBUG, so their arguments are not evaluated
        /// either.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(object data) { Print(LogLevel.Debug, data); }
    }
}
