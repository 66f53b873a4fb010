/*
 * Holds constant values for the data migration plugin: a process name, a directory name, three
 * timeouts, two date-time format strings, and a static session identifier that starts empty and
 * can be set from anywhere.
 */
namespace Torritix.DordeTor.Client.Plugin.DataMigration.Helper
{
    public static class DataMigrationConstants
    {
        /// <summary>
        /// Contains common exe name used across the plugins.
        /// </summary>
        public const string CDMEXENAME = "TorritixDataManager";

        public const string CDMDIRNAME = "CDM";

        public const int CDMTimeOut = 3600;

        public const int CDMInitTimeOut = 120;

        public const int CDMMigrationStatusTimeOut = 300;

        /// <summary>
        /// The six f digits keep six fractional-second digits, and hyphens separate every field.
        /// </summary>
        public const string FileTimeStampForClickFeed = "yyyy-MM-dd-HH-mm-ss-ffffff";

        public const string UtcTimeStampFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// SessionId
        /// </summary>
        public static string SessionId { get; set; } = string.Empty;


    }
}
