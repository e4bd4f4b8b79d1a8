using System;
using System.Collections.Generic;
using System.IO;
using Lordalix.PcDiagnostics.Engine;
using Microsoft.Win32;
using Xunit;

// The tests share the process environment and Mono's Registry, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    /// <summary>
    /// Sets up the evidence a test needs: WMI through the stand-in's repository file, and Registry
    /// keys that are deleted again when the test ends. HKLM lives under a temporary
    /// MONO_REGISTRY_PATH, never the machine's own keys.
    /// </summary>
    public abstract class Machine : IDisposable
    {
        private readonly List<KeyValuePair<RegistryKey, string>> created = new List<KeyValuePair<RegistryKey, string>>();

        static Machine()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }

        protected Machine() { Environment.SetEnvironmentVariable("WMI_STUB_DATA", null); }

        /// <summary>Writes a WMI repository; single quotes stand for double quotes.</summary>
        protected static void Wmi(string json)
        {
            File.WriteAllText(Repository, json.Replace('\'', '"'));
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", Repository);
        }

        /// <summary>Writes a repository that holds one root\cimv2 class.</summary>
        protected static void Cimv2(string cls, string instances) { Wmi(@"{'root\\cimv2':{'" + cls + "':[" + instances + "]}}"); }

        private static readonly string Repository = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");

        /// <summary>Sets a value, creating the key; the first key that did not exist yet is deleted at the end.</summary>
        protected void Set(RegistryKey hive, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
        {
            string top = path;
            for (int cut = path.LastIndexOf('\\'); cut > 0 && !Exists(hive, path.Substring(0, cut)); cut = path.LastIndexOf('\\', cut - 1)) top = path.Substring(0, cut);
            if (!Exists(hive, top)) created.Add(new KeyValuePair<RegistryKey, string>(hive, top));
            using (RegistryKey key = hive.CreateSubKey(path))
                if (name != null && kind == RegistryValueKind.Unknown) key.SetValue(name, value);
                else if (name != null) key.SetValue(name, value, kind);
        }

        private static bool Exists(RegistryKey hive, string path)
        {
            using (RegistryKey key = hive.OpenSubKey(path)) return key != null;
        }

        /// <summary>Runs a check as the program does, through its table.</summary>
        internal static EssentialCheckResult Run(string id) { return PcDiagnosticsEngine.Checks[id](DateTime.UtcNow); }

        internal static (string, string) Verdict(EssentialCheckResult result) { return (result.outcome, result.severity); }

        internal static string Value(EssentialCheckResult result, string label) { return result.evidence.Find(e => e.label == label)?.value; }

        public void Dispose()
        {
            foreach (KeyValuePair<RegistryKey, string> key in created) key.Key.DeleteSubKeyTree(key.Value, false);
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", null);
            File.Delete(Repository);
        }
    }
}
