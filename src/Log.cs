/*
 * Forwards info and warning messages to the BepInEx log source, dropping them until Bind is called
 * and keeping only the first source bound.
 */
using BepInEx.Logging;

namespace Elrivia.BuffMeDaddy {
    internal static class Log {
        static ManualLogSource _source;
        internal static void Bind(ManualLogSource s) { if (_source == null) _source = s; }
        internal static void Info(string m) { _source?.LogInfo(m); }
        internal static void Warn(string m) { _source?.LogWarning(m); }
    }
}
