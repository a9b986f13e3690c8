/*
 * Nine string properties, a long elapsed time, a Boolean flag and a DateTime timestamp describing
 * one callback-history entry; every property has a public getter and setter, and the class holds
 * no logic.
 */
using System;

namespace VelreRa
{
    public class CallbackHistoryParameters
    {

        public string nat_name { get; set; }
        public string nat_telephoneorigin { get; set; }
        public string nat_agent { get; set; }
        public string nat_callid { get; set; }
        public string nat_clientpaper { get; set; }
        public string nat_tabulacao { get; set; }
        public long nat_elapsedtime { get; set; }
        public Boolean nat_realized { get; set; }
        public DateTime nat_timestamp { get; set; }
        public string nat_naturacode { get; set; }
        public string nat_incidentid { get; set; }
        public string nat_operatorid { get; set; }

    }
}
