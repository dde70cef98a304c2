/*
 * Checks how ConfigurationHelper picks the Node location, script location and API key from
 * configuration, from explicit arguments or from defaults. It also checks that script probing
 * returns the path the file probe reports, or null when nothing is found. A third test shows that
 * ProcessHelper.StartNode with an unfound script leaves no process but still counts the attempt. A
 * ListLogger records the log output, and tests count messages by their leading code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenbenia.Dotnet.Common.Helpers;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Zenbenia.Dotnet.Tests
{
    public class ConfigurationTests
    {
        private readonly ListLogger _logger = new ListLogger();

        [Fact]
        public void ConfiguredValuesAreUsedAndMissingOrEmptyOnesFallBack()
        {
            // SCRIPT_LOCATION is set to an empty string so that it falls back to the same default
            // as an unset value.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Zenbenia:NODE_LOCATION"] = "/opt/node/bin/node",
                ["Zenbenia:SCRIPT_LOCATION"] = ""
            }).Build();
            var configured = new ConfigurationHelper(_logger, configuration);
            var explicitValues = new ConfigurationHelper(_logger, "key", "/usr/bin/node", "/srv/core.js");
            var defaults = new ConfigurationHelper(_logger, "key");

            Assert.Equal("/opt/node/bin/node", configured.GetNodeLocation());
            Assert.Equal("./Zenbenia/zenbenia_core.js", configured.GetScriptLocation());
            // The key is absent from configuration, so the helper returns an empty string rather
            // than null.
            Assert.Equal("", configured.GetApiKey());
            Assert.Equal("/usr/bin/node", explicitValues.GetNodeLocation());
            Assert.Equal("/srv/core.js", explicitValues.GetScriptLocation());
            Assert.Equal("key", explicitValues.GetApiKey());
            Assert.Equal("node", defaults.GetNodeLocation());
            Assert.Equal("./Zenbenia/zenbenia_core.js", defaults.GetScriptLocation());
        }

        [Fact]
        public void DetermineScriptLocationReturnsTheCandidateTheProbeFindsOrNull()
        {
            var helper = new ConfigurationHelper(_logger, "key");
            // The probe matches paths by exact string, so this combined path, including its "./",
            // must equal what the helper tries.
            var candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "./Zenbenia/zenbenia_core.js");

            helper.SetFileHelper(new OnePathFileHelper(candidate));
            Assert.Equal(candidate, helper.DetermineScriptLocation());

            // Swapping the probe on the same helper gives null, so the first result was not kept.
            helper.SetFileHelper(new OnePathFileHelper("/nowhere/zenbenia_core.js"));
            Assert.Null(helper.DetermineScriptLocation());
        }

        [Fact]
        public void StartNodeWithoutAScriptLeavesNoProcess()
        {
            var processHelper = new ProcessHelper(_logger, "key", null, "missing/zenbenia_core.js");

            processHelper.StartNode();

            Assert.Null(processHelper.GetProcess());
            // The attempt is counted, and one DS011 message is logged, even though no process
            // started.
            Assert.Equal(1, processHelper.GetProcessStartCount());
            Assert.Equal(1, _logger.Count("DS011"));
        }
    }
}
