/*
 * Enumerations naming what to launch and the window state to use.
 */
namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    public enum LaunchAction
    {
        MigrationHome
    }

    public enum LaunchMode
    {
        Maximized,
        Normal,
        Minimized,
    }
}
