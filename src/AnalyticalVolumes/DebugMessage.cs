namespace AnalyticalVolumes
{
    // A class to emit debug messages to the outside world
    public class DebugMessage
    {
        // public interface for users of the AnalyticalVolume library to see the messages
        // default version does nothing
        public delegate void InfoMessageDelegate(string info, string person, string date);
        public delegate void WarnMessageDelegate(string info, string person, string date);
        // set this to let the app define its own function for Warn messages
        public static WarnMessageDelegate WarnMessageHandler { get; set; }
        // user REALLY SHOULD code this, default version is null
        public static InfoMessageDelegate InfoMessageHandler { get; set; }

        /// <summary>
        /// Does nothing while WarnMessageHandler is null; otherwise the handler runs synchronously
        /// on the caller's thread.
        /// </summary>
        public static void Warn(string info, string person, string date)
        {
            if (WarnMessageHandler != null)
                WarnMessageHandler(info, person, date);
        }
        /// <summary>
        /// Same rule as Warn, using InfoMessageHandler.
        /// </summary>
        public static void Info(string info, string person, string date)
        {
            if (InfoMessageHandler != null)
                InfoMessageHandler(info, person, date);
        }
    }
}
