/*
 * Finds page markers such as "page 2/5", "pages n° 3 de 4" or "folio 1 sur 2" in the current page
 * text. Their positions are appended to Data.motsPages: bottom-third markers first, then
 * top-third, then the rest.
 */
using static MIRF.BRIDATOMirf;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRF.Mirf.Modules
{
    internal class ModulePage : Module
    {
        /// <summary>
        /// The values serve only as sort keys; higher values come first in motsPages.
        /// </summary>
        private enum NiveauConfiancePage : int
        {
            PageHaut = 10,
            PageBas = 20,
            PageMilieu = 0
        }

        public ModulePage(Analyseur analyseur) : base(analyseur)
        { }

        public void Analyser()
        {
            // numéro de page
            MatchCollection matchPagesId = Regex.Matches(Analyseur.fullText,
                @"((?:(?:pages?\s*(?:n°)?|folios?)\s*:?\s*)(\d{1,2}))(?:\s*(?:[\\\/\-]|de|sur)\s*(\d{1,2}))?", RegexOptions.IgnoreCase);
            var motspages = new Dictionary<PositionMotPage, int>();

            foreach (Match m in matchPagesId)
            {
                int totalPages = 0;
                // Group 2 is the page number and group 3 the optional total. Both are at most two
                // digits, so int.Parse cannot overflow.
                int numPage = int.Parse(m.Groups[2].Value);
                int nbocrFin = m.Index + m.Length - 1;
                if (!string.IsNullOrWhiteSpace(m.Groups[3].Value))
                {
                    totalPages = int.Parse(m.Groups[3].Value);

                    // For "page 7/5", the page number stays, the total becomes 0 and the position
                    // ends after the number.
                    if (numPage > totalPages)
                    {
                        totalPages = 0;
                        nbocrFin = m.Index + m.Groups[1].Length - 1;
                    }
                }

                var positionPage = new PositionMotPage(numPage, totalPages)
                {
                    idPage = Analyseur.IdPageEnCour,
                    text = m.Value,
                    nbocrdebut = Analyseur.caracts[m.Index].nbocr,
                    nbocrfin = Analyseur.caracts[nbocrFin].nbocr,
                };
                Utils.completePosition(positionPage, Analyseur.pageEnCours.caracteres);
                // With iHauteur 3000, a marker whose bottom is below 990 counts as top, and one
                // whose top is above 2010 counts as bottom.
                if (positionPage.bottom < Analyseur.iHauteur * 0.33)
                    motspages.Add(positionPage, (int)NiveauConfiancePage.PageHaut);
                else if (positionPage.top > Analyseur.iHauteur - (Analyseur.iHauteur * 0.33))
                    motspages.Add(positionPage, (int)NiveauConfiancePage.PageBas);
                else
                    motspages.Add(positionPage, (int)NiveauConfiancePage.PageMilieu);
            }

            Data.motsPages.AddRange(motspages.OrderByDescending(x => x.Value).Select(x => x.Key).ToList());
        }
    }
}
