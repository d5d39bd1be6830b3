// Stand-in for the maker's device framework, ELBELIA.Devices.Scripting. The runner loads the script
// files it is given and reports whether one is loaded; running a script reads its file and logs it,
// without interpreting it (a file that can't be read is the script's error).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JS.Common.Logging;

namespace ELBELIA.Devices.Scripting
{
    public enum CycleScriptType
    {
        Plot
    }

    public enum DeviceScriptType
    {
        Initialization,
        CollectionSetup,
        TareCheck,
        StartGlean,
        StopGlean
    }

    public enum DeviceScriptStatus
    {
        Completed,
        Failed
    }

    public enum ScriptValidationResult
    {
        Valid,
        Missing
    }

    public class ScriptException : Exception
    {
        public ScriptException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ScriptValidationItem
    {
        public ScriptValidationItem(string scriptName, string scriptsPath, ScriptValidationResult result)
        {
            ScriptName = scriptName;
            ScriptsPath = scriptsPath;
            Result = result;
        }

        public string ScriptName { get; }

        public string ScriptsPath { get; }

        public ScriptValidationResult Result { get; }

        public override string ToString() => $"{ScriptName} in {ScriptsPath}: {Result}";
    }

    public class ScriptFilesValidator
    {
        public ScriptValidationResult Validate(string path) => File.Exists(path) ? ScriptValidationResult.Valid : ScriptValidationResult.Missing;
    }

    public class ScriptHelper
    {
        private readonly ScriptFilesValidator _validator;
        private readonly ILogger _logger;

        public ScriptHelper(ScriptFilesValidator validator, ILogger logger)
        {
            _validator = validator;
            _logger = logger;
        }

        /// <summary>Finds the script in the scripts folder first, then in the default folder; null when missing.</summary>
        public string GetScriptPath(string scriptName, string scriptsPath, string defaultScriptsPath, bool silent, ref ScriptValidationResult result)
        {
            foreach (string folder in new[] { scriptsPath, defaultScriptsPath })
            {
                string path = Path.Combine(folder, scriptName);
                result = _validator.Validate(path);
                if (result == ScriptValidationResult.Valid)
                {
                    return path;
                }
            }

            if (!silent)
            {
                _logger.Debug($"Script {scriptName} not found in {scriptsPath} or {defaultScriptsPath}");
            }

            return null;
        }
    }

    public class DeviceScriptRunner
    {
        private readonly Dictionary<string, string> _scripts = new Dictionary<string, string>();
        private readonly ILogger _logger;

        public DeviceScriptRunner(string name)
        {
            _logger = new ConsoleLogger(name + ".Scripts");
        }

        public List<string> Header { get; } = new List<string>();

        /// <summary>Scripts are not interpreted here, so the assembly is not loaded into an engine.</summary>
        public void LoadAssembly(Assembly assembly)
        {
        }

        public void LoadCycleScriptFromFile(CycleScriptType scriptType, int observer, string path) => Load($"{scriptType} {observer}", path);

        public void LoadDeviceScriptFromFile(DeviceScriptType scriptType, string path) => Load(scriptType.ToString(), path);

        public bool HasDeviceScript(DeviceScriptType scriptType) => _scripts.ContainsKey(scriptType.ToString());

        internal bool HasCycleScript(CycleScriptType scriptType, int observer) => _scripts.ContainsKey($"{scriptType} {observer}");

        internal Exception Run(string key)
        {
            try
            {
                string text = File.ReadAllText(_scripts[key]);
                _logger.Info($"Running {key} script {_scripts[key]} ({Header.Count} header lines, {text.Length} characters)");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error($"{key} script failed", e);
                return e;
            }
        }

        private void Load(string key, string path)
        {
            if (path == null)
            {
                _scripts.Remove(key);
                return;
            }

            _scripts[key] = path;
        }
    }
}
