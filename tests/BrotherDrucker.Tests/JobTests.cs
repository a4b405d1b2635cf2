/*
 * Runs the built program as its own mono process and checks its exit code and UTF-8 standard
 * output for help, printer, format and variable listings and for real printing. Printing is
 * checked through CUPS: the highest job number of the queue is taken before a run, and afterwards
 * finished jobs with larger numbers are counted by polling lpstat. RegelTests reaches the helpers
 * marked internal through a static using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Alle Läufe teilen die Warteschlange und die temporäre Bilddatei des Programms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrotherDrucker.Tests
{
    // Startet das gebaute BrotherDrucker.exe unter mono gegen die CUPS-Warteschlange aus stubs/printer.
    public class JobTests
    {
        internal const string Drucker = "Brother_QL-720NW";
        internal static readonly string Basis = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Etikett = Path.Combine(Basis, "data", "Etikett.lbx");

        internal static (int Code, string Ausgabe) Starte(params string[] args)
        {
            // The program path is always the first argument to mono, followed by the caller's
            // arguments unchanged.
            return Prozess("mono", new[] { Path.Combine(Basis, "BrotherDrucker.exe") }.Concat(args));
        }

        static (int Code, string Ausgabe) Prozess(string programm, IEnumerable<string> args)
        {
            // Each argument is wrapped in double quotes and joined with spaces, so values with
            // blanks such as "Hallo Welt" reach the program as one argument.
            var info = new ProcessStartInfo(programm, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Basis
            };
            // Ausgabe wie in einem UTF-8-Terminal, auch wenn die Umgebung keine Sprache setzt
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var prozess = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot stall the child while the test waits for it.
                string ausgabe = prozess.StandardOutput.ReadToEnd();
                prozess.WaitForExit();
                return (prozess.ExitCode, ausgabe);
            }
        }

        // Nummern der Aufträge der Warteschlange ("all" oder "completed").
        static int[] Auftraege(string welche)
        {
            // Each lpstat line begins with "queue-number"; the first space-separated token, minus
            // the queue name and the hyphen after it, is parsed as the job number.
            return Prozess("lpstat", new[] { "-W", welche, "-o", Drucker }).Ausgabe
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(zeile => int.Parse(zeile.Split(' ')[0].Substring(Drucker.Length + 1)))
                .ToArray();
        }

        internal static int LetzterAuftrag()
        {
            // DefaultIfEmpty(0) gives 0 for an empty queue, where Max would otherwise throw.
            return Auftraege("all").DefaultIfEmpty(0).Max();
        }

        // Wartet, bis CUPS die erwartete Zahl neuer Aufträge fertig meldet (höchstens 30 s).
        static int WarteAufAuftraege(int seit, int erwartet)
        {
            int anzahl = Auftraege("completed").Count(nummer => nummer > seit);
            // At most 60 pauses of 500 ms, about 30 s; the count is returned even when still too
            // low, so the assertion shows the actual number.
            for (int i = 0; i < 60 && anzahl < erwartet; i++)
            {
                Thread.Sleep(500);
                anzahl = Auftraege("completed").Count(nummer => nummer > seit);
            }
            return anzahl;
        }

        [Fact]
        public void HilfeZeigtVerwendung()
        {
            var (code, ausgabe) = Starte("--help");
            Assert.Equal(0, code);
            Assert.Contains("VERWENDUNG:", ausgabe);
        }

        [Fact]
        public void DruckerListeZeigtWarteschlange()
        {
            var (code, ausgabe) = Starte("-t", Etikett, "-p", Drucker, "--list-printers");
            Assert.Equal(0, code);
            Assert.Contains("  • " + Drucker, ausgabe);
        }

        [Fact]
        public void FormatListeZeigtPapierformate()
        {
            var (code, ausgabe) = Starte("-t", Etikett, "-p", Drucker, "--list-formats");
            Assert.Equal(0, code);
            Assert.Contains("62mm x 29mm", ausgabe);
            Assert.Contains("(62.0mm x 29.0mm)", ausgabe);
        }

        [Fact]
        public void VariablenListeZeigtObjekte()
        {
            var (code, ausgabe) = Starte("-t", Etikett, "-p", Drucker, "--list-vars");
            Assert.Equal(0, code);
            Assert.Contains("  • Text1", ausgabe);
            Assert.Contains("  • Text2", ausgabe);
        }

        [Fact]
        public void DruckSendetJedeKopieAlsAuftrag()
        {
            int letzter = LetzterAuftrag();
            // Two copies are requested, and each copy is expected to arrive as its own CUPS job.
            var (code, ausgabe) = Starte("-t", Etikett, "-p", Drucker, "-v", "Text1=Hallo Welt", "-v", "Text2=Zeile 2", "-c", "2", "-d");
            Assert.Equal(0, code);
            // The trailing newline makes sure the chosen format is exactly "62mm" and not a
            // die-cut size beginning with 62mm.
            Assert.Contains("Papierformat: 62mm\n", ausgabe);
            Assert.Equal(2, WarteAufAuftraege(letzter, 2));
        }
    }
}
