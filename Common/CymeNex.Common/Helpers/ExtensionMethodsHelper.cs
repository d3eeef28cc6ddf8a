/*
 * Formats a DateTime with a 12-hour clock and an abbreviated month name from the current culture.
 */
using System;

namespace CymeNex.Common.Helpers
{
    public static class ExtensionMethodsHelper
    {
        public static string GetDisplayableDate(this DateTime dateTime)
        {
            return dateTime.ToString("dd-MMM-yyyy hh:mm:ss tt");
        }
    }
}
