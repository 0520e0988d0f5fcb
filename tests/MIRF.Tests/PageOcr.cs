using System.Collections.Generic;
using static BRIDATO.Util.ACDOCR;

namespace MIRF.Tests
{
    /// <summary>
    /// Builds an OCR'd A4 page (2480 x 3508 px) from lines of text: one line every 40 px, one
    /// character every 20 px, leading spaces shift the line, and a '?' gap separates the lines.
    /// </summary>
    static class PageOcr
    {
        public static OCRDocument Document(params string[] lignes)
        {
            var document = new OCRDocument();
            document.ajoutePage(Page(lignes));
            return document;
        }

        public static OCRPage Page(params string[] lignes)
        {
            var caracteres = new List<OCRCaractere>();
            for (int l = 0; l < lignes.Length; l++)
            {
                string ligne = lignes[l].TrimStart(' ');
                int x = 100 + 20 * (lignes[l].Length - ligne.Length);
                int y = 100 + 40 * l;
                foreach (char c in l < lignes.Length - 1 ? ligne + "?" : ligne)
                {
                    caracteres.Add(new OCRCaractere { text = c, nbocr = caracteres.Count, left = x, top = y, right = x + 18, bottom = y + 30 });
                    x += 20;
                }
            }
            return new OCRPage { width = 2480, height = 3508, caracteres = caracteres.ToArray() };
        }
    }
}
