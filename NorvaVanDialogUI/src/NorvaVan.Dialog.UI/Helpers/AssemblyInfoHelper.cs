/*
 * Reads this assembly's identity from its own type, logs its names and returns its version as
 * text. A second helper sets a given name on an assembly name object it fetches and logs the
 * result. Both catch and log any exception instead of throwing.
 */
using System;
using System.Reflection;

namespace NorvaVan.Dialog.UI.Helpers
{
    using NorvaVan.Bamboo.Logs;

    /// <summary>
    /// AssemblyInfo Helper compiles the details about a DotNet assembly.
    /// </summary>
    internal static class AssemblyInfoHelper
    {
        internal static string GetAssemblyVersion()
        {
            try
            {
                //Get the current NorvaVan.Dialog.UI version.
                AssemblyName assembly = typeof(AssemblyInfoHelper).Assembly.GetName();

                if (assembly != null)
                {
                    Bamboo.LogInfo("Name: " + assembly.Name);
                    Bamboo.LogInfo("FullName: " + assembly.FullName);
                }

                return assembly?.Version?.ToString();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return string.Empty;
        }

        internal static void ChangeName(string name)
        {
            try
            {
                // Null, empty or whitespace-only names return at once, with nothing logged.
                if(string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                AssemblyName assembly = typeof(AssemblyInfoHelper).Assembly.GetName();

                if (assembly != null)
                {
                    assembly.Name = name;

                    Bamboo.LogInfo("Name: " + assembly.Name);
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }
    }
}
