/*
 * Loads de.lng through Language and checks single lookups and the translation of a form's control
 * texts.
 */
using System.Windows.Forms;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class LanguageTests
    {
        [Fact]
        public void Language_ReadsFileAndTranslatesAForm()
        {
            string dir = TestUtil.NewDir();
            // ';' starts a comment, also after a value; the space after '=' stays, an empty value
            // reads as "No Text", a repeated key keeps its first value, \n becomes a line break
            // and an unknown key gives "#Fehlt#".
            TestUtil.Write(dir, "de.lng", "; Kommentar\nName=Nom\nOk = Bestätigen ; Hinweis\nLeer=\nName=Zweiter\nZeilen=a\\nb\n");
            Language lng = new Language(dir, "de");

            Assert.Equal("Nom", lng["Name"]);
            Assert.Equal(" Bestätigen", lng["Ok"]);
            Assert.Equal("No Text", lng["Leer"]);
            Assert.Equal("a\nb", lng["Zeilen"]);
            Assert.Equal("#Fehlt#", lng["Fehlt"]);

            using (Form f = new Form() { Text = "Name" })
            {
                Label label = new Label() { Text = "Na me:" };
                GroupBox box = new GroupBox() { Text = "Fehlt" };
                Label inner = new Label() { Text = "Ok" };
                Panel panel = new Panel();
                Label hidden = new Label() { Text = "Name" };
                box.Controls.Add(inner);
                panel.Controls.Add(hidden);
                f.Controls.AddRange(new Control[] { label, box, panel });

                // Only f.Controls is passed, yet the form's Text changes; "Na me:" matches Name
                // with the space ignored and keeps its colon, and GroupBox children are translated
                // but Panel children are not.
                lng.ChangeControlTexts(f.Controls);

                Assert.Equal("Nom", f.Text);
                Assert.Equal("Nom:", label.Text);
                Assert.Equal("#Fehlt#", box.Text);
                Assert.Equal(" Bestätigen", inner.Text);
                Assert.Equal("Name", hidden.Text);
            }
        }
    }
}
