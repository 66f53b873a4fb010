namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    /// <summary>
    /// Kinds of compatibility check between the two PCs.
    /// </summary>
    public enum ECdmCompatibility
    {
        /// <summary>
        /// Compatibility for User Profiles
        /// </summary>
        ProfileCompatibility,
        /// <summary>
        /// Compatibility Status
        /// </summary>
        CompatibilityStatus,
        /// <summary>
        /// Compatibility for Different Locale
        /// </summary>
        LocaleCompatibility
    }
}
