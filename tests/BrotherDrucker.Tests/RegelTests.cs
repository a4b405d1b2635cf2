/*
 * Checks the program's rules for choosing a paper format and its error paths, reading the choice
 * from the output of -d. Test templates are written on the fly as .lbx ZIP archives holding only a
 * paper size and no objects. Relative paths such as "data/Etikett.lbx" resolve because every run
 * uses the test base directory as its working directory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Xunit;
using static BrotherDrucker.Tests.JobTests;

namespace BrotherDrucker.Tests
{
    // Regeln und Fehlerpfade, auf denen die Jobs ruhen; die Wahl zeigt sich in der -d-Ausgabe.
    public class RegelTests
    {
        // Schreibt ein leeres Etikett der Größe breite x höhe mm als .lbx und gibt den Pfad zurück.
        static string SchreibeEtikett(int breiteMm, int hoeheMm)
        {
            string pfad = Path.Combine(Basis, "data", $"Etikett_{breiteMm}x{hoeheMm}.lbx");
            // Millimetres become points via mm * 72 / 25.4 with two decimals, e.g. 62 -> 175.75pt,
            // the form that Points() in the template reader parses.
            string Punkte(int mm) => (mm * 72 / 25.4).ToString("F2", CultureInfo.InvariantCulture) + "pt";
            // ZipFile.Open in Create mode fails on an existing file, so any file left by an
            // earlier run is removed first.
            File.Delete(pfad);
            using (var zip = ZipFile.Open(pfad, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("label.xml").Open()))
            {
                // The paper element and the empty object list are enough for Open to succeed and
                // set the page size.
                writer.Write("<pt:document xmlns:pt=\"http://schemas.brother.info/ptouch/2007/lbx/main\" " +
                             "xmlns:style=\"http://schemas.brother.info/ptouch/2007/lbx/style\">" +
                             $"<style:paper width=\"{Punkte(breiteMm)}\" height=\"{Punkte(hoeheMm)}\"/>" +
                             "<pt:objects/></pt:document>");
            }
            return pfad;
        }

        /// <summary>
        /// Rows give width, height, the -f value ("" means no -f) and the texts the output must
        /// contain: a 17x54 label, a 62x100 die-cut name in upper case, an unknown name falling
        /// back to automatic, a 100x100 size with the printer default, a 29x90 label on 29mm
        /// continuous paper and a 62x20 label extended to 496x797 pixels.
        /// </summary>
        [Theory]
        [InlineData(17, 54, "", "Papierformat: 17mm x 54mm\n")]
        [InlineData(62, 29, "62MM X 100MM", "Papierformat: 62mm x 100mm\n", "KEIN Endlosformat")]
        [InlineData(62, 29, "99mm", "Format '99mm' nicht gefunden, nutze Automatik", "Papierformat: 62mm\n")]
        [InlineData(100, 100, "", "Nutze Standard-Format des Druckers")]
        [InlineData(29, 90, "", "Papierformat: 29mm\n", "Seite: 114x354,")]
        [InlineData(62, 20, "62mm", "Papierformat: 62mm\n", "Endlos-Format erweitert auf: 496x797 Pixel")]
        public void PapierformatWahl(int breiteMm, int hoeheMm, string format, params string[] erwartet)
        {
            var args = new List<string> { "-t", SchreibeEtikett(breiteMm, hoeheMm), "-p", Drucker, "-d" };
            if (format != "")
                args.AddRange(new[] { "-f", format });
            var (code, ausgabe) = Starte(args.ToArray());
            Assert.Equal(0, code);
            foreach (string text in erwartet)
                Assert.Contains(text, ausgabe);
        }

        [Fact]
        public void UnbekannteVariableWarntNurUndWertBehaeltGleichheitszeichen()
        {
            // "Text2=a=b" checks that only the first '=' splits name from value, and an unknown
            // name still lets the print go ahead.
            var (code, ausgabe) = Starte("-t", "data/Etikett.lbx", "-p", Drucker, "-v", "Gibtsnicht=1", "-v", "Text2=a=b", "-d");
            Assert.Equal(0, code);
            Assert.Contains("Variable 'Gibtsnicht' nicht im Template gefunden", ausgabe);
            Assert.Contains("Text2 = \"a=b\"", ausgabe);
            Assert.Contains("Druckauftrag(e) gesendet", ausgabe);
        }

        [Fact]
        public void PfadOhneEndungFindetLbx()
        {
            var (code, ausgabe) = Starte("-t", "data/Etikett", "-p", Drucker, "--list-vars");
            Assert.Equal(0, code);
            Assert.Contains("  • Text1", ausgabe);
        }

        [Theory]
        [InlineData("Template-Datei muss angegeben werden", "-p", Drucker)]
        [InlineData("Template-Datei nicht gefunden: ", "-t", "data/Gibtsnicht", "-p", Drucker)]
        [InlineData("Konnte Template nicht öffnen", "-t", "BrotherDrucker.exe", "-p", Drucker)]
        [InlineData("Konnte Drucker nicht setzen: Gibtsnicht", "-t", "data/Etikett.lbx", "-p", "Gibtsnicht", "--list-printers")]
        public void FehlerBeendetMitCode1(string meldung, params string[] args)
        {
            var (code, ausgabe) = Starte(args);
            Assert.Equal(1, code);
            Assert.Contains(meldung, ausgabe);
        }

        [Fact]
        public void NullKopienSendenKeinenAuftrag()
        {
            // Compares the highest job number before and after the run to show that zero copies
            // add no job.
            int letzter = LetzterAuftrag();
            var (code, _) = Starte("-t", "data/Etikett.lbx", "-p", Drucker, "-c", "0");
            Assert.Equal(0, code);
            Assert.Equal(letzter, LetzterAuftrag());
        }
    }
}
