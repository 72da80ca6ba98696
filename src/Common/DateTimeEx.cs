/*
 * Extension helpers for DateTime: one rounds a value down to a tick resolution, and the other
 * builds a date from a digit string in either year-first or month-first order.
 */
using System;
using System.Text.RegularExpressions;
namespace Common
{
    public static class DateTimeEx
    {
        /// <summary>
        /// Subtracts the remainder of Ticks modulo resolution and keeps Kind; a resolution of
        /// 10,000,000 drops everything below one second.
        /// </summary>
        public static DateTime Truncate(this DateTime date, long resolution)
        {
            return new DateTime(date.Ticks - (date.Ticks % resolution), date.Kind);
        }

        // assures there are 2 digit months & days
        public static DateTime stringToDate(this DateTime date, string dateString)
        {
            string dateFrmt = string.Empty;
            DateTime holdingDate = default(DateTime);

            if (!string.IsNullOrEmpty(dateString))
            {
                string dString = Regex.Replace(dateString, "[^0-9]", "");
                // If the first two characters read above 12 they cannot be a month, so the digits
                // are taken as yyyyMMdd, and otherwise as MMddyyyy. Those two characters must be
                // digits and the string must hold at least eight digits. A result that fails to
                // parse returns default(DateTime).
                if (Convert.ToInt64(dateString.Substring(0, 2)) > 12)
                {
                    dateFrmt = string.Format("{0}/{1}/{2}",
                        dString.Substring(0, 4),
                        dString.Substring(4, 2),
                        dString.Substring(6, 2));
                }
                else
                {
                    dateFrmt = string.Format("{0}/{1}/{2}",
                        dString.Substring(0, 2),
                        dString.Substring(2, 2),
                        dString.Substring(4, 4));
                }
                DateTime.TryParse(dateFrmt, out holdingDate);
            }

            return holdingDate;
        }
    }
}
