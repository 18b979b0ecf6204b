/*
 * Keeps a log, a key=value settings file and a six-digit serial counter for a named program in one
 * folder, which must end with a separator because file names are appended to it directly. WriteLog
 * echoes to the console and appends a time-stamped line. getConfig and setConfigValue reread the
 * settings file on every call, so each sees the current disk state. GetID builds on both to read
 * and advance "counter". All of this runs under one static lock shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Library
{
    /// <summary>
    /// Log and settings kept in the program's folder
    /// </summary>
    public class G
    {
        // one lock for every instance: connections log and count from their own threads
        static readonly object sync = new object();

        string name;
        string logFile;
        public string filepath;

        public G(string name, string logFile, string path)
        {
            this.name = name;
            this.logFile = logFile;
            filepath = path;
        }

        /// <summary>
        /// Folder of the running program, ending with a separator
        /// </summary>
        public static string getExecutablePath()
        {
            // The trailing separator lets callers append file names with plain concatenation, as
            // WriteLog and configFile do.
            return Path.GetDirectoryName(typeof(G).Assembly.Location) + Path.DirectorySeparatorChar;
        }

        public static string getAssemblyVersion()
        {
            return "Version " + typeof(G).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Home folder of the hotel system: SATIN_HOME, else the given default
        /// </summary>
        public static string getSatinHome(string defaultPath)
        {
            string home = Environment.GetEnvironmentVariable("SATIN_HOME");
            // An unset variable and an empty one both fall back to defaultPath.
            return string.IsNullOrEmpty(home) ? defaultPath : home;
        }

        public void WriteLog(string message)
        {
            lock (sync)
            {
                Console.WriteLine(message);
                // filepath and logFile are joined without a separator. Each line is prefixed with
                // local time in yyyy-MM-dd HH:mm:ss form.
                File.AppendAllText(filepath + logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        string configFile()
        {
            return filepath + name + ".cfg";
        }

        Dictionary<string, string> readConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            // A missing file gives an empty dictionary, so getConfig returns its default.
            if (File.Exists(configFile()))
            {
                foreach (string line in File.ReadAllLines(configFile()))
                {
                    int eq = line.IndexOf('=');
                    // Only the first '=' splits, so a value may contain more. Lines without '=' or
                    // starting with it are skipped, and a later duplicate key replaces an earlier
                    // one.
                    if (eq > 0)
                        config[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return config;
        }

        public string getConfig(string key, string defaultValue)
        {
            lock (sync)
            {
                string value;
                return readConfig().TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        public void setConfigValue(string key, string value)
        {
            lock (sync)
            {
                Dictionary<string, string> config = readConfig();
                // The whole file is rewritten from the dictionary, so skipped lines are lost and
                // duplicate keys collapse to one line.
                config[key] = value;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in config)
                    lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(configFile(), lines);
            }
        }

        /// <summary>
        /// Next posting serial number, counted in the counter setting
        /// </summary>
        public string GetID(bool save)
        {
            // The read and the write happen under one lock, so two callers cannot get the same
            // number. The nested locks in getConfig and setConfigValue re-enter on the same
            // thread.
            lock (sync)
            {
                // Example: counter=000041 gives 41 + 1 = 42, formatted "000042". A missing counter
                // yields "000001", and a non-numeric one makes int.Parse throw. With save false
                // the number is only peeked.
                string id = (int.Parse(getConfig("counter", "000000")) + 1).ToString("000000");
                if (save)
                    setConfigValue("counter", id);
                return id;
            }
        }
    }
}
