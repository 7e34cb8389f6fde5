/*
 * Writes two identical shell scripts into a fresh temporary folder and puts that folder in front
 * of PATH, so a process looking for sqlplus runs a script that logs its arguments, calls the real
 * sqlplus and copies its output to a file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    /// <summary>
    /// Puts a sqlplus and a sqlplus.exe first on PATH that keep their arguments and what the sqlplus
    /// stand-in echoes, then restores PATH.
    /// </summary>
    internal sealed class SqlplusRecorder : IDisposable
    {
        private readonly string _Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid())).FullName;
        private readonly string _Path = Environment.GetEnvironmentVariable("PATH");

        public SqlplusRecorder()
        {
            foreach (var name in new[] { "sqlplus", "sqlplus.exe" })
            {
                var file = Path.Combine(_Folder, name);
                // The script sets PATH back to the saved value before calling sqlplus, so it
                // reaches the real program instead of itself.
                File.WriteAllText(file, "#!/bin/sh\necho \"$@\" >> '" + _Folder + "/arguments'\nPATH='" + _Path + "' sqlplus \"$@\" | tee -a '" + _Folder + "/output'\n");
                Process.Start("chmod", "+x " + file).WaitForExit();
            }
            // Created empty so Arguments and Output can be read even if sqlplus never runs.
            File.WriteAllText(Path.Combine(_Folder, "arguments"), string.Empty);
            File.WriteAllText(Path.Combine(_Folder, "output"), string.Empty);
            Environment.SetEnvironmentVariable("PATH", _Folder + ":" + _Path);
        }

        public string Arguments
        {
            get { return File.ReadAllText(Path.Combine(_Folder, "arguments")); }
        }

        public string Output
        {
            get { return File.ReadAllText(Path.Combine(_Folder, "output")); }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _Path);
        }
    }
}
