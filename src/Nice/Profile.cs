/*
 * Nests a profile with its timer timeout data: Workflow holds a list of Profiles, and each pairs a
 * Profile with a Data whose TimerTimeout carries four strings.
 */
using System;
using System.Collections.Generic;

namespace VelreRa.Nice
{
    public class Profile
    {
        public string ProfileID { get; set; }
        public string ProfileName { get; set; }
        public string Description { get; set; }
    }

    public class TimerTimeout
    {
        public string Value { get; set; }
        /// <summary>
        /// Visible is a string, not a bool, so any text is stored as given.
        /// </summary>
        public string Visible { get; set; }
        public string Type { get; set; }
        public string Ref { get; set; }
    }

    public class Data
    {
        public TimerTimeout TimerTimeout { get; set; }
    }

    public class Profiles
    {
        public Profile profile { get; set; }
        public Data data { get; set; }
    }

    public class Workflow
    {
        public IList<Profiles> Profiles { get; set; }
    }
}
