/*
 * Finds the dates written on the current OCR page and ranks them as candidates for the invoice
 * date. TrouveDates turns the characters into one string, matches numeric dates and dates with
 * French month names, rejects impossible dates, and maps each match back to its first and last OCR
 * character. Analyser keeps every date in Data.fulldates and then builds Data.dates. That list
 * puts the date from the supplier's learned zone first, then page dates with no keyword, then
 * dates preceded by a MotsDate keyword. Future dates are dropped unless the analyser allows them.
 */
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRF.Mirf.Modules
{
    /// <summary>
    /// Trouve les dates de la page (15/03/2024, 15.03.24, 15-03-2024, 15 03 2024, 15 mars 2024,
    /// 1er janvier 2024) et classe les candidates à la date de facture.
    /// </summary>
    internal class ModuleDate : Module
    {
        /// <summary>
        /// There are three alternatives. The first is day, separator, month, the same separator
        /// again, and a four- or two-digit year. The second is day, month and four-digit year
        /// separated by single spaces. The third is a day with optional er, then a French month
        /// name with or without accents, then a four-digit year. The digit lookarounds stop a match
        /// from starting or ending inside a longer number, so 15/03/202 gives nothing: the
        /// two-digit year 20 is followed by a digit.
        /// </summary>
        private static readonly Regex regexDate = new Regex(
            @"(?<!\d)(?<j>\d{1,2})\s?(?<s>[/.\-])\s?(?<m>\d{1,2})\s?\k<s>\s?(?<a>\d{4}|\d{2})(?!\d)" +
            @"|(?<!\d)(?<j>\d{1,2}) (?<m>\d{1,2}) (?<a>\d{4})(?!\d)" +
            @"|(?<!\d)(?<j>\d{1,2})(?:er)?\s*(?<mois>janvier|f[ée]vrier|mars|avril|mai|juin|juillet|ao[uû]t|septembre|octobre|novembre|d[ée]cembre)\s*(?<a>\d{4})(?!\d)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Upper-case names without accents, in calendar order, so index + 1 is the month number.
        /// </summary>
        private static readonly string[] mois = { "JANVIER", "FEVRIER", "MARS", "AVRIL", "MAI", "JUIN", "JUILLET", "AOUT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DECEMBRE" };

        public ModuleDate(Analyseur analyseur) : base(analyseur)
        {
        }

        public void Analyser()
        {
            List<positionMotDate> datesPage = TrouveDates(Analyseur.caracts);
            // fulldates gets every date on the page, including those later dropped as future. It
            // holds the same objects, so the motClef values set below show there too.
            Data.fulldates.AddRange(datesPage);

            var candidates = new List<positionMotDate>();
            // La date lue dans la zone apprise du tiers passe en premier.
            if (Analyseur.tiersencours?.Date != null)
            {
                // GetTexte may return null, and a zone with no readable date adds nothing; the
                // ranking then rests on the page dates alone.
                positionMot zone = Analyseur.GetTexte(Analyseur.tiersencours.Date);
                positionMotDate dateZone = zone == null ? null : ExtraireDate(zone);
                if (dateZone != null)
                    candidates.Add(dateZone);
            }

            // Une date précédée sur sa ligne d'un mot de MotsDate (échéance, livraison...) passe
            // après les dates sans mot clé.
            List<positionMot> motsCles = Configuration.MotsDate.SelectMany(mot => Analyseur.RechMotCle(mot, false)).ToList();
            foreach (positionMotDate date in datesPage)
            {
                // motClef is the nearest keyword ending left of the date on the same line, unless
                // another date on that line lies wholly between them. With Echéance as a keyword,
                // 'Echéance 14/04/2024 15/03/2024' tags only the first date.
                date.motClef = motsCles.Where(cle => cle.right <= date.left && MemeLigne(cle, date)
                                                     && !datesPage.Any(autre => autre != date && MemeLigne(autre, date) && autre.left >= cle.right && autre.right <= date.left))
                                       .OrderByDescending(cle => cle.right).FirstOrDefault();
            }
            // Page dates already present as the zone date are skipped. OrderBy on a boolean puts
            // false first and is stable, so dates without a keyword keep their page order ahead of
            // dates with one.
            candidates.AddRange(datesPage.Where(date => !Utils.ListPositionMotContains(candidates.Cast<positionMot>().ToList(), date))
                                         .OrderBy(date => date.motClef != null));

            // Only dates strictly after today are removed; a date equal to today stays.
            if (!Analyseur.AutoriserDateInvalide)
                candidates.RemoveAll(date => date.value > DateTime.Today);
            Data.dates = candidates;
        }

        /// <summary>
        /// La première date de la zone, ou null si la zone n'en contient pas.
        /// </summary>
        public positionMotDate ExtraireDate(positionMot zone)
        {
            return TrouveDates(zone.caracteres).FirstOrDefault();
        }

        /// <summary>
        /// Requires strict vertical overlap of the boxes, so two boxes that only touch at an edge
        /// are not on the same line.
        /// </summary>
        private static bool MemeLigne(positionMot mot1, positionMot mot2)
        {
            return mot1.top < mot2.bottom && mot2.top < mot1.bottom;
        }

        private List<positionMotDate> TrouveDates(IList<OCRCaractere> caracteres)
        {
            var dates = new List<positionMotDate>();
            // Using one character per OCR character, with '?' turned into a space, keeps string
            // indexes equal to list indexes, which the nbocr lookups below rely on. The space also
            // lets the optional whitespace around separators absorb an unreadable character.
            string texte = new string(caracteres.Select(c => c.text == '?' ? ' ' : c.text).ToArray());
            foreach (Match m in regexDate.Matches(texte))
            {
                int jour = int.Parse(m.Groups["j"].Value, CultureInfo.InvariantCulture);
                int annee = int.Parse(m.Groups["a"].Value, CultureInfo.InvariantCulture);
                // A month name not found in mois gives IndexOf -1 and so numeroMois 0, which the
                // range check below rejects.
                int numeroMois = m.Groups["mois"].Success
                    ? Array.IndexOf(mois, Utils.SansAccent(m.Groups["mois"].Value)) + 1
                    : int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
                // A two-digit year goes through the invariant calendar's window, so 15.03.24
                // becomes 2024.
                if (annee < 100)
                    annee = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(annee);
                // The month range is tested before DaysInMonth, which would throw on month 0 or 13
                // and on year 0. 31/02/2024 is skipped because February 2024 has 29 days.
                if (annee < 1 || numeroMois < 1 || numeroMois > 12 || jour < 1 || jour > DateTime.DaysInMonth(annee, numeroMois))
                    continue;

                positionMotDate date = new positionMotDate(new DateTime(annee, numeroMois, jour))
                {
                    idPage = Analyseur.IdPageEnCour,
                    nbocrdebut = caracteres[m.Index].nbocr,
                    nbocrfin = caracteres[m.Index + m.Length - 1].nbocr
                };
                // Position completion gets the whole page's characters, even when the match came
                // from a zone's characters.
                Utils.completePosition(date, Analyseur.pageEnCours.caracteres);
                dates.Add(date);
            }
            return dates;
        }
    }
}
