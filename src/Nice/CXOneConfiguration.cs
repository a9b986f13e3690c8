/*
 * Holds endpoint and domain strings, a private flag and a tenant id as plain properties; nothing
 * checks their format, so empty or null values pass through unchanged.
 */
using System;

namespace VelreRa.Nice
{
    public class CXOneConfiguration
    {
        public Boolean _private { get; set; }
        public string area { get; set; }
        public string cluster { get; set; }
        public string domain { get; set; }
        public string acdDomain { get; set; }
        public string uhDomain { get; set; }
        public string ui_endpoint { get; set; }
        public string auth_endpoint { get; set; }
        public string api_endpoint { get; set; }
        public string tenantId { get; set; }
    }
}
