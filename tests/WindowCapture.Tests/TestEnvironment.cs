using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Mono's WinForms shares one display connection: a modal window on one test thread disables the
// forms of every other, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here because net48 lacks it; the C# compiler only needs the name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace WindowCapture.Tests
{
    /// <summary>
    /// Points the application-data folders at a fresh temporary folder before any store
    /// (settings.ini, license.json, titlepage_data.json, logs) is first touched.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        }
    }
}
