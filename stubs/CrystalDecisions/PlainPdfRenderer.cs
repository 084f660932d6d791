// Stand-in for the report engine's renderer: writes a plain one-font PDF of a title and text lines.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TrackIt.Stubs.Reporting
{
    public static class PlainPdfRenderer
    {
        private const int LinesPerPage = 50;

        /// <summary>
        /// A PDF whose pages show the title and then the lines, 50 lines a page.
        /// </summary>
        public static byte[] Render(string title, IEnumerable<string> lines)
        {
            var all = new[] { title, string.Empty }.Concat(lines).ToList();
            var pages = Enumerable.Range(0, (all.Count + LinesPerPage - 1) / LinesPerPage)
                                  .Select(i => all.Skip(i * LinesPerPage).Take(LinesPerPage).ToList()).ToList();
            // Objects: 1 catalog, 2 pages, 3 font, then a page and its content stream per page.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                var content = new StringBuilder("BT /F1 11 Tf 14 TL 50 800 Td\n");
                foreach (var line in pages[i])
                {
                    content.Append('(').Append(Escape(line)).Append(") '\n");
                }
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + Latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(pdf.ToString());
        }

        private static Encoding Latin1
        {
            get { return Encoding.GetEncoding("ISO-8859-1"); }
        }

        private static string Escape(string text)
        {
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
