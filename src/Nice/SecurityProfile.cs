/*
 * Describes a security profile with its permissions and data restrictions. Each Permission pairs a
 * key with option keys, and each DataRestriction ties an entity type name to a list of integer
 * ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VelreRa.Nice
{
    public class Permission {
        public String permissionKey { get; set; }
        public IList<String> optionKeys { get; set; }

    }

    public class DataRestriction {
        public String dataRoleEntityTypeName { get; set; }
        public String accessibilityType { get; set; }
        public List<int> entityIds { get; set; }
    }

    public class securityProfile
    {
        public string roleId { get; set; }
        public int securityProfileId { get; set; }
        public string securityProfileName { get; set; }
        public string description { get; set; }
        public string securityProfileStatusName { get; set; }
        public bool isInternal { get; set; }
        /// <summary>
        /// Both lists start null, so an unset list and an empty one are different states.
        /// </summary>
        public List<Permission> permissions { get; set; }
        public List<DataRestriction> dataRestrictions { get; set; }
    }
}
