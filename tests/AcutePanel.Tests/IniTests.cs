// The ini rules the language and the palette placement rest on.
using System.IO;
using Xunit;

namespace Acute.Panel.Tests
{
    public class IniTests
    {
        [Fact]
        public void GetFallsBack_SetAddsAndKeepsOtherLines()
        {
            // The file is deleted first, so Get on a missing file returns the fallback "zh".
            string p = Path.Combine(Path.GetTempPath(), "acute_ini_test.ini");
            File.Delete(p);
            Assert.Equal("zh", Ini.Get(p, "UI", "Lang", "zh"));
            File.WriteAllText(p, "; note\n[UI]\nLang = en \n[Panel]\nOther=2\n");
            // Section and key match regardless of case, and "Lang = en " is trimmed to "en". A
            // missing key or section gives the fallback.
            Assert.Equal("en", Ini.Get(p, "ui", "LANG", "zh"));
            Assert.Equal("x", Ini.Get(p, "Panel", "Placed", "x"));
            Assert.Equal("x", Ini.Get(p, "None", "Lang", "x"));

            // Set replaces an existing key in place as "Lang=ko" and appends a new key at the end
            // of its section. A new section goes at the end of the file, and comments and other
            // lines stay unchanged.
            Ini.Set(p, "Panel", "Placed", "1");
            Ini.Set(p, "UI", "Lang", "ko");
            Ini.Set(p, "New", "K", "v");
            Assert.Equal(new[] { "; note", "[UI]", "Lang=ko", "[Panel]", "Other=2", "Placed=1", "[New]", "K=v" }, File.ReadAllLines(p));
        }
    }
}
