// Jobs of the core commands against the stand-in core beside AcutePanel.dll: ACUTEINFO32/AC004,
// ACUTEINFO, ACUTEAUTH and a broken core file.
using System;
using System.IO;
using Xunit;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test opens a Host in a using block, calls the command methods directly instead of
    /// through typed lines, and checks the text they printed in h.Output.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// The folder of the assembly that defines Core32. The first test expects the core to be
        /// found here, so the printed path must be this folder plus AcuteCadCore.dll.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(Core32).Assembly.Location);

        [Fact]
        public void Info32_And_Ac004_PathAbiAndRefusedLicenceGate()
        {
            using (var h = new Host())
            {
                Core32Commands.Info();
                DimCommands.Ac004();
                string o = h.Output;
                Assert.Contains("\nAcuteCadCore.dll: " + Path.Combine(Dir, "AcuteCadCore.dll") + "\nABI 代次: 1（已校验）\n", o);
                // Splitting on the exact gate line and subtracting one counts how often it
                // appears. Two lines give three pieces, so 2 means Info and Ac004 each printed it
                // once.
                Assert.Equal(2, o.Split(new[] { "授权闸: rc=0  拒绝：功能 0 没有授权。" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void Info_DiagnosticsAndSelfTestOfTheHostTablePass()
        {
            using (var h = new Host())
            {
                NestCommands.Info();
                string o = h.Output;
                Assert.Contains("授权闸: rc=0", o);
                Assert.Contains("\n---- Core 诊断 ----\n替身内核", o);
                Assert.Contains("ABI 代次: 1\n指针宽度: 64 位\n宿主函数表 AcHostVtbl: 592 字节\n", o);
                Assert.Contains("\n没有的导出:\n授权", o);
                Assert.Contains("\n---- 宿主函数表自检 ----\n√ 表大小 size = 592", o);
                Assert.Contains("√ 73 个函数槽都不为空\n√ Tolerance() = 0.01\n√ DimStyleScale() = 1\n√ GetCurrentLayer = 0\n自检结论: 全部通过\n", o);
            }
        }

        [Fact]
        public void Auth_LicencePanelRefused()
        {
            using (var h = new Host())
            {
                NestCommands.Auth();
                Assert.Contains("\n× 打不开授权面板：这里没有授权程序（替身内核不带授权面板）。\n", h.Output);
            }
        }

        [Fact]
        public void AcuteCadDir_FileThatIsNoLibrary_LoadFailsWithPathAndErrorNumber()
        {
            // A new GUID-named temp folder keeps runs apart. The file written into it has the
            // core's name but holds plain text, so loading it as a library fails.
            string dir = Path.Combine(Path.GetTempPath(), "acute-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "AcuteCadCore.dll"), "no library");
            Host.Set(typeof(Core32), "_mod", IntPtr.Zero);   // Core32 keeps the loaded core: search again
            // Set after the reset and before the command, so Info looks for the core in this
            // folder.
            Environment.SetEnvironmentVariable("ACUTECAD_DIR", dir);
            try
            {
                using (var h = new Host())
                {
                    Core32Commands.Info();
                    Assert.Contains("\n找不到可用的 AcuteCadCore.dll。\n" + Path.Combine(dir, "AcuteCadCore.dll") + "\n加载失败，Win32 错误码 193（193 = 位数不对", h.Output);
                    // No gate line is printed, because the command stops once the load fails.
                    Assert.DoesNotContain("授权闸", h.Output);
                }
            }
            finally
            {
                // Clearing the variable and resetting _mod again keep this folder's core out of
                // later tests in the same process, before the folder is removed.
                Environment.SetEnvironmentVariable("ACUTECAD_DIR", null);
                Host.Set(typeof(Core32), "_mod", IntPtr.Zero);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AcuteCadDir_CoreOfAnotherAbi_RefusedAgainOnTheNextCommand()
        {
            string dir = Path.Combine(Path.GetTempPath(), "acute-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "abi2.c"), "int AcuteCad_AbiVersion(void) { return 2; }\n");
            // gcc must be on the path. The library exports only the version function, which
            // returns 2, and WaitForExit makes sure the file exists before Info runs.
            System.Diagnostics.Process.Start("gcc", "-shared -fPIC -o " + Path.Combine(dir, "AcuteCadCore.dll") + " " + Path.Combine(dir, "abi2.c")).WaitForExit();
            Host.Set(typeof(Core32), "_mod", IntPtr.Zero);
            Environment.SetEnvironmentVariable("ACUTECAD_DIR", dir);
            try
            {
                using (var h = new Host())
                {
                    Core32Commands.Info();
                    // The second call must refuse again, so the refusal line is counted twice: a
                    // core of the wrong version is not kept between commands.
                    Core32Commands.Info();
                    Assert.Equal(2, h.Output.Split(new[] { "AcuteCadCore.dll 的 ABI 代次是 2，本薄壳要的是 1。" }, StringSplitOptions.None).Length - 1);
                    Assert.DoesNotContain("已校验", h.Output);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ACUTECAD_DIR", null);
                Host.Set(typeof(Core32), "_mod", IntPtr.Zero);
                Directory.Delete(dir, true);
            }
        }
    }
}
