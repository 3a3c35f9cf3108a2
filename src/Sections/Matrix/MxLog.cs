/*
 * Writes each message only the first time its key is seen, tracked in one static set; warnings
 * prefix their key with "warn:", so one key can log once as info and once as a warning.
 */
using System.Collections.Generic;

namespace CrossverseCards.Sections.Matrix
{
    internal static class MxLog
    {
        private static readonly HashSet<string> Seen = new HashSet<string>();

        internal static void First(string key, string message)
        {
            // The key is stored even when Plugin.Log is null, so that message will never appear
            // later.
            if (Seen.Add(key))
            {
                Plugin.Log?.LogInfo("[THE MATRIX] " + message);
            }
        }

        internal static void Warn(string key, string message)
        {
            if (Seen.Add("warn:" + key))
            {
                Plugin.Log?.LogWarning("[THE MATRIX] " + message);
            }
        }
    }
}
