// Stand-in for Brother's b-PAC COM library (namespace bpac), so that src/Program.cs builds and
// runs without Windows. It holds only the members that Program.cs calls and does their work
// itself: it reads the .lbx template (a ZIP archive with label.xml), lets the texts of its named
// objects be set and draws the label as a PNG with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace bpac
{
    public enum ExportType
    {
        bexPAF
    }

    // Ein benanntes Objekt des Templates (Text, Barcode, ...); Frame in Punkten.
    public class TemplateObject
    {
        internal TemplateObject(string name, RectangleF frame, bool isText, string text)
        {
            Name = name;
            Frame = frame;
            IsText = isText;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; set; }
        internal RectangleF Frame { get; }
        internal bool IsText { get; }
    }

    // Die Objekte des Templates, 1-basiert wie in b-PAC.
    public class TemplateObjects
    {
        private readonly List<TemplateObject> items;

        internal TemplateObjects(List<TemplateObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public TemplateObject this[int index] => items[index - 1];
    }

    public class DocumentClass
    {
        private SizeF paper;
        private readonly List<TemplateObject> objects = new List<TemplateObject>();

        public TemplateObjects Objects => new TemplateObjects(objects);

        // Liest label.xml aus dem .lbx-Archiv; false, wenn die Datei kein solches Template ist.
        public bool Open(string path)
        {
            Close();
            try
            {
                XDocument label;
                using (var zip = ZipFile.OpenRead(path))
                {
                    var entry = zip.GetEntry("label.xml");
                    if (entry == null)
                        return false;
                    using (var stream = entry.Open())
                        label = XDocument.Load(stream);
                }

                var paperElement = label.Descendants().First(e => e.Name.LocalName == "paper");
                paper = new SizeF(Points(paperElement, "width"), Points(paperElement, "height"));

                // Jedes Objekt trägt pt:objectStyle (Rahmen) mit pt:expanded (Name).
                foreach (var expanded in label.Descendants().Where(e => e.Name.LocalName == "expanded"))
                {
                    var style = expanded.Parent;
                    var element = style.Parent;
                    var frame = new RectangleF(Points(style, "x"), Points(style, "y"),
                                               Points(style, "width"), Points(style, "height"));
                    var data = element.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
                    objects.Add(new TemplateObject((string)expanded.Attribute("objectName") ?? "", frame,
                                                   element.Name.LocalName == "text", data?.Value));
                }
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        // Nur installierte Drucker lassen sich setzen.
        public bool SetPrinter(string printerName, bool fitPage)
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName);
        }

        public TemplateObject GetObject(string name)
        {
            return objects.FirstOrDefault(o => o.Name == name);
        }

        // Zeichnet das Etikett in Papiergröße bei dpi: weiß, jeder Text in seinem Rahmen.
        public bool Export(ExportType type, string path, int dpi)
        {
            float scale = dpi / 72f;
            int width = (int)Math.Round(paper.Width * scale);
            int height = (int)Math.Round(paper.Height * scale);
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.SetResolution(dpi, dpi);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    foreach (var obj in objects.Where(o => o.IsText && !string.IsNullOrEmpty(o.Text)))
                    {
                        var frame = new RectangleF(obj.Frame.X * scale, obj.Frame.Y * scale,
                                                   obj.Frame.Width * scale, obj.Frame.Height * scale);
                        using (var font = new Font(FontFamily.GenericSansSerif, frame.Height * 0.6f, GraphicsUnit.Pixel))
                            g.DrawString(obj.Text, font, Brushes.Black, frame);
                    }
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return true;
        }

        public void Close()
        {
            objects.Clear();
            paper = SizeF.Empty;
        }

        // Attributwert wie "175.7pt" in Punkten.
        private static float Points(XElement element, string attribute)
        {
            string value = (string)element.Attribute(attribute);
            return float.Parse(value.Replace("pt", ""), CultureInfo.InvariantCulture);
        }
    }
}
