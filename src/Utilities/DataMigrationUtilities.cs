/*
 * Turns data migration precheck results into error entries and a UI response, tracks which errors
 * have been handled, and reports what the user chose to migrate. CheckErrors reads a category's
 * status by reflection and, on failure, adds a visible entry with a priority to a PreCheckDetails
 * list. Given that same details object, BuildUiResponse picks the visible entry with the lowest
 * priority number and copies its category and failure code into the response.
 * UpdateProcessedMessages marks matching entries in the shared DataMigrationInfo precheck or
 * compatibility lists as Processed, which hides them from later BuildUiResponse calls, so errors
 * can be shown one at a time. GetSelectedCategoryForMigration reads the settings and folder
 * selections stored in DataMigrationInfo and returns a numeric code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    /// <summary>
    /// Contains common utlity methods
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class DataMigrationUtilities
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DataMigrationUtilities));

        /// <summary>
        /// Check the OS/Locale/Firewall/Applications status in the PreCheckResult from the CDM
        /// </summary>
        public static bool CheckErrors<T>(T objType, string propertyName, PreCheckDetails preCheckDetails, int priority)
        {
            // _result is never set to true, so the method returns true only when the category
            // succeeded. It returns false when the category failed or when propertyName matches no
            // case.
            bool _result = false;
            // The property named propertyName is read by reflection into a dynamic value, which
            // must expose Success and FailureCode at run time. A missing property makes
            // GetProperty return null, so the GetValue call throws a NullReferenceException.
            dynamic _categoryStatus = objType.GetType().GetProperty(propertyName).GetValue(objType);
            if (_categoryStatus.Success)
            {
                // A passing category adds nothing to the error list.
                return true;
            }

            // FailureCode is read dynamically and stored unchanged in whichever entry is added
            // below.
            dynamic _failureCode = _categoryStatus.FailureCode;

            // Each case maps a property name to an error category, for example Locale to Language
            // and Battery to PowerBattery. Matching is case-sensitive, and an unmatched name adds
            // nothing.
            switch (propertyName)
            {
                case "OS":
                    Logger.Error("OS error found in data migration precheck.");
                    // PriorityNo is stored as a string, and BuildUiResponse converts it back to an
                    // int when ordering. Priority 2 therefore sorts before 10, even though the
                    // string "10" would sort first.
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.OS,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });
                    break;

                case "Locale":
                    Logger.Error("Locale error found in data migration precheck.");
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.Language,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });
                    break;

                case "Firewall":
                    Logger.Error("Firewall error found in data migration precheck.");
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.Firewall,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });
                    break;

                case "Network":
                    Logger.Error("Network error found in data migration precheck.");
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.Network,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });
                    break;

                case "Battery":
                    Logger.Error("battery error found in data migration precheck.");
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.PowerBattery,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });
                    break;

                case "Applications":
                    Logger.Error("Applications error found in data migration precheck.");
                    preCheckDetails.PreCheckErrorList.Add(new()
                    {
                        ErrorCategory = ECdmErrorCategory.Applications,
                        DisplayStatus = ECdmDisplayStatus.Show,
                        PriorityNo = priority.ToString(),
                        FailureCode = _failureCode,
                        ErrorType = EErrorType.Error
                    });

                    // Only the Applications failure sets this shared flag, and nothing in these
                    // methods clears it.
                    DataMigrationInfo.IsPreCheckFlow = true;
                    break;
            }
            return _result;
        }

        /// <summary>
        /// Sets the properties of Response Data
        /// </summary>
        /// <returns></returns>
        public static IResponseData BuildUiResponse(PreCheckDetails _preCheckDetails, IResponseData responseData)
        {
            // The cast throws InvalidCastException unless responseData is a
            // PrecheckMigrationResponseData. The same object is changed in place and returned.
            PrecheckMigrationResponseData _responseData = (PrecheckMigrationResponseData)responseData;

            // Orders entries by their numeric PriorityNo, drops Processed ones and takes the
            // first. For example, visible priorities 3 and 1 plus a processed 0 yield the
            // priority-1 entry. A null details object or list, or no visible entry, gives null and
            // leaves the response unchanged.
            PreCheckErrorList? _result = _preCheckDetails?.PreCheckErrorList?
                        .OrderBy(i => Convert.ToInt32(i.PriorityNo))
                        .Where(k => k.DisplayStatus == ECdmDisplayStatus.Show)
                        .FirstOrDefault();

            if (_result != null)
            {
                // ErrorType is copied for every selected entry, including the categories the
                // switch below skips.
                _responseData.ErrorType = _result.ErrorType;
                switch (_result.ErrorCategory)
                {
                    // These two categories set neither ErrorCategory nor DisplayErrorCode, so the
                    // response keeps whatever values those properties already held.
                    case ECdmErrorCategory.CompatibleClientStatus:
                    case ECdmErrorCategory.WarrantyApiStatus:
                        break;
                    case ECdmErrorCategory.OS:
                        _responseData.ErrorCategory = ECdmErrorCategory.OS;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.Language:
                        _responseData.ErrorCategory = ECdmErrorCategory.Language;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.Network:
                        _responseData.ErrorCategory = ECdmErrorCategory.Network;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.CdmNotRecognizedWarranty:
                        _responseData.ErrorCategory = ECdmErrorCategory.CdmNotRecognizedWarranty;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.NetworkCategory:
                        _responseData.ErrorCategory = ECdmErrorCategory.NetworkCategory;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.PowerBattery:
                        _responseData.ErrorCategory = ECdmErrorCategory.PowerBattery;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.Applications:
                        _responseData.ErrorCategory = ECdmErrorCategory.Applications;
                        // Only the Applications case also copies the application list from the
                        // details object into the response.
                        _responseData.ApplicationsList = _preCheckDetails.ApplicationsList;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                    case ECdmErrorCategory.Firewall:
                        _responseData.ErrorCategory = ECdmErrorCategory.Firewall;
                        _responseData.DisplayErrorCode = _result.FailureCode.ToString();
                        break;
                }

                // A code that converts to zero is blanked, so a zero failure code shows as empty.
                // Convert.ToInt32 returns 0 for a null string and throws FormatException for
                // non-numeric text.
                if (Convert.ToInt32(_responseData.DisplayErrorCode) == 0)
                {
                    _responseData.DisplayErrorCode = string.Empty;
                }
            }

            return responseData;
        }

        /// <summary>
        /// Update Processed status for the error
        /// </summary>
        public static bool UpdateProcessedMessages(string errorCategory, ECdmStage cdmStage)
        {
            // Returns true only when a handler ran without throwing. Any exception is logged and
            // yields false.
            bool _result = false;
            try
            {
                // The stage round-trips through its name. Stages other than PreCheck and
                // Compatibility return false.
                switch (Enum.Parse(typeof(ECdmStage), cdmStage.ToString(), true))
                {
                    case ECdmStage.PreCheck:
                        // Precheck entries are looked up in DataMigrationInfo.PreCheckDetails by
                        // their category's enum name.
                        ProcessPreCheckMessage(errorCategory);
                        _result = true;
                        break;
                    case ECdmStage.CheckCompatibility:
                        // Compatibility entries are looked up in
                        // DataMigrationInfo.CompatibilityStatusDetails, where the category is
                        // compared as a string.
                        ProcessCompatibilityMessage(errorCategory);
                        _result = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while updating processed message :" + ex.Message);
            }
            return _result;
        }

        /// <summary>
        /// Find the selected migration category
        /// </summary>
        /// <returns></returns>
        public static int GetSelectedCategoryForMigration()
        {
            int _selectedCategory = 0;//0 - Both settings and files, 1- Setting only, 2 - Files only
            // Both selections come from shared DataMigrationInfo state, so they must be filled in
            // before this call. A null list or folder counts as nothing selected.
            List<UserSettings>? _userSettings = DataMigrationInfo.UserSettings;
            CdmMigrationCommonFolder? _commonFolder = DataMigrationInfo.CdmMigrationCommonFolder;

            bool _isSettingsSelected = IsSettingsSelected(_userSettings); // atleast one setting is selected
            bool _isFilesSelected = IsFilesSelected(_commonFolder);

            // Choosing both, or choosing neither, falls through to 0, so 0 also covers the case
            // where nothing was chosen.
            if (_isSettingsSelected && !_isFilesSelected)
            {
                _selectedCategory = 1;
            }
            else if (!_isSettingsSelected && _isFilesSelected)
            {
                _selectedCategory = 2;
            }

            return _selectedCategory;
        }

        #region Private Methods

        /// <summary>
        /// Returns true if any group setting or any sub-setting in any entry is selected, and false
        /// for a null list. Once isSelected is true, the |= keeps it true and later entries skip
        /// the sub-setting scan.
        /// </summary>
        private static bool IsSettingsSelected(List<UserSettings>? userSettings)
        {
            bool isSelected = false;
            userSettings?.ForEach(userSetting =>
            {
                // Check if any setting group has Selected == true
                isSelected |= userSetting.Settings.Any(groupSetting => groupSetting.Selected);

                if (!isSelected)
                {
                    // If no group is selected, check if any setting's sub-setting has Selected == true
                    userSetting.Settings.ToList().ForEach(groupSetting =>
                    {
                        // A null SubSettings collection on any group throws here.
                        isSelected |= groupSetting.SubSettings.Any(subSetting => subSetting.Selected);
                    });
                }
            });
            return isSelected;
        }
        /// <summary>
        /// A null folder or null path list makes the comparison false, so only a non-empty
        /// SelectedPath counts as selected.
        /// </summary>
        private static bool IsFilesSelected(CdmMigrationCommonFolder? commonFolder)
        { 
            return commonFolder?.SelectedPath?.Count > 0;
        }

        /// <summary>
        /// Changes the Precheck Error Display Status as Processed
        /// </summary>
        private static void ProcessPreCheckMessage(string errorCategory)
        {
            // An empty category does nothing. A null category passes this check but matches no
            // entry, because Equals with a null argument returns false.
            if (errorCategory != string.Empty)
            {
                PreCheckErrorList? _preCheckStatusObj = null;
                if (DataMigrationInfo.PreCheckDetails != null)
                {
                    // Compares the enum name with errorCategory, ignoring case, so "firewall"
                    // matches Firewall. Find returns only the first match, and any later
                    // duplicates stay visible.
                    _preCheckStatusObj = DataMigrationInfo.PreCheckDetails.PreCheckErrorList
                    .Find(i => i.ErrorCategory.ToString().Equals(errorCategory, StringComparison.CurrentCultureIgnoreCase));
                }

                if (_preCheckStatusObj != null)
                {
                    Logger.Debug("Changing the Precheck Error Categories Display Status as Processed");
                    // A Processed entry is filtered out by BuildUiResponse, so the next call
                    // returns the error with the next priority.
                    _preCheckStatusObj.DisplayStatus = ECdmDisplayStatus.Processed;
                    if (_preCheckStatusObj.ErrorCategory == ECdmErrorCategory.CdmNotRecognizedWarranty)
                    {
                        // Replaces the warning list with a new list holding just this one
                        // category, rather than adding to it.
                        DataMigrationInfo.WarningList = new List<ECdmErrorCategory>() { ECdmErrorCategory.CdmNotRecognizedWarranty };
                    }
                }
            }
        }

        /// <summary>
        /// Changes the Compatibility Status Display Status as Processed
        /// </summary>
        private static void ProcessCompatibilityMessage(string errorCategory)
        {
            if (errorCategory != string.Empty)
            {
                // CompatibilityStatusDetails is not checked for null here, so a null value throws.
                // UpdateProcessedMessages then logs the exception and returns false.
                CompatibilityErrorList? _compatibilityStatusObj = DataMigrationInfo.CompatibilityStatusDetails.CompatibilityErrorList
                    .Find(i => i.ErrorCategory
                    .Equals(errorCategory, StringComparison.CurrentCultureIgnoreCase));
                if (_compatibilityStatusObj != null)
                {
                    Logger.Debug("Changing the Compatibility Status Details Display Status as Processed");
                    _compatibilityStatusObj.DisplayStatus = ECdmDisplayStatus.Processed;
                }
            }
        }
        #endregion
    }
}
