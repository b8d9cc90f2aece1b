using System.Runtime.InteropServices;
using TelmeVex.DataModel;
using RuntimePlatform = TelmeVex.DataModel.MinecraftRuntimes.RuntimePlatform;

namespace TelmeVex.Tests
{
    public class CrystalEnvTests
    {
        [Fact]
        public void ChosenFolder_IsReadBackAndTakesTheLog_AndNullRestoresTheDefault()
        {
            string defaultDir = CrystalEnv.GetInstallationDir();
            string chosen = Path.Combine(TestEnv.Home, "chosen", "Crystal-Launcher");
            Program.LogWritter = new LogWritter();
            try
            {
                CrystalEnv.SetInstallationDir(chosen);
                Assert.Equal(chosen, CrystalEnv.GetInstallationDir());
                Program.LogWritter.WriteLine("after the change");
                Assert.Contains("after the change", File.ReadAllText(Path.Combine(chosen, "bootstrap.log")));
            }
            finally
            {
                CrystalEnv.SetInstallationDir(null);
            }
            Assert.Equal(defaultDir, CrystalEnv.GetInstallationDir());
        }

        [Fact]
        public void IsFirstRun_TurnsFalseOnceLauncherJarIsThere()
        {
            string jar = Path.Combine(CrystalEnv.GetInstallationDir(), "launcher.jar");
            Assert.True(CrystalEnv.IsFirstRun());
            File.WriteAllText(jar, "");
            try
            {
                Assert.False(CrystalEnv.IsFirstRun());
            }
            finally
            {
                File.Delete(jar);
            }
        }

        [Theory]
        [InlineData(true, "17", true)]   // this OS's Arm flag: arm64 on an Arm64 machine
        [InlineData(false, "17", false)] // only the other OSes' flags: x64
        [InlineData(true, "8", false)]   // that version only for another OS: none fits
        public void GetRuntimeForCurrentOS_MatchesOSArchitectureAndVersion(bool thisOSFlag, string javaVersion, bool armExpected)
        {
            string os = CrystalEnv.GetCurrentOS().ToString();
            string otherOS = CrystalEnv.GetCurrentOS() == CrystalEnv.OS.Windows ? "Linux" : "Windows";
            var runtimes = new MinecraftRuntimes
            {
                Runtimes =
                {
                    new RuntimePlatform { OS = otherOS, Arch = "x64", Version = "8" },
                    new RuntimePlatform { OS = otherOS, Arch = "arm64", Version = "17" },
                    new RuntimePlatform { OS = os, Arch = "x64", Version = "17" },
                    new RuntimePlatform { OS = os, Arch = "arm64", Version = "17" },
                }
            };
            bool onWindows = os == "Windows", onLinux = os == "Linux";
            CrystalEnv.IS_ARM_JAVA_SUPPORTED_WIN = onWindows == thisOSFlag;
            CrystalEnv.IS_ARM_JAVA_SUPPORTED_LNX = onLinux == thisOSFlag;
            CrystalEnv.IS_ARM_JAVA_SUPPORTED = (!onWindows && !onLinux) == thisOSFlag;

            RuntimePlatform? runtime = runtimes.GetRuntimeForCurrentOS(new RuntimeModel { JavaVersion = javaVersion });

            if (javaVersion != "17")
            {
                Assert.Null(runtime);
                return;
            }
            bool arm = armExpected && RuntimeInformation.OSArchitecture == Architecture.Arm64;
            Assert.Same(runtimes.Runtimes[arm ? 3 : 2], runtime);
        }

        [Fact]
        public void IsInstalled_NeedsTheMarkerOfThisSha256AndTheExecutable()
        {
            var runtime = new RuntimePlatform { Version = "marker", Arch = "x64", ExecPath = "bin/java", Sha256 = "AA11" };
            Directory.CreateDirectory(Path.GetDirectoryName(runtime.FullExecPath)!);
            File.WriteAllText(runtime.FullExecPath, "");
            Assert.False(runtime.IsInstalled());

            runtime.MarkAsInstalled();
            Assert.True(runtime.IsInstalled());

            runtime.Sha256 = "BB22";
            Assert.False(runtime.IsInstalled());
            runtime.MarkAsInstalled();
            File.Delete(runtime.FullExecPath);
            Assert.False(runtime.IsInstalled());
        }
    }
}
