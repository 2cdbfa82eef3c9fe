using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StarLauncher.Tests
{
    /// <summary>Executable scripts that record how they were started: each run appends its arguments and a "--" line to a log.</summary>
    internal sealed class StandIns
    {
        private readonly string _folder;

        public StandIns(string folder) { _folder = folder; }

        public string Log(string name) { return Path.Combine(_folder, name + ".log"); }

        public string Program(string name)
        {
            var path = Path.Combine(_folder, name);
            // Each argument goes on its own line, followed by a "--" line, so Read can split the
            // log into runs.
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" -- >> '" + Log(name) + "'\n");
            // The script needs the executable bit to be started directly.
            using (var chmod = System.Diagnostics.Process.Start("chmod", "+x '" + path + "'")) chmod.WaitForExit();
            return path;
        }

        /// <summary>The argument lists of each run, waiting up to ten seconds for the expected number of runs.</summary>
        public List<List<string>> Runs(string name, int expected)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            List<List<string>> runs;
            do
            {
                runs = Read(name);
                if (runs.Count >= expected) break;
                Thread.Sleep(50);
            } while (DateTime.UtcNow < deadline);
            // The extra pause lets any surplus runs reach the log, so callers can assert an exact
            // count rather than a minimum.
            Thread.Sleep(100);
            return Read(name);
        }

        private List<List<string>> Read(string name)
        {
            var runs = new List<List<string>>();
            if (!File.Exists(Log(name))) return runs;
            var current = new List<string>();
            foreach (var line in File.ReadAllLines(Log(name)))
            {
                // Lines after the last "--" belong to an unfinished run and are dropped.
                if (line == "--") { runs.Add(current); current = new List<string>(); }
                else current.Add(line);
            }
            return runs;
        }
    }
}
