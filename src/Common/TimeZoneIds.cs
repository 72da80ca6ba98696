/*
 * Converts agency time zone names and times. Each switch accepts both the "US/..." and the
 * "America/..." name for seven US zones and maps them to a Windows zone ID, which
 * TimeZoneInfo.FindSystemTimeZoneById resolves. For other names, getTimeZone and tzReFormat return
 * "Not Found" and getTimeZoneInfo returns an empty string. utcToLocal throws on them, and
 * convertUTCtoAgencyLocal takes a Windows ID directly and returns an empty string when the lookup
 * fails.
 */
namespace Common {
    using System;

    public class TimeZoneIds {
        /// <summary>
        /// For example, "America/Phoenix" gives "US Mountain Standard Time", the Windows zone
        /// without daylight saving, while "America/Denver" gives "Mountain Standard Time". Matching
        /// is case-sensitive.
        /// </summary>
        public static string getTimeZone(string timezoneId) {
            switch (timezoneId) {
                case "US/Eastern":
                case "America/New_York":
                    return "Eastern Standard Time";
                case "US/Central":
                case "America/Chicago":
                    return "Central Standard Time";
                case "US/Mountain":
                case "America/Denver":
                    return "Mountain Standard Time";
                case "US/Arizona":
                case "America/Phoenix":
                    return "US Mountain Standard Time";
                case "US/Pacific":
                case "America/Los_Angeles":
                    return "Pacific Standard Time";
                case "US/Alaskan":
                case "America/Anchorage":
                    return "Alaskan Standard Time";
                case "America/Honolulu":
                case "US/Hawaiian":
                    return "Hawaiian Standard Time";
                default:
                    return "Not Found";
            }
        }

        /// <summary>
        /// Treats agencyTime as wall-clock time in the agency zone and converts it to UTC. The
        /// result carries milliseconds and an offset; for example, 14:30 in Eastern standard time
        /// becomes "...T19:30:00.000+00:00".
        /// </summary>
        public static string getTimeZoneInfo(string timezoneId, System.DateTime agencyTime) {
            System.DateTime utcTime = default;

            switch (timezoneId) {
                case "US/Eastern":
                case "America/New_York":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "US/Central":
                case "America/Chicago":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "US/Mountain":
                case "America/Denver":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Mountain Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "US/Arizona":
                case "America/Phoenix":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("US Mountain Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "US/Pacific":
                case "America/Los_Angeles":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "US/Alaskan":
                case "America/Anchorage":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Alaskan Standard Time"), TimeZoneInfo.Utc);
                    break;
                case "America/Honolulu":
                case "US/Hawaiian":
                    utcTime = TimeZoneInfo.ConvertTime(agencyTime, TimeZoneInfo.FindSystemTimeZoneById("Hawaiian Standard Time"), TimeZoneInfo.Utc);
                    break;
                default:
                    utcTime = default;
                    break;
            }

            // Year 1 marks the default value, which means the name was not matched; that case
            // returns an empty string.
            return utcTime.Year != 1 ? $"{new DateTimeOffset(utcTime):yyyy-MM-ddTHH:mm:ss.fffK}" : string.Empty;
        }

        /// <summary>
        /// Unlike the other methods, timezoneId must already be a Windows zone ID and is not mapped
        /// through getTimeZone. The input is read as UTC. A parse or lookup failure, or a null or
        /// empty string, yields an empty result; otherwise the output is the local date and time
        /// formatted by the current culture.
        /// </summary>
        public static string convertUTCtoAgencyLocal(string timezoneId, string utcTimeString) {
            DateTimeOffset returnDateTimeOffset;

            try {
                returnDateTimeOffset = !string.IsNullOrEmpty(utcTimeString) ? TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.Parse(utcTimeString, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)), TimeZoneInfo.FindSystemTimeZoneById(timezoneId)) : default;
            } catch (Exception ex) {
                string errMsg = ex.Message;
                returnDateTimeOffset = default;
            }

            return returnDateTimeOffset.Year != 1 ? returnDateTimeOffset.DateTime.ToString() : string.Empty;
        }

        /// <summary>
        /// Maps the name through getTimeZone first. An unmapped name passes "Not Found" to
        /// FindSystemTimeZoneById, which throws, and unparseable input also throws because nothing
        /// here catches. SpecifyKind marks the parsed value as UTC before the conversion.
        /// </summary>
        public static string utcToLocal(string timezoneId, string utcTimeString) {
            DateTime dateTime = DateTime.Parse(utcTimeString, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(getTimeZone(timezoneId))).ToString();
        }

        /// <summary>
        /// Normalizes either alias to its "US/..." form; for example, "America/Chicago" becomes
        /// "US/Central".
        /// </summary>
        public static string tzReFormat(string tz) {
            var returnFormat = string.Empty;
            switch (tz) {
                case "US/Eastern":
                case "America/New_York":
                    returnFormat = "US/Eastern";
                    break;
                case "US/Central":
                case "America/Chicago":
                    returnFormat = "US/Central";
                    break;
                case "US/Mountain":
                case "America/Denver":
                    returnFormat = "US/Mountain";
                    break;
                case "US/Arizona":
                case "America/Phoenix":
                    returnFormat = "US/Arizona";
                    break;
                case "US/Pacific":
                case "America/Los_Angeles":
                    returnFormat = "US/Pacific";
                    break;
                case "US/Alaskan":
                case "America/Anchorage":
                    returnFormat = "US/Alaskan";
                    break;
                case "America/Honolulu":
                case "US/Hawaiian":
                    returnFormat = "US/Hawaiian";
                    break;
                default:
                    returnFormat = "Not Found";
                    break;
            }

            return returnFormat;
        }
    }
}
