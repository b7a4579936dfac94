// Jobs of the core commands when no core library is found: each prints where it looked and the host goes on.
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;
using Xunit;

namespace Acute.Panel.Tests
{
    public class CoreCommandTests
    {
        [Fact]
        public void EveryCoreCommand_NoCoreFile_PrintsWhereItLooked()
        {
            // The stand-in core beside the plug-in is out of sight for this test.
            string core = Path.Combine(Path.GetDirectoryName(typeof(Core32).Assembly.Location), "AcuteCadCore.dll");
            File.Move(core, core + ".away");
            Host.Set(typeof(Core32), "_mod", System.IntPtr.Zero);
            try
            {
                using (var h = new Host())
                {
                    Session.Register(typeof(DimCommands).Assembly);
                    int n = 0;
                    foreach (System.Type t in new[] { typeof(Core32Commands), typeof(NestCommands), typeof(DimCommands) })
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                            foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            {
                                Assert.True(Session.Run(a.GlobalName));
                                n++;
                            }
                    Assert.True(n > 300);
                    Assert.Equal(n, Regex.Matches(h.Output, "找不到 AcuteCadCore.dll。已找过：\n  ").Count);
                    Assert.DoesNotContain("; error:", h.Output);
                }
            }
            finally { File.Move(core + ".away", core); }
        }
    }
}
