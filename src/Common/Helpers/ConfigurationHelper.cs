/*
 * Supplies the Node executable, the script path and the API key used to launch the Node process,
 * and searches disk for the script. With an IConfiguration, every getter reads its key at call
 * time and falls back to a built-in default when the value is missing or empty. Without one, the
 * getters return the values fixed by the second constructor. DetermineScriptLocation builds
 * candidate paths around the script location and returns the first one the current file helper
 * reports as existing. SetFileHelper can swap that file check for another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Zenbenia.Dotnet.Common.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Zenbenia.Dotnet.Common.Helpers
{
    public class ConfigurationHelper : IConfigurationHelper
    {
        private const string ScriptLocation = "./Zenbenia/zenbenia_core.js";
        private const string NodeLocation = "node";
        private readonly ILogger<HttpEvent> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Not readonly, so SetFileHelper can replace it. Assignments go through _fileHelperLock.
        /// </summary>
        private IFileHelper _fileHelper;
        private readonly string _apiKey;
        private readonly string _nodeLocation;
        private readonly string _scriptLocation;
        private readonly object _fileHelperLock = new object();

        public ConfigurationHelper(ILogger<HttpEvent> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            SetFileHelper(new FileHelper());
        }
        
        /// <summary>
        /// Used when no IConfiguration is given. A null node or script location falls back to the
        /// constants above, but a null apiKey is stored as null.
        /// </summary>
        public ConfigurationHelper(ILogger<HttpEvent> logger, string apiKey, string nodeLocation = null, string scriptLocation = null)
        {
            _logger = logger;
            _apiKey = apiKey;
            _nodeLocation = nodeLocation == null ? NodeLocation : nodeLocation;
            _scriptLocation = scriptLocation == null ? ScriptLocation : scriptLocation;
            SetFileHelper(new FileHelper());
        }

        public void SetFileHelper(IFileHelper fileHelper)
        {
            lock (_fileHelperLock)
            {
                _fileHelper = fileHelper;
            }
        }
        
        public string GetNodeLocation()
        {
            return _configuration != null ? getConfigurationValue("Zenbenia:NODE_LOCATION", NodeLocation) : _nodeLocation;
        }

        public string GetScriptLocation()
        {
            return _configuration != null ? getConfigurationValue("Zenbenia:SCRIPT_LOCATION", ScriptLocation) : _scriptLocation;
        }

        public string GetApiKey()
        {
            // In configuration mode a missing key yields an empty string. Otherwise the value
            // given to the constructor is returned unchanged.
            return _configuration != null ? getConfigurationValue("Zenbenia:API_KEY", "") : _apiKey;
        }

        public string? DetermineScriptLocation()
        {
            string scriptLocation = GetScriptLocation();
            // The set drops duplicate candidates. For example, with current directory /app and the
            // default script location, the second entry is /app/./Zenbenia/zenbenia_core.js. An
            // absolute configured path makes each Path.Combine with it return that path unchanged,
            // so those entries collapse into one.
            HashSet<string> paths = new HashSet<string>
            {
                // Configured location
                scriptLocation,
                // Local location relative to current directory
                Path.Combine(Directory.GetCurrentDirectory(), scriptLocation),
                Path.Combine(Directory.GetCurrentDirectory(), "../Dotnet.Plug/Zenbenia/zenbenia_core.js"),
                // Local location relative to base directory (property or lambda) where we expect the execution directory
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scriptLocation)
            };
            // When a directory cannot be found, the ?? string.Empty fallback makes Path.Combine
            // return the script location as given instead of throwing.
            if (Process.GetCurrentProcess().MainModule != null)
            {
                // Local location relative to main module directory i.e. we find the location of the assembly files (property)
                paths.Add(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, scriptLocation) );
            }
            // Local location relative to executing assembly (property or lambda)
            paths.Add(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, scriptLocation));
            // Local location relative to calling assembly (property or lambda)
            paths.Add(Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? string.Empty, scriptLocation));

            foreach (string path in paths)
                _logger.LogDebug("DS010 Looking for: " + path);
            // Returns null when no candidate exists or no file helper is set. StartNode treats
            // null as "script not found".
            return paths.FirstOrDefault(s => _fileHelper != null && _fileHelper.Exists(s));
        }

        /// <summary>
        /// Empty and missing values are both treated as unset, so a configured empty string cannot
        /// override a default.
        /// </summary>
        private string getConfigurationValue(string name, string defaultValue)
        {
            var value = _configuration?[name];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
