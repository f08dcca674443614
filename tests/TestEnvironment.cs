using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using LicensePool;
using Microsoft.Win32;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the compiler only needs a type of this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace WELBETOR.Activation.Tests
{
    /// <summary>
    /// Moves everything the program writes per user into one temp folder as soon as the test
    /// assembly loads, before any test runs, and deletes it when the test domain ends. Under Mono
    /// LocalApplicationData (logs, backups, confirmed pools) follows XDG_DATA_HOME, and HKCU lives
    /// in the folder that KeyHandler.user_store caches from HOME, which Mono reads only once at
    /// start-up and which therefore cannot be moved by setting HOME here.
    /// </summary>
    internal static class TestIsolation
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Isolate()
        {
            var userStore = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")
                ?.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static);
            if (Type.GetType("Mono.Runtime") == null || userStore == null)
                return;

            var root = Path.Combine(Path.GetTempPath(), "activation-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            userStore.SetValue(null, Path.Combine(root, "registry"));
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => CleanUp();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => CleanUp();
            Root = root;
        }

        private static void CleanUp()
        {
            try
            {
                if (Directory.Exists(Root))
                    Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// For every test that writes files, touches the registry or calls the pool: refuses to run
    /// without the isolation above, and runs the pool stand-in at the URL from tests/App.config
    /// with key "test-key".
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        public const string Name = "Activation test environment";

        private readonly PoolServer _pool;

        public TestEnvironment()
        {
            if (TestIsolation.Root == null)
                throw new PlatformNotSupportedException("These tests keep files and registry in a temp folder only under Mono.");

            _pool = new PoolServer(ConfigurationManager.AppSettings["LicenseManagementServiceUrl"], "test-key");
            _pool.Start();
        }

        public void Dispose()
        {
            _pool.Stop();
        }
    }

    [CollectionDefinition(TestEnvironment.Name)]
    public class TestEnvironmentCollection : ICollectionFixture<TestEnvironment>
    {
    }
}
