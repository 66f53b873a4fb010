/*
 * Shapes CDM compatibility results for the UI. PopulateCompatibilityErrorList picks the
 * highest-priority visible entry from the compatibility error list. For a locale or user-name
 * mismatch, it fills in the response's error type, category and display code. The two Check
 * methods read the profile and locale status flags and treat a missing section as incompatible.
 */
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using System.Linq;
using System.Runtime.Versioning;
using static Torritix.DordeTor.Client.Utilities.LocalizedMessageProvider;
namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utility
{

    /// <summary>
    /// SA Data Migration Utilities
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SADataMigrationUtilities
    {
        /// <summary>
        /// Populating error message based on Error Category
        /// </summary>
        /// <param name="_compatibilityStatusDetails"></param>
        /// <param name="compatibilityMigrationResponseData"></param>
        /// <param name="displayErrorCodeForLocale"></param>
        /// <param name="dispalyErrorCodeForProfile"></param>
        /// <returns></returns>
        public static CompatibilityMigrationResponseData PopulateCompatibilityErrorList(CompatibilityStatusDetails _compatibilityStatusDetails, CompatibilityMigrationResponseData compatibilityMigrationResponseData, string displayErrorCodeForLocale, string dispalyErrorCodeForProfile)
        {
            // Entries are sorted by PriorityNo in ascending order and only Show entries are kept,
            // so the lowest shown PriorityNo wins; for example, shown priorities 3 and 1 give the
            // entry with 1. An empty list, or one with nothing shown, gives null, and the response
            // is returned unchanged.
            var item = _compatibilityStatusDetails.CompatibilityErrorList.OrderBy(i => i.PriorityNo).Where(k => k.DisplayStatus == DomainModel.ECdmDisplayStatus.Show).FirstOrDefault();
            if (item != null)
            {
                // The name is parsed ignoring case. A category name that is not an
                // ECdmErrorCategory member throws ArgumentException to the caller.
                var value = System.Enum.Parse<DomainModel.ECdmErrorCategory>(item.ErrorCategory, true);
                // Only the locale and user-name categories change the response. Any other category
                // returns it as it was passed in.
                switch (value)
                {

                    case DomainModel.ECdmErrorCategory.ErrLocaleIncompat:
                        // A locale mismatch is reported as INCOMPATIBLE with the locale display
                        // code.
                        compatibilityMigrationResponseData.ErrorType = DomainModel.EErrorType.INCOMPATIBLE.ToString();
                        compatibilityMigrationResponseData.ErrorCategory = DomainModel.ECdmErrorCategory.ErrLocaleIncompat.ToString();
                        compatibilityMigrationResponseData.DisplayErrorCode = displayErrorCodeForLocale;
                        break;
                    case DomainModel.ECdmErrorCategory.ErrUserNameIncompat:
                        // A user-name mismatch is reported as REQUESTUSERACTION with the profile
                        // display code. It also copies the old and new PC user display names.
                        compatibilityMigrationResponseData.ErrorType = DomainModel.EErrorType.REQUESTUSERACTION.ToString();
                        compatibilityMigrationResponseData.ErrorCategory = DomainModel.ECdmErrorCategory.ErrUserNameIncompat.ToString();
                        compatibilityMigrationResponseData.DisplayErrorCode = dispalyErrorCodeForProfile;
                        compatibilityMigrationResponseData.OldPCProfile = item.OldPCUserDisplayName;
                        compatibilityMigrationResponseData.NewPCProfile = item.NewPCUserDisplayName;
                        break;
                }
            }
            // The instance passed in is modified in place and returned.
            return compatibilityMigrationResponseData;
        }

        /// <summary>
        /// Check if the profile is compatible or not
        /// </summary>
        /// <param name="compatibilityMigrationResponseCDM"></param>
        /// <returns></returns>

        public static bool CheckProfileCompatibility(CompatibilityMigrationResponseCdm compatibilityMigrationResponseCDM)
        {
            // A missing ProfileCompatibility section counts as incompatible.
            if (compatibilityMigrationResponseCDM.ProfileCompatibility == null)
                return false;
            else
                return compatibilityMigrationResponseCDM.ProfileCompatibility.ProfileCompatibilityStatus;
        }

        /// <summary>
        /// Check if the locale is compatible or not 
        /// </summary>
        /// <param name="compatibilityMigrationResponseCDM"></param>
        /// <returns></returns>
        public static bool CheckLocaleCompatibility(CompatibilityMigrationResponseCdm compatibilityMigrationResponseCDM)
        {
            // A missing LocaleCompatibility section likewise counts as incompatible. The response
            // object itself must not be null.
            if (compatibilityMigrationResponseCDM.LocaleCompatibility == null)
                return false;
            else
                return compatibilityMigrationResponseCDM.LocaleCompatibility.LocaleCompatibilityStatus;
        }

    }
}
