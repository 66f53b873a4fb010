/*
 * Checks how DataMigrationErrorsUtility handles a CDM migration error code. A known failure code
 * goes to the UI as error details with a category and a recoverability flag. An unknown code makes
 * it send the CDM a Stop, and a warning code passes. RecordingRouter keeps both directions in the
 * process so the tests can inspect them.
 */
using System.Collections.Generic;
using System.Linq;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Xunit;

namespace DataMigration.Tests
{
    public class ErrorRulesTests
    {
        /// <summary>
        /// The code travels as a decimal string under CdmErrorCode, as in a CDM notification.
        /// </summary>
        private static BaseModel WithErrorCode(int code) =>
            RulesTests.Notification("Migration", new Dictionary<string, object> { ["CdmErrorCode"] = code.ToString(), ["CdmErrorDesc"] = "described" });

        [Theory]
        [InlineData(EMigrationFailureCodes.BLOCK_TIMEOUT, "Error", false)]
        [InlineData(EMigrationFailureCodes.TARGET_DRIVE_COUNT_ERR, "ErrTargetDrive", true)]
        [InlineData(EMigrationFailureCodes.MIGRATION_CHECK_FAILURE, "ErrCompatibilityCheck", false)]
        public void ProcessErrorDetails_SendsErrorCategoriesToTheUiWithTheirRecoverability(EMigrationFailureCodes code, string category, bool recoverable)
        {
            var router = new RecordingRouter();
            bool status = new DataMigrationErrorsUtility(router).ProcessErrorDetails(WithErrorCode((int)code));

            var error = Assert.IsType<ErrorDetailsData>(Assert.Single(router.ToUi).ResponseData);
            Assert.Equal(category, error.ErrorCategory);
            Assert.Equal(recoverable, error.Recoverable);
            Assert.Equal(((int)code).ToString(), error.DisplayErrorCode);
            // Every code that becomes a UI error returns false and sends nothing to the CDM.
            Assert.False(status);
            Assert.Empty(router.ToCdm);
        }

        [Fact]
        public void ProcessErrorDetails_StopsTheCdmForAnUnknownCodeAndLetsWarningsPass()
        {
            var router = new RecordingRouter();
            var utility = new DataMigrationErrorsUtility(router);

            // 1234 matches no failure code, so the call still returns false but sends a
            // Migration/Stop to the CDM instead of a UI message.
            Assert.False(utility.ProcessErrorDetails(WithErrorCode(1234)));
            var stop = Assert.Single(router.ToCdm);
            Assert.Equal(("Migration", "Stop"), (stop.MessageHeader.MessageID, stop.MessageHeader.Command));

            // The stop-successful code returns true and adds nothing, so the only entry in ToCdm
            // is still the earlier Stop.
            Assert.True(utility.ProcessErrorDetails(WithErrorCode((int)EMigrationFailureCodes.CDM_PROCESS_MIGRATION_STOP_SUCCESSFUL)));
            Assert.Empty(router.ToUi);
            Assert.Single(router.ToCdm);
        }
    }
}
