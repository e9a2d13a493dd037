/*
 * Loads appsettings.json from the working directory once into a shared, lock-guarded instance. Its
 * values are read through typed getters that fall back to a caller's default. Extra key=value
 * files can be layered on top with AppendConfigFile, which changes only the in-memory values.
 * UpdateConfig is the one path that rewrites appsettings.json itself. The getters call it when
 * SaveOnFail is set, so a missing or unparsable key gets its default stored both on disk and in
 * memory.
 */
using System;
using System.IO;

using Microsoft.Extensions.Configuration;

using NLog;
using NLog.Fluent;
using Newtonsoft.Json;

namespace melneMex
{

    public class mavnetConfig
    {
        /// <summary>
        /// Stays null until the first GetInstance call whose construction succeeds.
        /// </summary>
        private static mavnetConfig _instance = null;
        private static readonly object _padlock = new object();
        IConfigurationRoot _appConfig;
        private static String appsettings_filename = "./appsettings.json";
        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The file is not optional, so a missing or malformed appsettings.json throws here. The
        /// error is logged and rethrown, which makes GetInstance fail and leaves _instance null, so
        /// the next call tries again.
        /// </summary>
        private mavnetConfig()
        {
            try
            {
                var builder = new ConfigurationBuilder()
                      .SetBasePath(Directory.GetCurrentDirectory())
                      .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);

                _appConfig = builder.Build();

            }
            catch (Exception ex)
            {
                log.Error("Error loading {0}, aborting. {1}", appsettings_filename, ex.Message);
                throw;
            }
        }

        public static mavnetConfig GetInstance()
        {
            // The lock ensures that concurrent first callers build a single instance.
            lock(_padlock)
            {
                if (_instance == null)
                {
                    _instance = new mavnetConfig();
                };
            };
            return _instance;
        }

        public IConfigurationRoot appConfig {
            get {
                return _appConfig;
            }
        }

        public void AppendConfigFile(string config_filename)
        {
            // Null or empty names are rejected before any file access.
            if (config_filename == null || config_filename.Length == 0)
                throw new ArgumentException("config_filename");
            log.Info("Reading config file: " + config_filename);
            try
            {
                using (StreamReader reader = new StreamReader(config_filename))
                {
                    string line;
                    // Each line is trimmed at the start, and blank lines and lines beginning with
                    // # are skipped. Only the first = splits, so "URL = a=b" gives key "URL" and
                    // value "a=b"; lines without = are ignored.
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.TrimStart();
                        if (line.Length <= 0)
                            continue;
                        if (line[0].Equals('#'))
                            continue;
                        string[] keyValue = line.Split("=", 2);
                        // Values set here overwrite same-named keys for the rest of the run but
                        // are never written back to appsettings.json.
                        if (keyValue.Length == 2)
                            appConfig[keyValue[0].TrimEnd()] = keyValue[1].TrimEnd() ;
                    }

                }

            }
            catch (Exception ex)
            {
                log.Error("Error loading the config file: " + config_filename + ". " + ex.Message);
                // Read errors, such as a missing file, are logged and rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// A key counts as present only when its value is non-null and non-empty; any lookup
        /// exception also yields false.
        /// </summary>
        public bool Contains(string key)
        {
            try
            {
                var value = appConfig[key];
                if (value == null || value.Length == 0)
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing key makes float.Parse receive null and throw ArgumentNullException, so it
        /// takes the default path just like bad text. Parsing follows the current culture's number
        /// format.
        /// </summary>
        public float GetConfigFloat(string key, float def = 0.0f, bool SaveOnFail = false)
        {
            try
            {
                return float.Parse(appConfig[key]);
            }
            catch (Exception ex) when (
                ex is FormatException ||
                ex is ArgumentNullException ||
                ex is FormatException ||
                ex is OverflowException)
            {
                if (SaveOnFail)
                    UpdateConfig(key, def);
                return def;
            }
        }

        public long GetConfigInteger(string key, long def = 0, bool SaveOnFail = false)
        {
            try
            {
                return Int64.Parse(appConfig[key]);
            }
            catch (Exception ex) when (
                ex is FormatException ||
                ex is ArgumentNullException ||
                ex is FormatException ||
                ex is OverflowException)
            {
                if (SaveOnFail)
                    UpdateConfig(key, def);
                return def;
            }
        }

        public bool GetConfigBool(string key, bool def = false, bool SaveOnFail = false)
        {
            try
            {
                // GetValue returns def when the key is absent; text that is not a boolean throws
                // InvalidOperationException, which is caught like the other failures.
                return appConfig.GetValue<bool>(key, def);
            }
            catch (Exception ex) when (
                ex is FormatException ||
                ex is ArgumentNullException ||
                ex is InvalidOperationException ||
                ex is OverflowException)
            {
                if (SaveOnFail)
                    UpdateConfig(key, def);
                return def;
            }
        }

        public string GetConfigString(string key, string def = null!, bool SaveOnFail = false)
        {
            try
            {
                var result = appConfig[key];
                // Only a missing key counts as unset: an empty string is returned as it is.
                if (result == null)
                {
                    if (SaveOnFail)
                        UpdateConfig(key, def);
                    return def;
                };
                return result;
            }
            catch (Exception ex) when (
                ex is FormatException ||
                ex is ArgumentNullException ||
                ex is FormatException ||
                ex is OverflowException)
            {
                if (SaveOnFail)
                    UpdateConfig(key, def);
                return def;
            }
        }

        private static object UpdateConfig_padlock = new object();

        /// <summary>
        /// Parses the whole file and sets the top-level property named key to the string form of
        /// value. It then rewrites the file indented, and only after that updates the in-memory
        /// copy, so a failure before the write leaves both unchanged.
        /// </summary>
        public void UpdateConfig(string key, object value)
        {
            // A dedicated lock serialises the read-modify-write of the file, so concurrent updates
            // in this process do not overwrite each other's keys.
            lock (UpdateConfig_padlock)
            {
                try
                {
                    dynamic jsonObj = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(appsettings_filename))!;

                    jsonObj[key] = value.ToString();

                    string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                    System.IO.File.WriteAllText(appsettings_filename, output);

                    appConfig[key] = value.ToString();
                }
                catch (Exception e)
                {
                    // Every failure, including a null value, is logged and swallowed, so callers
                    // never see an exception from here.
                    Utils.WriteLog("Ignoring Error updating configuration: " + e.Message);
                };
            }
        }

    }

}
