/*
 * Builds the ordered lists of flow steps for a data migration run. Each step pairs a step name,
 * taken from an `ECdmFlowSteps` value, with a `BaseCommand` and a timeout from
 * `DataMigrationConstants`. Every command has the message id "DataMigrationFlow", a command name
 * taken from an `ECdmFlowCommand` value, and an empty parameter list. `CreateFlowSteps` returns
 * the full sequence. `CreateFlowStepsForRetryMigration` returns only the last two steps of that
 * sequence, so a run can be repeated from the migration stage onward.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    /// <summary>
    /// Holds the value steps for CDUI
    /// </summary>
    public static class DataMigrationFlowSteps
    {
        /// <summary>
        /// Returns a new list of eight steps, added in this order: Init, PreCheck, Pairing,
        /// Compatibility, MigrationInfo, PreCheckExtendedUI, Migration and ViewSummary. Each call
        /// builds new step and command objects, so a caller that changes the returned list or its
        /// commands does not affect later calls.
        /// </summary>
        public static List<IFlowStep> CreateFlowSteps()
        {
            var items = new List<IFlowStep>();
            // Init is the only step that uses `CDMInitTimeOut`. The step names and command names
            // are the enum member names as strings, so renaming an enum member changes the text
            // that is matched at runtime.
            items.Add(new FlowStep(ECdmFlowSteps.Init.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.LaunchCDMProcess.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMInitTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.PreCheck.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartPrecehck.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.Pairing.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartPairing.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.Compatibility.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartCompatibilty.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));

            items.Add(new FlowStep(ECdmFlowSteps.MigrationInfo.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartMigrationInfo.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.PreCheckExtendedUI.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartPreCheckExtended.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            // Migration uses `CDMMigrationStatusTimeOut` rather than the `CDMTimeOut` that the
            // precheck, pairing, compatibility, info and summary steps share.
            items.Add(new FlowStep(ECdmFlowSteps.Migration.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartMigration.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMMigrationStatusTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.ViewSummary.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartViewSummary.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            return items;
        }

        /// <summary>
        /// Returns a new two-step list: Migration followed by ViewSummary. These have the same step
        /// names, commands and timeouts as the last two entries of `CreateFlowSteps`, so a change
        /// to either of those steps must be made in both methods to keep them in line.
        /// </summary>
        public static List<IFlowStep> CreateFlowStepsForRetryMigration()
        {
            var items = new List<IFlowStep>();
            items.Add(new FlowStep(ECdmFlowSteps.Migration.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartMigration.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMMigrationStatusTimeOut));
            items.Add(new FlowStep(ECdmFlowSteps.ViewSummary.ToString(), new BaseCommand
            {
                MessageId = "DataMigrationFlow",
                Command = ECdmFlowCommand.StartViewSummary.ToString(),
                Parameters = new List<KeyValuePair<string, object>>
                            {

                            }
            }, DataMigrationConstants.CDMTimeOut));
            return items;
        }
    }
}
