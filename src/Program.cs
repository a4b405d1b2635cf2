/*
 * Runs a command-line label printer: Main checks the arguments, ParseArguments turns them into a
 * PrintConfig, and DruckeEtikett does the work with the bpac DocumentClass and System.Drawing
 * printing. DruckeEtikett opens the .lbx template and selects the printer. It then either lists
 * printers, paper sizes or template objects and stops, or fills named template objects, exports
 * the label to a temporary image at 203 dpi and prints that image through a PrintDocument.
 * WählePapierformat picks the paper size from an explicit name or by matching the image size in
 * millimetres against the driver's sizes. The one PrintConfig instance is the only state these
 * steps share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using bpac;
using System.Text.RegularExpressions;


namespace BrotherDrucker
{
    // Hilfsklasse für die Konfiguration
    class PrintConfig
    {
        /// <summary>
        /// Set by -t; Main rewrites it to an absolute path and adds ".lbx" when it has no
        /// extension, before DruckeEtikett opens it.
        /// </summary>
        public string TemplatePath { get; set; }
        /// <summary>
        /// The same name goes to doc.SetPrinter and to every PrintDocument, so a name that bpac
        /// rejects stops the run before any listing or printing.
        /// </summary>
        public string PrinterName { get; set; } = "Brother QL-720NW";
        /// <summary>
        /// Each copy is a separate pd.Print call; 0 or a negative value means the loop in
        /// DruckeEtikett never prints.
        /// </summary>
        public int Copies { get; set; } = 1;
        /// <summary>
        /// Keys are template object names looked up with doc.GetObject and values replace that
        /// object's Text. The default comparer is case-sensitive, so "Text1" and "text1" are kept
        /// as two entries.
        /// </summary>
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Compared case-insensitively with the driver's paper names in WählePapierformat; null or
        /// empty means the automatic search runs.
        /// </summary>
        public string PaperFormat { get; set; }
        public bool AutoFormat { get; set; } = true;
        /// <summary>
        /// The three list flags are checked in the order printers, formats, variables, and the
        /// first one set returns before anything is printed.
        /// </summary>
        public bool ListPrinters { get; set; }
        public bool ListFormats { get; set; }
        public bool ListVariables { get; set; }
        /// <summary>
        /// Gates all progress output; the error messages in Main are printed whether or not it is
        /// set.
        /// </summary>
        public bool Debug { get; set; }
    }

    /// <summary>
    /// Holds the program entry point and the static helpers it calls in order: ParseArguments, then
    /// DruckeEtikett, which calls WählePapierformat.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Validates the arguments and the template path, then runs DruckeEtikett and ends the
        /// process with exit code 0 on success and 1 on any checked error or exception.
        /// </summary>
        static void Main(string[] args)
        {
            // Wenn keine Parameter: Hilfe anzeigen
            if (args.Length == 0 || args.Contains("--help") || args.Contains("-h"))
            {
                // The banner is printed here without -d because the help text is always meant to
                // be seen; the normal path prints it only in debug mode.
                Console.WriteLine("Brother Kommandozeilen-Drucker");
                Console.WriteLine("======================================\n");
                ZeigHilfe();
                return;
            }

            // Parameter parsen
            var config = ParseArguments(args);

            // Stops with exit code 1 before any template or printer is touched.
            if (config == null)
            {
                Console.WriteLine("✗ Fehler beim Parsen der Parameter. Nutze --help für Hilfe.");
                Environment.Exit(1);
                return;
            }

            // zeige Titel, wenn Debug gesetzt ist
            if (config.Debug)
            {
                Console.WriteLine("Brother Kommandozeilen-Drucker");
                Console.WriteLine("======================================\n");
            }

            // Pfad vorbereiten
            if (string.IsNullOrEmpty(config.TemplatePath))
            {
                // A template is needed even for --list-printers and --list-formats, since those
                // listings run only after the template is opened and the printer is set.
                Console.WriteLine("✗ Fehler: Template-Datei muss angegeben werden (-t oder --template)");
                Environment.Exit(1);
                return;
            }

            // Absoluten Pfad bilden (relativ zum aktuellen Verzeichnis)
            string templatePath = config.TemplatePath;
            if (!Path.IsPathRooted(templatePath))
            {
                // GetFullPath resolves against the current working directory, so "label.lbx" run
                // from C:\work becomes C:\work\label.lbx.
                templatePath = Path.GetFullPath(templatePath);
            }

            // Dateiendung prüfen
            if (!Path.HasExtension(templatePath))
            {
                // Only a missing extension is completed: "label" becomes "label.lbx", while
                // "label.txt" stays as given.
                templatePath += ".lbx";
            }

            // Written back so DruckeEtikett and the error messages all use the same resolved path.
            config.TemplatePath = templatePath;

            // Template-Datei prüfen
            if (!File.Exists(config.TemplatePath))
            {
                // Both the resolved path and the working directory are shown, since a relative -t
                // value depends on where the command was started.
                Console.WriteLine("✗ Fehler: Template-Datei nicht gefunden: " + config.TemplatePath);
                Console.WriteLine($"   Gesucht wurde: {config.TemplatePath}");
                Console.WriteLine($"   Aktuelles Verzeichnis: {Directory.GetCurrentDirectory()}");
                Environment.Exit(1);
                return;
            }

            // Drucken
            try
            {
                // Any exception thrown while opening, exporting or printing reaches the catch
                // below and turns into exit code 1.
                DruckeEtikett(config);

                if (config.Debug)
                {
                    Console.WriteLine("\n✓ Erfolgreich abgeschlossen!");
                }
                // Environment.Exit ends the process here, so nothing after the try block runs on
                // success.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Only the message is shown, not the stack trace, even in debug mode.
                Console.WriteLine($"\n✗ FEHLER: {ex.Message}");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Writes the usage text to the console; it reads no options and is called only when there
        /// are no arguments or -h/--help is given.
        /// </summary>
        static void ZeigHilfe()
        {
            Console.WriteLine("VERWENDUNG:");
            Console.WriteLine("  BrotherDrucker -t <template> [optionen]");
            Console.WriteLine();
            Console.WriteLine("ERFORDERLICH:");
            Console.WriteLine("  -t, --template <pfad>     Pfad zur .lbx Template-Datei");
            Console.WriteLine();
            Console.WriteLine("OPTIONAL:");
            Console.WriteLine("  -p, --printer <name>      Druckername (Standard: Brother QL-720NW)");
            Console.WriteLine("  -c, --copies <anzahl>     Anzahl Kopien (Standard: 1)");
            Console.WriteLine("  -v, --var <n>=<wert>      Template-Variable setzen (mehrfach möglich)");
            Console.WriteLine("  -f, --format <name>       Papierformat erzwingen");
            Console.WriteLine("  --auto-format             Automatisches Format (Endlos bei Breite 62mm)");
            Console.WriteLine("  --no-margins              Ränder auf 0 setzen (empfohlen für QL-820)");
            Console.WriteLine("  --list-printers           Zeige verfügbare Drucker");
            Console.WriteLine("  --list-formats            Zeige verfügbare Papierformate");
            Console.WriteLine("  --list-vars               Zeige Template-Variablen ohne zu drucken");
            Console.WriteLine("  -d, --debug               Debug-Ausgaben aktivieren");
            Console.WriteLine("  -h, --help                Diese Hilfe anzeigen");
            Console.WriteLine();
            Console.WriteLine("BEISPIELE:");
            Console.WriteLine("  # Einfacher Druck");
            Console.WriteLine("  BrotherDrucker -t label.lbx");
            Console.WriteLine();
            Console.WriteLine("  # Mit Variablen");
            Console.WriteLine("  BrotherDrucker -t label.lbx -v Text1=\"Hallo Welt\" -v Text2=\"Zeile 2\"");
            Console.WriteLine();
            Console.WriteLine("  # Mehrere Kopien");
            Console.WriteLine("  BrotherDrucker -t label.lbx -c 5 -v Artikelnr=12345");
            Console.WriteLine();
            Console.WriteLine("  # QL-820 ohne Ränder (empfohlen!)");
            Console.WriteLine("  BrotherDrucker -t label.lbx -p \"Brother QL-820NWB\" --no-margins");
            Console.WriteLine();
            Console.WriteLine("  # Anderer Drucker mit Endlos-Format");
            Console.WriteLine("  BrotherDrucker -t label.lbx -p \"Brother QL-820NWB\" -f \"62mm\"");
            Console.WriteLine();
            Console.WriteLine("  # Template-Variablen anzeigen");
            Console.WriteLine("  BrotherDrucker -t label.lbx --list-vars");
            Console.WriteLine();
            Console.WriteLine("HINWEISE:");
            Console.WriteLine("  - Variablennamen müssen exakt mit Template-Objektnamen übereinstimmen");
            Console.WriteLine("  - Für Endlos-Etiketten wird automatisch das richtige Format gewählt");
            Console.WriteLine("  - Werte mit Leerzeichen in Anführungszeichen setzen");
            Console.WriteLine("  - Bei QL-820: --no-margins verwenden, um weiße Ränder zu vermeiden");
        }

        /// <summary>
        /// Walks the arguments once, left to right; options that take a value read the next
        /// argument and skip past it, and unknown arguments are ignored. A later repeat of the same
        /// option overwrites the earlier one, except -v, which adds or replaces one key each time.
        /// </summary>
        static PrintConfig ParseArguments(string[] args)
        {
            var config = new PrintConfig();

            for (int i = 0; i < args.Length; i++)
            {
                // Only the option name is lowercased for the switch; values are read from
                // args[++i] unchanged, so template paths, printer names and variable values keep
                // their case.
                string arg = args[i].ToLower();

                switch (arg)
                {
                    case "-t":
                    case "--template":
                        // An option given as the last argument has no value and is ignored.
                        if (i + 1 < args.Length)
                            config.TemplatePath = args[++i];
                        break;

                    case "-p":
                    case "--printer":
                        if (i + 1 < args.Length)
                            config.PrinterName = args[++i];
                        break;

                    case "-c":
                    case "--copies":
                        // The ++i runs before TryParse, so "-c abc" still consumes "abc" and
                        // leaves Copies at its previous value instead of reading "abc" as an
                        // option.
                        if (i + 1 < args.Length && int.TryParse(args[++i], out int copies))
                            config.Copies = copies;
                        break;

                    case "-v":
                    case "--var":
                        if (i + 1 < args.Length)
                        {
                            string varPair = args[++i];
                            // Only the first '=' splits the pair: "Code=A=B" gives key "Code" and
                            // value "A=B", and "Text1=" gives an empty value.
                            int equalPos = varPair.IndexOf('=');
                            // A pair without '=' or with an empty key such as "=x" is skipped
                            // without any message.
                            if (equalPos > 0)
                            {
                                string key = varPair.Substring(0, equalPos);
                                string value = varPair.Substring(equalPos + 1);
                                // The indexer replaces an earlier value, so with two "-v
                                // Text1=..." the last one wins.
                                config.Variables[key] = value;
                            }
                        }
                        break;

                    case "-f":
                    case "--format":
                        if (i + 1 < args.Length)
                            config.PaperFormat = args[++i];
                        break;

                    case "--auto-format":
                        config.AutoFormat = true;
                        break;

                    case "--list-printers":
                        config.ListPrinters = true;
                        break;
                    
                    case "--list-formats":
                        config.ListFormats = true;
                        break;

                    case "--list-vars":
                    case "--list-variables":
                        config.ListVariables = true;
                        break;

                    case "-d":
                    case "--debug":
                        config.Debug = true;
                        break;
                }
            }

            return config;
        }

        /// <summary>
        /// Owns the bpac document for the whole run and closes it in the finally block, also after
        /// the early returns of the list modes and after any exception. Variables are written into
        /// the template before the export, so the exported image already shows them.
        /// </summary>
        static void DruckeEtikett(PrintConfig config)
        {
            var doc = new DocumentClass();

            try
            {
                // Template öffnen
                bool isOpen = doc.Open(config.TemplatePath);
                // doc.Open reports failure through its return value, so it is turned into an
                // exception for Main to report.
                if (!isOpen)
                    throw new Exception($"Konnte Template nicht öffnen: {config.TemplatePath}");

                // Drucker setzen
                if (config.Debug)
                {
                    Console.WriteLine($"📄 Template: {Path.GetFileName(config.TemplatePath)}");
                    Console.WriteLine($"🖨️  Drucker: {config.PrinterName}");
                }

                // Runs before the list modes, so even a plain --list-printers needs a printer name
                // that SetPrinter accepts.
                bool printerSet = doc.SetPrinter(config.PrinterName, true);
                if (!printerSet)
                    throw new Exception($"Konnte Drucker nicht setzen: {config.PrinterName}");

                // Drucker listen
                if (config.ListPrinters)
                {
                    Console.WriteLine("\n📋 Verfügbare Drucker:");
                    Console.WriteLine("=====================");
                    // Lists every printer installed in the system, not only the ones bpac can use.
                    foreach (string printerName in PrinterSettings.InstalledPrinters)
                    {
                        Console.WriteLine($"  • {printerName}");
                    }
                    return;
                }

                // Formate listen
                if (config.ListFormats)
                {
                    Console.WriteLine("\n📐 Verfügbare Papierformate:");
                    Console.WriteLine("============================");
                    var formatDocument = new PrintDocument();
                    formatDocument.PrinterSettings.PrinterName = config.PrinterName;
                    foreach (PaperSize size in formatDocument.PrinterSettings.PaperSizes)
                    {
                        // PaperSize values are in hundredths of an inch; for example a Width of
                        // 244 gives 2.44 in × 25.4 = 62.0 mm.
                        double widthMm = size.Width / 100.0 * 25.4;
                        double heightMm = size.Height / 100.0 * 25.4;
                        Console.WriteLine($"  • {size.PaperName,-30} ({widthMm:F1}mm x {heightMm:F1}mm)");
                    }
                    return;
                }

                // Template-Variablen anzeigen
                if (config.ListVariables)
                {
                    Console.WriteLine("\n🏷️  Template-Variablen:");
                    Console.WriteLine("=====================");
                    // Shows the names of all template objects; these are the names that -v keys
                    // have to match exactly.
                    var objects = doc.Objects;
                    int count = objects.Count;
                    
                    if (count == 0)
                    {
                        Console.WriteLine("  (keine Variablen gefunden)");
                    }
                    else
                    {
                        // Objekte manuell durchlaufen (1-basiert!)
                        for (int i = 1; i <= count; i++)
                        {
                            try
                            {
                                // A failure on one object is swallowed so the remaining objects
                                // are still listed.
                                var obj = objects[i];
                                Console.WriteLine($"  • {obj.Name}");
                            }
                            catch
                            {
                                // Objekt konnte nicht abgefragt werden, ignorieren
                            }
                        }
                    }
                    return;
                }

                // Variablen im Template setzen
                if (config.Variables.Count > 0)
                {
                    // The values are shown before any is applied, so a value that later fails is
                    // still visible in the log.
                    if (config.Debug)
                    {
                        Console.WriteLine("\n📝 Setze Variablen:");
                        foreach (var kvp in config.Variables)
                        {
                            Console.WriteLine($"  {kvp.Key} = \"{kvp.Value}\"");
                        }
                    }
                    // Each variable is set in its own try block; a missing object or a failing
                    // assignment is at most reported in debug mode and never stops the print.
                    foreach (var kvp in config.Variables)
                    {
                        try
                        {
                            var obj = doc.GetObject(kvp.Key);
                            // A null result means no object with that exact name exists in the
                            // template.
                            if (obj != null)
                            {
                                obj.Text = kvp.Value;
                            }
                            else
                            {
                                if (config.Debug) Console.WriteLine($"  ⚠ Warnung: Variable '{kvp.Key}' nicht im Template gefunden");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (config.Debug) Console.WriteLine($"  ⚠ Fehler beim Setzen von '{kvp.Key}': {ex.Message}");
                        }
                    }
                }

                // Template als Bild exportieren
                if (config.Debug)
                    Console.WriteLine("\n🎨 Exportiere Template als Bild...");
                // A fixed name in the system temp folder; each run overwrites the file and deletes
                // it after printing.
                string tempImagePath = Path.Combine(Path.GetTempPath(), "brother_temp.png");
                int dpi = 203;  // Brother QL Druckauflösung
                
                // The export resolution is the same 203 dpi used by the pixel-to-mm conversions in
                // WählePapierformat. Changing it here alone would shift the width match.
                bool exported = doc.Export(
                    ExportType.bexPAF,
                    tempImagePath,
                    dpi
                );
                
                // Both the return value and the file itself are checked before the image is
                // loaded.
                if (!exported || !File.Exists(tempImagePath))
                    throw new Exception("Export als Bild fehlgeschlagen");

                // Bild laden und anzeigen
                Image image = Image.FromFile(tempImagePath);
                // These pixel sizes are what WählePapierformat converts to millimetres at 203 dpi;
                // for example 496 px wide gives 62.06 mm.
                if (config.Debug)
                    Console.WriteLine($"Bild-Größe: {image.Width}x{image.Height} Pixel");

                // PrintDocument vorbereiten
                var pd = new PrintDocument();
                // Must name the same printer as SetPrinter so the paper sizes searched next belong
                // to the device that prints.
                pd.PrinterSettings.PrinterName = config.PrinterName;

                // Papierformat finden und VOR dem Druck setzen
                var selectedFormat = WählePapierformat(pd, config, image);
                // The format is chosen before PrintPage is wired up and before Print runs, so
                // PageBounds in the handler already reflect it.
                if (selectedFormat != null)
                {
                    pd.DefaultPageSettings.PaperSize = selectedFormat;
                    if (config.Debug)
                        Console.WriteLine($"✓ Papierformat: {selectedFormat.PaperName}");
                }
                else
                {
                    if (config.Debug)
                        Console.WriteLine("→ Nutze Standard-Format des Druckers");
                }

                // A format counts as continuous when its name has no " x "; a driver name such as
                // "62mm" qualifies, while "29mm x 90mm" does not. An explicit -f name is judged
                // the same way.
                bool isEndlos = selectedFormat != null && !selectedFormat.PaperName.Contains(" x ");
                Image printImage = image;

                if (isEndlos)
                {
                    // Bei Endlos-Format: Sicherstellen, dass Bild vollständig ist
                    // Das Template hat oft Padding auf beiden Seiten
                    // Wir müssen sicherstellen, dass nichts abgeschnitten wird
                    int expectedHeightPixels = (int)(selectedFormat.Height / 100.0 * dpi);
                    if (config.Debug)
                    {
                        Console.WriteLine($"→ Wir nutzen Endlosformat({selectedFormat.PaperName}), selectedFormat.Height: {selectedFormat.Height}, expectedHeightPixels: {expectedHeightPixels}  !");
                    }
                    
                    // Only a taller page adds space: the original is drawn at the top left and the
                    // rest is filled white, so the label is not stretched to the page height.
                    if (expectedHeightPixels > image.Height)
                    {
                        // Erstelle neues Bild mit korrekter Höhe
                        var extendedImage = new Bitmap(image.Width, expectedHeightPixels);
                        using (var g = Graphics.FromImage(extendedImage))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(image, 0, 0, image.Width, image.Height);
                        }
                        // Disposing the loaded image releases the temp file, which Image.FromFile
                        // keeps open, so it can be deleted at the end.
                        image.Dispose();
                        printImage = extendedImage;
                        
                        if (config.Debug)
                        {
                            Console.WriteLine($"→ Bild für Endlos-Format erweitert auf: {printImage.Width}x{printImage.Height} Pixel");
                        }
                    }
                }
                else
                {
                    if (config.Debug)
                        Console.WriteLine("→ Wir nutzen KEIN Endlosformat!");
                }

                // Zero margins and portrait orientation are set on the defaults before Print, so
                // every copy uses them.
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                pd.DefaultPageSettings.Landscape = false;

                // Bild mit korrekter Größe zeichnen
                // The handler runs once per Print call and draws the same printImage each time.
                pd.PrintPage += (sender, e) =>
                {
                    // Berechne Skalierung um das Bild in die Seite zu passen
                    float pageWidth = e.PageBounds.Width;
                    // PageBounds comes in hundredths of an inch, the same unit as the PaperSize
                    // values chosen above.
                    float pageHeight = e.PageBounds.Height;
                    float imageWidth = printImage.Width;
                    float imageHeight = printImage.Height;
                    
                    float scaleX = pageWidth / imageWidth;
                    float scaleY = pageHeight / imageHeight;
                    // The smaller factor makes the whole image fit on the page without distortion.
                    // For a 244×394 page and a 496×800 image, scaleX 0.4919 beats scaleY 0.4925,
                    // giving 244×393.6 centred at y 0.2.
                    float scale = Math.Min(scaleX, scaleY);  // Behalte Seitenverhältnis
                    
                    float displayWidth = imageWidth * scale;
                    float displayHeight = imageHeight * scale;
                    float displayX = (pageWidth - displayWidth) / 2;
                    float displayY = (pageHeight - displayHeight) / 2;
                    
                    // Casting to int drops fractions, so the image can be drawn up to one unit
                    // smaller than the computed size.
                    var destRect = new Rectangle((int)displayX, (int)displayY, (int)displayWidth, (int)displayHeight);
                    
                    e.Graphics.DrawImage(printImage, destRect);
                    
                    if (config.Debug)
                    {
                        Console.WriteLine($"Seite: {pageWidth}x{pageHeight}, Bild skaliert: {displayWidth:F0}x{displayHeight:F0}, Position: ({displayX:F0},{displayY:F0})");
                    }
                };

                // Drucken (mit Kopien)
                if (config.Debug)
                {
                    Console.WriteLine($"Kopien: {config.Copies}");
                    Console.WriteLine("\n🖨️  Sende an Drucker...");
                }

                // Each loop pass starts a separate print job, and the handler above redraws the
                // same printImage every time.
                for (int i = 0; i < config.Copies; i++)
                {
                    pd.Print();
                    if (config.Copies > 1 && config.Debug)
                        Console.WriteLine($"  Kopie {i + 1}/{config.Copies} gesendet");
                }

                if (config.Debug)
                    Console.WriteLine("✓ Druckauftrag(e) gesendet");

                // Cleanup
                if (printImage != null)
                    printImage.Dispose();
                try
                {
                    // Runs after printImage is disposed, since the file stays locked while the
                    // image loaded from it is alive; a failing delete is ignored.
                    if (File.Exists(tempImagePath))
                        File.Delete(tempImagePath);
                }
                catch { }
            }
            finally
            {
                // Dokument schließen
                doc.Close();
            }
        }

        /// <summary>
        /// Returns the PaperSize to use, or null to keep the printer's default. An exact name match
        /// comes first, then a continuous format matched by width, then a fixed "W mm x H mm"
        /// format matched by both sizes.
        /// </summary>
        static PaperSize WählePapierformat(PrintDocument pd, PrintConfig config, Image image)
        {
            // 1. Explizites Format wählen
            if (!string.IsNullOrEmpty(config.PaperFormat))
            {
                // The match is on the full name, ignoring case only; a name not offered by this
                // printer falls through to the automatic search.
                foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
                {
                    if (size.PaperName.Equals(config.PaperFormat, StringComparison.OrdinalIgnoreCase))
                    {
                        if (config.Debug)
                            Console.WriteLine($"✓ Explizites Format gewählt: '{size.PaperName}'");
                        // The driver's PaperSize is returned unchanged, so an explicit continuous
                        // format keeps the driver's height; that height is what the caller
                        // compares with the image height.
                        return size;
                    }
                }
                if (config.Debug)
                    Console.WriteLine($"⚠ Format '{config.PaperFormat}' nicht gefunden, nutze Automatik");
            }

            // 2. Automatische Format-Erkennung basierend auf Bildgröße
            if (config.AutoFormat || string.IsNullOrEmpty(config.PaperFormat))
            {
                // Rechnerische Umrechnung: Pixels → mm
                // QL-Drucker: 203 DPI = 203 Pixel pro Inch (25.4mm)
                // Formel: mm = pixels / 203 * 25.4
                double labelWidthMm = image.Width / 203.0 * 25.4;
                // The height conversion uses the same 203 dpi, so an image 800 px tall gives 100.1
                // mm.
                double labelHeightMm = image.Height / 203.0 * 25.4;

                if (config.Debug)
                {
                    Console.WriteLine($"\n📏 Format-Erkennung:");
                    Console.WriteLine($"   Etiketten-Größe: {labelWidthMm:F1}mm x {labelHeightMm:F1}mm");
                }

                // QL-820 Endlos-Formate - Rundung auf ganze mm
                int widthInt = (int)Math.Round(labelWidthMm);
                
                // Suche Endlos-Format mit exakter Breite
                string[] endlosFormats = { "12mm", "29mm", "38mm", "50mm", "54mm", "62mm", "102mm" };
                // The list is searched in order and the first width within ±3 mm that the printer
                // also offers wins. A 52 mm label matches "50mm" first and tries "54mm" only if
                // the driver has no "50mm".
                foreach (var formatName in endlosFormats)
                {
                    // Turns "62mm" into 62 for the width comparison.
                    int formatWidth = int.Parse(formatName.Replace("mm", ""));
                    if (Math.Abs(widthInt - formatWidth) <= 3)  // Toleranz ±3mm
                    {
                        if (config.Debug)
                            Console.WriteLine($"   → Suche Endlos-Format: {formatName}");
                        
                        // Within one width, only a paper whose trimmed name equals the format name
                        // counts, so a size named "62mm x 100mm" is passed over.
                        foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
                        {
                            string paperName = size.PaperName.Trim();
                            
                            if (paperName.Equals(formatName, StringComparison.OrdinalIgnoreCase) && 
                                !paperName.Contains(" x "))
                            {
                                if (config.Debug)
                                {
                                    Console.WriteLine($"   ✓ Endlos-Format gefunden: '{size.PaperName}'");
                                    // For a continuous format this value can be much smaller than
                                    // the label, which is why it is replaced below.
                                    Console.WriteLine($"   ✓ Height: '{size.Height}'"); // very important value!
                                    Console.WriteLine($"   ✓ Width: '{size.Width}'");
                                }
                                // Create a new PaperSize instance instead of copying the instance of size.
                                // Set the height to the label's length explicitly (hundredths of an inch),
                                // otherwise the given size's height may be very small and parts are cut off.
                                return new PaperSize
                                {
                                    Height = (int)Math.Round(labelHeightMm / 25.4 * 100),
                                    Width = size.Width,
                                    PaperName = size.PaperName,
                                    RawKind = size.RawKind
                                };
                            }
                        }
                    }
                }

                // Falls kein Endlos-Format gefunden, suche nach festem Format
                if (config.Debug)
                    Console.WriteLine($"   ⚠ Kein Endlos-Format gefunden, suche festes Format...");
                
                {
                    // Rounded like the width, so 100.1 mm becomes 100 for the ±2 mm comparison.
                    int heightInt = (int)Math.Round(labelHeightMm);
                    
                    foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
                    {
                        // The name is lowercased before the checks, so "29MM X 90MM" matches the
                        // same way as "29mm x 90mm".
                        string paperName = size.PaperName.Trim().ToLower();
                        
                        // Ignoriere Tray-Namen und spezielle Länder-Formate
                        if (paperName.Contains("mm x") && !paperName.Contains("dia"))
                        {
                            // Format ist "X mm x Y mm"
                            var matches = Regex.Matches(paperName, @"(\d+)\s*mm");
                            // The first two numbers followed by "mm" are taken as width and
                            // height, so "29mm x 90mm" gives 29 and 90. A label must have the same
                            // orientation to match; a 90×29 mm image does not match it.
                            if (matches.Count >= 2 && 
                                int.TryParse(matches[0].Groups[1].Value, out int paperWidth) &&
                                int.TryParse(matches[1].Groups[1].Value, out int paperHeight))
                            {
                                // Toleranz von 2mm
                                if (Math.Abs(paperWidth - widthInt) <= 2 && Math.Abs(paperHeight - heightInt) <= 2)
                                {
                                    if (config.Debug)
                                        Console.WriteLine($"   ✓ Festes Format gefunden: '{size.PaperName}'");
                                    // Fixed formats are returned as the driver reports them, with
                                    // no height adjustment.
                                    return size;
                                }
                            }
                        }
                    }
                    // Reaching this point means neither a continuous nor a fixed format fits, so
                    // the method returns null and the printer keeps its own default format.
                    if (config.Debug)
                        Console.WriteLine($"   ⚠ Kein passendes Format gefunden");
                }
            }

            // 3. Kein Format → Drucker nutzt seinen Standard
            return null;
        }
    }
}
