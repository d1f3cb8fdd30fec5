/*
 * Checks the two INI readers against files written into fresh directories: IniClass for section
 * and key lookups and yes/no flags, IniClass_Encoded for writing an encrypted file, following
 * $INCLUDE lines and keeping escaped line breaks and tabs through a write and reread.
 */
using System.IO;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class IniTests
    {
        [Fact]
        public void IniClass_ReadsSectionsKeysAndBools()
        {
            string dir = TestUtil.NewDir();
            string file = TestUtil.Write(dir, "Renroren.ini", "[Renroren]\nUseDataBase=1\nMaximizedStart = no\n\n[1]\nInfo=Flur\n");
            IniClass ini = new IniClass(file);

            Assert.Equal(file, ini.Filename);
            // Lookup ignores key case, so "info" finds Info; a missing key gives null.
            Assert.Equal("Flur", ini.GetIniValue("1", "info"));
            Assert.Null(ini.GetIniValue("1", "Model"));
            // 1 reads as true and "no" as false even with spaces around '='; a missing key gives
            // the passed default.
            Assert.True(ini.GetIniBool("Renroren", "UseDataBase", false));
            Assert.False(ini.GetIniBool("Renroren", "MaximizedStart", true));
            Assert.True(ini.GetIniBool("Renroren", "Missing", true));
            string[] sections = null;
            ini.GetSections(ref sections);
            // Sections come in file order.
            Assert.Equal(new[] { "Renroren", "1" }, sections);
        }

        [Fact]
        public void IniClass_MissingOrEmptyFile_NothingRead()
        {
            string dir = TestUtil.NewDir();
            // A missing file leaves Filename empty instead of throwing.
            Assert.Equal("", new IniClass(Path.Combine(dir, "none.ini")).Filename);

            IniClass empty = new IniClass(TestUtil.Write(dir, "empty.ini", ""));
            string[] sections = null;
            empty.GetSections(ref sections);
            // An empty file leaves the ref array null rather than making an empty one.
            Assert.Null(sections);
        }

        [Fact]
        public void IniClassEncoded_WritesEncryptedAndReadsBack()
        {
            string dir = TestUtil.NewDir();
            IniClass_Encoded ini = new IniClass_Encoded(true);
            ini.AddKeyValue("Global", "Language", "de");
            // A value holding '=' must come back whole.
            ini.AddKeyValue("Global", "Text", "a=b");
            string file = Path.Combine(dir, "enc.ini");
            ini.Write(file);

            string[] lines = File.ReadAllLines(file);
            // The first line is the IniTypeAES1 marker, and the content after it must not show key
            // names in plain text.
            Assert.Equal("IniTypeAES1", lines[0]);
            Assert.DoesNotContain("Language", lines[1]);

            IniClass_Encoded back = new IniClass_Encoded(file);
            Assert.Equal("de", back["Global", "Language"]);
            Assert.Equal("a=b", back["Global", "Text"]);
        }

        [Fact]
        public void IniClassEncoded_IncludeAddsTheOtherFilesSections()
        {
            string dir = TestUtil.NewDir();
            string other = TestUtil.Write(dir, "other.ini", "[B]\nx=2\n");
            // The text after '#' on the $INCLUDE line is a comment, not part of the path.
            string file = TestUtil.Write(dir, "main.ini", "[A]\nx=1\n$INCLUDE " + other + " # comment\n");

            IniClass_Encoded ini = new IniClass_Encoded(file);
            // The included file's sections follow the main file's; an unknown section gives null.
            Assert.Equal(new[] { "A", "B" }, ini.Areas);
            Assert.Equal("2", ini["B", "x"]);
            Assert.Null(ini["C", "x"]);

            // Write() goes to the file that was opened, not to the included one
            ini.AddKeyValue("A", "y", "3");
            ini.Write();
            // The included file keeps its exact text, and the new key is found when the main file
            // is read again.
            Assert.Equal("[B]\nx=2\n", File.ReadAllText(other));
            Assert.Equal("3", new IniClass_Encoded(file)["A", "y"]);
        }

        [Fact]
        public void IniClassEncoded_EscapedLineBreaksAndTabsStayInTheValue()
        {
            // The file holds backslash-n and backslash-t as two characters each; reading turns
            // them into a line break and a tab.
            string file = TestUtil.Write(TestUtil.NewDir(), "esc.ini", "[A]\nText=a\\nb\\tc\nNext=1\n");
            IniClass_Encoded ini = new IniClass_Encoded(file);
            Assert.Equal("a\nb\tc", ini["A", "Text"]);

            // Write must escape them again; otherwise the break would split the line and Next
            // would not read back as 1.
            ini.Write();
            IniClass_Encoded back = new IniClass_Encoded(file);
            Assert.Equal("a\nb\tc", back["A", "Text"]);
            Assert.Equal("1", back["A", "Next"]);
        }
    }
}
