/*
 * Validates two-letter US state codes against a fixed table that the constructor builds: the 50
 * states, DC, Puerto Rico and an empty code. Each instance builds its own copy.
 */
namespace Common {
    using System.Collections.Generic;
    public class StateCodes {
        /// <summary>
        /// Keys use the default ordinal comparer, so lookups are case-sensitive: "TX" matches and
        /// "tx" does not. Values are display names, but only the keys are used here.
        /// </summary>
        private Dictionary<string, string> stateCodes = new Dictionary<string, string>();

        public StateCodes() {
            stateCodes.Add("AL", "Alabama");
            stateCodes.Add("AK", "Alaska");
            stateCodes.Add("AZ", "Arizona");
            stateCodes.Add("AR", "Arkansas");
            stateCodes.Add("CA", "California");
            stateCodes.Add("CO", "Colorado");
            stateCodes.Add("CT", "Connecticut");
            stateCodes.Add("DC", "Washington, DC");
            stateCodes.Add("DE", "Delaware");
            stateCodes.Add("FL", "Florida");
            stateCodes.Add("GA", "Georgia");
            stateCodes.Add("HI", "Hawaii");
            stateCodes.Add("ID", "Idaho");
            stateCodes.Add("IL", "Illinois");
            stateCodes.Add("IN", "Indiana");
            stateCodes.Add("IA", "Iowa");
            stateCodes.Add("KS", "Kansas");
            stateCodes.Add("KY", "Kentucky");
            stateCodes.Add("LA", "Louisiana");
            stateCodes.Add("ME", "Maine");
            stateCodes.Add("MD", "Maryland");
            stateCodes.Add("MA", "Massachusetts");
            stateCodes.Add("MI", "Michigan");
            stateCodes.Add("MN", "Minnesota");
            stateCodes.Add("MS", "Mississippi");
            stateCodes.Add("MO", "Missouri");
            stateCodes.Add("MT", "Montana");
            stateCodes.Add("NE", "Nebraska");
            stateCodes.Add("NV", "Nevada");
            stateCodes.Add("NH", "New Hampshire");
            stateCodes.Add("NJ", "New Jersey");
            stateCodes.Add("NM", "New Mexico");
            stateCodes.Add("NY", "New York");
            stateCodes.Add("NC", "North Carolina");
            stateCodes.Add("ND", "North Dakota");
            stateCodes.Add("OH", "Ohio");
            stateCodes.Add("OK", "Oklahoma");
            stateCodes.Add("OR", "Oregon");
            stateCodes.Add("PA", "Pennsylvania");
            stateCodes.Add("PR", "Puerto Rico");
            stateCodes.Add("RI", "Rhode Island");
            stateCodes.Add("SC", "South Carolina");
            stateCodes.Add("SD", "South Dakota");
            stateCodes.Add("TN", "Tennessee");
            stateCodes.Add("TX", "Texas");
            stateCodes.Add("UT", "Utah");
            stateCodes.Add("VT", "Vermont");
            stateCodes.Add("VA", "Virginia");
            stateCodes.Add("WA", "Washington");
            stateCodes.Add("WV", "West Virginia");
            stateCodes.Add("WI", "Wisconsin");
            stateCodes.Add("WY", "Wyoming");
            // The empty-string entry makes a blank code count as valid. Add throws on a repeated
            // key, so every code here must stay unique.
            stateCodes.Add("", "Blank");
        }

        /// <summary>
        /// Returns true only for an exact key match. A null code throws ArgumentNullException from
        /// ContainsKey instead of returning false.
        /// </summary>
        public bool validateStateCode(string code) {
            return stateCodes.ContainsKey(code);
        }
    }
}
