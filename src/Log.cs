using BepInEx.Logging;

namespace Elrivia.BuffMeDaddy {
    internal static class Log {
        static ManualLogSource _s;
        /// <summary>
        /// The first source bound wins and later calls are ignored. Before any bind, Info and Warn
        /// do nothing.
        /// </summary>
        internal static void Bind(ManualLogSource s) { if (_s == null) _s = s; }
        internal static void Info(string m) { _s?.LogInfo(m); }
        internal static void Warn(string m) { _s?.LogWarning(m); }
    }
}
