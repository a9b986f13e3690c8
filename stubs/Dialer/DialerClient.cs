// Stand-in for the dialer's client (the dialer is an outside server that commands other
// machines; see README.md). It records each job it is asked to load.
using System.Collections.Generic;

namespace Dialer
{
    public class DialerClient
    {
        /// <summary>Every LoadJobEx call, in order, as "job|a|b|c|d".</summary>
        public readonly List<string> LoadedJobs = new List<string>();

        /// <summary>Asks the dialer to load a job; 0 when the request is taken.</summary>
        public int LoadJobEx(string job, int a, int b, string c, string d)
        {
            lock (LoadedJobs) LoadedJobs.Add(job + "|" + a + "|" + b + "|" + c + "|" + d);
            return 0;
        }
    }
}
