/*
 * Extension methods that hand a string or exception straight to the static Bamboo logger's
 * matching method.
 */
using System;

namespace NorvaVan.Bamboo
{
    public static class LogExtensions
    {
        public static void LogInfo(this string message) => Logs.Bamboo.LogInfo(message);

        public static void LogException(this Exception ex) => Logs.Bamboo.LogException(ex);
    }
}
