using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share one registry folder and the Console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace seltetra.Tests
{
    /// <summary>
    /// Each test runs against the registry and WMI stand-in's folders under a temporary folder of
    /// its own, with the agent's WorkingDir at folder/agent/bin, so the tag file lands in folder.
    /// </summary>
    public class SeltetraTests : IDisposable
    {
        private const string BrandKey = @"SOFTWARE\Branovik Technologies";
        /// <summary>
        /// This is static and so shared by every test; the static constructor sets it before any
        /// instance constructor touches Registry.
        /// </summary>
        private static readonly string registryFolder = Path.Combine(Path.GetTempPath(), "seltetra-registry-" + Guid.NewGuid());
        private readonly string folder = Path.Combine(Path.GetTempPath(), "seltetra-" + Guid.NewGuid());

        static SeltetraTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryFolder);
        }

        public SeltetraTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(folder, "wmi"));
            // Clearing the brand key first drops anything an earlier test left behind, such as a
            // probe key.
            Registry.LocalMachine.DeleteSubKeyTree(BrandKey, false);
            SetWorkingDir("Windows Agent", folder);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(BrandKey, false);
            Directory.Delete(folder, true);
        }

        private static void SetWorkingDir(string key, string installFolder)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(BrandKey + @"\" + key))
            {
                registryKey.SetValue("WorkingDir", Path.Combine(installFolder, "agent", "bin"));
            }
        }

        private static string Capture(Action action)
        {
            // The real writer is restored in finally, so an assertion failing inside action still
            // leaves later output going to the console.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string Run(out int exitCode, params string[] args)
        {
            int code = 0;
            // A lambda cannot assign an out parameter, so the code goes through a local and is
            // copied out afterwards.
            string output = Capture(() => code = Program.Main(args));
            exitCode = code;
            return output;
        }

        private static string Stores(string wmiValue, string fileValue)
        {
            // This mirrors Program's two lines exactly, newlines included, so a comparison with
            // whole output fails on any extra logged line.
            return "WMI: " + wmiValue + Environment.NewLine + "File: " + fileValue + Environment.NewLine;
        }

        private void AssertTagged(string output, int exitCode, string uuid)
        {
            Assert.Equal(Stores(uuid, uuid), output);
            Assert.Equal(0, exitCode);
            Assert.Contains("<DravovikAssetTag>" + uuid + "</DravovikAssetTag>", File.ReadAllText(Path.Combine(folder, "DravovikAsset.xml")));
        }

        [Fact]
        public void TagOnAnUntaggedDeviceMakesOneTagThatASecondTagKeeps()
        {
            int exitCode;
            string output = Run(out exitCode, "tag");
            // Index 5 skips "WMI: ", and the rest of the first line is the generated tag.
            string uuid = output.Substring(5, output.IndexOf(Environment.NewLine) - 5);
            Assert.Matches("^[0-9a-f-]{36}-[0-9]{8}-[0-9]{6}$", uuid);
            AssertTagged(output, exitCode, uuid);

            // With no arguments the command is tag, and the second run must find and keep the
            // first tag instead of minting another.
            AssertTagged(Run(out exitCode), exitCode, uuid);
        }

        [Fact]
        public void TagTakesTheFilesTagWhenWmiHoldsNone()
        {
            // Only the file is written, so WMI holds no tag and tag has to fall back to the file's
            // value.
            new FileHelper(null).CreateXMLFile("from-the-file");
            int exitCode;
            AssertTagged(Run(out exitCode, "tag"), exitCode, "from-the-file");
        }

        [Fact]
        public void TagWithAUuidReplacesTheTag()
        {
            int exitCode;
            Run(out exitCode, "tag");
            AssertTagged(Run(out exitCode, "tag", "given-uuid"), exitCode, "given-uuid");
        }

        [Fact]
        public void ShowReadsBothStoresAndFailsOnAnUntaggedDevice()
        {
            int exitCode;
            // On an untagged device both lines are empty and show exits 1.
            Assert.Equal(Stores("", ""), Run(out exitCode, "show"));
            Assert.Equal(1, exitCode);

            Run(out exitCode, "tag", "shown-uuid");
            Assert.Equal(Stores("shown-uuid", "shown-uuid"), Run(out exitCode, "show"));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ModifySetsTheTagInBothStores()
        {
            int exitCode;
            Run(out exitCode, "tag", "old-uuid");
            AssertTagged(Run(out exitCode, "modify", "new-uuid"), exitCode, "new-uuid");
            // Once the tag exists, a direct ModifyWMI call must report true.
            Assert.True(new WmiHelper(null).ModifyWMI("newer-uuid"));
        }

        [Fact]
        public void DeleteRemovesTheNamespaceAndTheFile()
        {
            int exitCode;
            Run(out exitCode, "tag");
            Assert.Equal(Stores("", ""), Run(out exitCode, "delete"));
            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(Path.Combine(folder, "DravovikAsset.xml")));
            Assert.False(new WmiHelper(null).CheckDravovikAssetNamespace());
        }

        /// <summary>
        /// The cases are modify without its UUID, a -debug level that is not a number, and a
        /// command that does not exist.
        /// </summary>
        [Theory]
        [InlineData("modify")]
        [InlineData("show", "-debug", "x")]
        [InlineData("remove")]
        public void ABadCommandLinePrintsTheUsage(params string[] args)
        {
            int exitCode;
            Assert.StartsWith("Usage: ", Run(out exitCode, args));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void TheInstallFolderComesFromTheAgentKeyThenTheProbeKeyElseTheDefault()
        {
            string probeFolder = Path.Combine(folder, "probe");
            SetWorkingDir("Windows Software Probe", probeFolder);
            // The agent key wins while both keys exist, and folderName is WorkingDir two levels
            // up, which here is folder.
            Assert.Equal(folder, new FileHelper(null).folderName);

            Registry.LocalMachine.DeleteSubKeyTree(BrandKey + @"\Windows Agent");
            Assert.Equal(probeFolder, new FileHelper(null).folderName);

            Registry.LocalMachine.DeleteSubKeyTree(BrandKey);
            // With no brand key left, the folder falls back to a default under Program Files
            // (x86).
            Assert.StartsWith(@"C:\Program Files (x86)\", new FileHelper(null).folderName);
        }

        [Fact]
        public void TheDebugLevelChoosesWhatIsLogged()
        {
            int exitCode;
            // Level 0 logs nothing, so the output is just the two store lines.
            Assert.Equal(Stores("", ""), Run(out exitCode, "show", "-debug", "0"));

            string errors = Run(out exitCode, "show", "-debug", "3");
            // With no tag namespace the WMI lookup's exception is logged at level 3 as a message
            // only. Level 4 adds its stack trace and the folderName line.
            Assert.Contains("Exception During CheckGetDravovikAssetObject ", errors);
            Assert.DoesNotContain(" at ", errors);
            Assert.DoesNotContain("folderName [", errors);

            string debug = Run(out exitCode, "show", "-debug", "4");
            Assert.Contains("folderName [" + folder + "]", debug);
            Assert.Contains(" at seltetra.WmiHelper.CheckGetDravovikAssetObject", debug);
        }

        [Fact]
        public void Is64OSMatchesTheMachine()
        {
            Assert.Equal(Environment.Is64BitOperatingSystem, new FileHelper(null).is64OS);
        }

        [Fact]
        public void TagDeviceWmiWithAnEmptyUuidLogsAndWritesNothing()
        {
            ConsoleLogger logger = new ConsoleLogger();
            logger.DebugLevel = 1;
            WmiHelper wmiHelper = new WmiHelper(logger);
            // The assertion runs inside Capture so the logged error is caught with it; an empty
            // UUID must give null.
            string output = Capture(() => Assert.Null(wmiHelper.TagDeviceWmi("")));
            Assert.Contains("Exception During TagDeviceWmi UUID value is null or empty", output);
            // The failed call must also leave the namespace uncreated.
            Assert.False(wmiHelper.CheckDravovikAssetNamespace());
        }

        [Fact]
        public void DeleteWmiWithoutTheNamespaceReturnsFalse()
        {
            // On a fresh repository there is no namespace to delete, so this reports false.
            Assert.False(new WmiHelper(null).deleteWMI());
        }
    }
}
