/*
 * Holds string ids for reputation states, with a test for whether an id appears as a whole entry
 * in a comma-separated list.
 */
using System;

namespace Tides
{
    // Âncoras de proto da reputação
    public static class RepProto
    {
        public const string Hostile = "hostile";
        public const string Crime = "crime";
        public const string Suspect = "rep_suspect";
        public const string Outlaw = "rep_outlaw";
        public const string Wanted = "rep_wanted";
        public const string Judge = "juiz";

        public static bool Has(string states, string id)
        {
            // Wrapping both values in commas means only exact entries match: "crime,juiz" contains
            // "juiz", but "rep_outlaw2" does not contain "rep_outlaw". Null or empty lists give
            // false.
            return !string.IsNullOrEmpty(states) && ("," + states + ",").Contains("," + id + ",");
        }
    }
}
