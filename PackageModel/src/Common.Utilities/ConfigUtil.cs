using System;
using System.IO;

namespace Common.Utilities
{
    public class ConfigUtil
    {
        /// <summary>
        /// The text of the file at path under the program's folder, "" if absent.
        /// </summary>
        public static string readConfigFile(string path)
        {
            // Leading slashes are trimmed so Path.Combine does not treat "/Config/config.json" as
            // rooted and drop the program folder.
            string file = Path.Combine(AppContext.BaseDirectory, path.TrimStart('/', '\\'));
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
