/*
 * Groups a record count, a last-poll timestamp and a business unit id with a list of Skill
 * entries.
 */
using System;
using System.Collections.Generic;

namespace VelreRa.Nice
{
    public class AgentSkillAssignment
    {
        public int totalRecords { get; set; }
        public Links _links { get; set; }
        public DateTime lastPollTime { get; set; }
        public int businessUnitId { get; set; }
        public IList<Skill> agentSkillAssignments { get; set; }
    }
}
