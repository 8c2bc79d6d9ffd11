using System;
using System.IO;
using NUnit.Framework;

namespace Garletor.Tools.TaskRunner.Tests
{
    /// <summary>
    /// Points Mono's machine registry at an empty folder before any test reads it.
    /// </summary>
    [SetUpFixture]
    public class RegistrySetUp
    {
        [SetUp]
        public void UseATemporaryMachineStore()
        {
            var store = Path.Combine(Path.GetTempPath(), "taskrunner-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(store);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
        }
    }
}
