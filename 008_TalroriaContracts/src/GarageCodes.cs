/*
 * Shared constants hold garage document prefixes, a workflow code, item and group codes and a
 * settings key, plus fixed code lists; one helper marks sublet lines.
 */
using System;
using Talroria.Contracts;

namespace Talroria.Contracts
{
    public static class GarageCodes
    {
        public const string JobCard = "JC";
        public const string AdditionalWork = "AWV";
        public const string WorkflowCode = "GARAGE_JOB";

        public const string ItemGroupCode = "GRP-GAR";
        public const string LabourItem = "GAR-LABOUR";
        public const string DiagnosisItem = "GAR-DIAG";
        public const string SubletItem = "GAR-SUBLET";
        public const string ExcessItem = "GAR-EXCESS";
        public const string SubletGroup = "GRP-GAR-SUBLET";

        public const string InsuranceSettingKey = "garage.insurance";

        /// <summary>
        /// True if the trimmed item code matches GAR-SUBLET or the trimmed group code matches
        /// GRP-GAR-SUBLET, case ignored; a null code fails only its own test, so " gar-sublet "
        /// with a null group gives true.
        /// </summary>
        public static bool IsSubworkItem(string itemCode, string itemGroupCode)
        {
            return string.Equals(itemCode?.Trim(), SubletItem, StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemGroupCode?.Trim(), SubletGroup, StringComparison.OrdinalIgnoreCase);
        }

        public static readonly string[] FuelLevels = { "EMPTY", "QUARTER", "HALF", "THREE_QUARTER", "FULL" };

        /// <summary>
        /// Key names for the extra fields a job card can carry.
        /// </summary>
        public static readonly string[] JobCardExtraKeys =
        {
            "receivedAt", "promisedAt", "odometerIn", "fuelLevel", "complaints",
            "inspectionNotes", "driverName", "driverMobile", "findings", "bay", "garageComeback"
        };

        public static readonly string[] FindingActions = { "REPLACE", "REPAIR", "SUBLET", "CHECKED", "RECOMMEND" };
        public static readonly string[] FindingResults = { "DAMAGE", "OK", "ADVISE" };
    }
}
