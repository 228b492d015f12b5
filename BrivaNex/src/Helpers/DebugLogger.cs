using System.Diagnostics;

namespace BrivaNex.Helpers
{
    public static class DebugLogger
    {
        /// <summary>
        /// Writes a timestamped line to the debug output.
        /// </summary>
        public static void Log(string message)
        {
            Debug.WriteLine($"[{System.DateTime.Now:HH:mm:ss.fff}] {message}");
        }
    }
}
