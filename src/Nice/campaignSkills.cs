/*
 * Pairs a record count and business unit id with a list of Skill entries.
 */
using System.Collections.Generic;

namespace VelreRa.Nice
{
    public class campaignSkills
    {
        public int totalRecords { get; set; }
        public int businessUnitId { get; set; }
        public List<Skill> skills { get; set; }
    }
}
