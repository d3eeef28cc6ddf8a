using CymeNex.Common.Logs;
using CymeNex.Common.Model.Exe;
using Newtonsoft.Json;
using System;
using System.IO;

namespace CymeNex.Common.Helpers
{
    public static class CustomJobHelper
    {
        /// <summary>
        /// Leaves a job for the agent: a JSON file of the ExeItem in the product's jobs folder.
        /// </summary>
        public static string CreateJobToInstallDeviceLevelExeInForeground(ExeItem exeItem)
        {
            string jobsFolder = OnlineClientHelper.GetJobsFolderPath();
            Directory.CreateDirectory(jobsFolder);
            string jobFile = Path.Combine(jobsFolder, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(jobFile, JsonConvert.SerializeObject(exeItem));
            LogsManager.Log($"Created job to run {exeItem?.Path} : {jobFile}");
            return jobFile;
        }
    }
}
