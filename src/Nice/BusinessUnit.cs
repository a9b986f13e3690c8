/*
 * Describes one business unit as a flat set of settings and limits, and GetBusinessUnits wraps a
 * list of them. Both classes only store values through public auto-properties. Nothing validates,
 * defaults or links the fields, so callers fill and read them directly and must handle nulls in
 * reference-typed members.
 */
using VelreRa.Models;
using System.Collections.Generic;

namespace VelreRa.Nice
{
    public class BusinessUnit
    {
        /// <summary>
        /// Unset ints default to 0 and bools to false, so a missing value can't be told apart from
        /// a real zero or false.
        /// </summary>
        public int businessUnitId { get; set; }
        public string businessUnitName { get; set; }
        public string globalCallerId { get; set; }
        public int phoneTimeout { get; set; }
        public int userSessionTimeout { get; set; }
        public string defaultTimeZone { get; set; }
        public bool agentsUseDefaultTimeZone { get; set; }
        public int maxScriptHistory { get; set; }
        public string authGUID { get; set; }
        public bool coBrand { get; set; }
        public int coBrandProfileId { get; set; }
        public string coBrandProfileName { get; set; }
        public string connectivityType { get; set; }
        /// <summary>
        /// Typed as object, so it can hold a number, a string or null, and readers must check the
        /// runtime type before use.
        /// </summary>
        public object clientConnectorPort { get; set; }
        public bool callSuppression { get; set; }
        public bool priorityBasedBlending { get; set; }
        public bool enableFiltering { get; set; }
        public bool allowPredictiveDialing { get; set; }
        public bool enableTrueBlending { get; set; }
        public bool enableSkillAbandonRate { get; set; }
        public int abandonRateScope { get; set; }
        /// <summary>
        /// This id and the name on the next line are separate properties, and nothing keeps them in
        /// step, so changing one leaves the other stale.
        /// </summary>
        public int defaultConfirmationDeliveryModeId { get; set; }
        public string defaultConfirmationDeliveryMode { get; set; }
        public int defaultComplianceRecordTypeId { get; set; }
        public string defaultComplianceRecordType { get; set; }
        public int defaultContactExpirationMinutes { get; set; }
        public int daysUntilListSourceIsFlaggedForDeletion { get; set; }
        public string scriptNamespace { get; set; }
        public int apiPublishedLimit { get; set; }
        public int concurrentPortLimit { get; set; }
        public int ivrSurveyCallbackLimit { get; set; }
        /// <summary>
        /// Unlike the int limits just above, these limits are object, so each may hold null or a
        /// non-numeric value.
        /// </summary>
        public object stationLimit { get; set; }
        public object userLimit { get; set; }
        public object concurrentAgentLimit { get; set; }
        public object outboundPortLimit { get; set; }
        public object agentlessPortLimit { get; set; }
        public int maxConferenceParties { get; set; }
        public bool isMultiContactHandling { get; set; }
        /// <summary>
        /// The five custom slots are untyped objects and can carry anything, including null.
        /// </summary>
        public object custom1 { get; set; }
        public object custom2 { get; set; }
        public object custom3 { get; set; }
        public object custom4 { get; set; }
        public object custom5 { get; set; }
        /// <summary>
        /// The element type is object, so entries carry no shape here, and the list itself is null
        /// until assigned.
        /// </summary>
        public IList<object> fileExtensions { get; set; }
        public IList<object> timeZones { get; set; }
        public bool isActive { get; set; }
        /// <summary>
        /// Null until assigned, because no empty list is created by default.
        /// </summary>
        public IList<Feature> features { get; set; }
        public object presenceMasterId { get; set; }
        public object parentBusinessUnitId { get; set; }
        public string tenantId { get; set; }
        public string parentTenantId { get; set; }
        public bool isIntegratedTenant { get; set; }
        public object niceEngageConfigId { get; set; }
        public object niceWFMConfigId { get; set; }
        public object niceQMTenantId { get; set; }
        public object niceWFMTenantId { get; set; }
        public object IEX_CustomerName { get; set; }
        public bool enableMaxReleasePreview { get; set; }
        public bool isVFMEnabled { get; set; }
        public int maxClientVersion { get; set; }
        public bool permitPerAgentVersioning { get; set; }
        public bool permitDevVersion { get; set; }
        public bool defaultToPrevious { get; set; }
        public string emergencyCallNotificationEmail { get; set; }
        public bool isUnifiedRoutingEnabled { get; set; }
        public bool openMaxToBrowserTab { get; set; }
        public object uhMigrationStatus { get; set; }
        public object uhMigrationGAStatus { get; set; }
        public object tenantType { get; set; }
        public object useFacadeRouting { get; set; }
        /// <summary>
        /// These settings are strings, while the similarly named settings above are int and bool,
        /// and nothing converts between the pairs.
        /// </summary>
        public string cxaClientVersion { get; set; }
        public string cxaPermitPerAgentVersioning { get; set; }
        public string cxaPermitDevVersion { get; set; }
        public string cxaDefaultToPrevious { get; set; }
    }

    public class GetBusinessUnits
    {
        /// <summary>
        /// Null until assigned, so check it before iterating.
        /// </summary>
        public IList<BusinessUnit> businessUnits { get; set; }
    }

}
