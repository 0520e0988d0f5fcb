/*
 * Splits a multi-page OCR result into separate documents, using the page marker each page prints,
 * such as "Page 2/3", together with fields read from the page (siren, Piece text, tiers).
 * getInfoNumPage, with getInfoNumPageRattrapage as a looser fallback, locates the marker among a
 * page's characters. getIdRegeEx sorts the marker's wording into a numbered kind, and
 * isSameTexteSameRegionIdRegex calls two markers alike when their kinds match and their boxes
 * agree within 15%. Decoupe works on an OCRDocument: it trusts high-confidence sirens first,
 * attaches the other pages by alike markers, then orders each group by printed number.
 * getDocumentAnalye analyses each page alone and records its scan position, printed number and
 * page count, which DecoupeDocumentAnalyse and DecoupeDocumentAnalysePonderation use to group
 * pages by Piece text or by scored criteria; in every splitter, pages leave a working list as they
 * join a document and whatever remains becomes one-page documents.
 */
using BRIDATO.Util;
using static BRIDATO.Util.ACDOCR;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRF.Mirf
{
    using static BRIDATOMirf;

    /// <summary>
    /// Extracteur de factures.
    /// </summary>
    internal static class ExtracteurFactures
    {
        /// <summary>
        /// Recupere les information de numero de page pour chaque caractere dans un texte via les regex.
        /// </summary>
        /// <param name="lesCaracts">
        /// Les caractères.
        /// </param>
        /// <param name="idPage">
        /// Id de la page.
        /// </param>
        /// <returns>
        /// La liste des informations trouvé.
        /// </returns>
        public static List<positionMot> getInfoNumPage(OCRCaractere[] lesCaracts, int idPage)
        {
            // Each OCR character yields exactly one character of phrase, so a match's Index and
            // Length point straight into lesCaracts; the lesCaracts lookups below rely on this. A
            // '?' becomes a space so that the \s parts of the patterns treat it as whitespace.
            string phrase = string.Join(
                "",
                lesCaracts.Select(T => T.text == '?' ? ' ' : T.text).ToArray());

            // Entries from the two-number pattern are added before those from the one-number
            // pattern, so a caller taking [0] gets the fuller "N/M" form when the page has one.
            List<positionMot> resultat = new List<positionMot>();

            Regex chiffres = new Regex("[0-9]+");
            // Matches a "Page" word, with optional s, colon, n and degree sign, followed by one
            // number, for example "Page : 3" or "PAGE n° 3". Text such as "Page 2/3" also matches
            // here on its first number, so such a marker yields two entries in the result.
            MatchCollection pageAnnexe = Regex.Matches(phrase, @"([Pp](age|AGE)[s|S]?[\s]*[:]?[nN]?\s?°?){1}\s*[0-9]+");
            // Matches "Page" followed by two numbers joined by '/', whitespace or "sur", for
            // example "Page 2/3", "Pages : 2 sur 3" or "Page 2 3".
            MatchCollection critere = Regex.Matches(phrase, @"([Pp](age|AGE)[s|S]?\s*[:]?[nN]?\s?°?)\s*(([0-9]+(/|\s|sur|SUR)+[0-9]+)){1}");
            foreach (Match match in critere)
            {
                // The first digit run is read as the page number and the second as the page count;
                // for "Page 2/3" these are 2 and 3.
                MatchCollection nbPages = chiffres.Matches(match.Value);
                int nbMaxPage;
                // Without a readable second number the count is 0, which the test below treats as
                // unknown, so the page number is judged alone; a digit run too long for an int
                // also ends up as 0.
                if (nbPages.Count < 2 || !int.TryParse(nbPages[1].Value, out nbMaxPage))
                {
                    nbMaxPage = 0;
                }

                int pageNumero;
                // Page numbers of 50 or more are rejected, and the count must be 0 or lie between
                // the page number and 49. Example: "Page 2/3" is kept, while "Page 3/2" (page
                // above count) and "Page 2/60" (count too large) are not.
                if (int.TryParse(nbPages[0].Value, out pageNumero) && pageNumero < 50)
                {
                    if ((nbMaxPage != 0 && nbMaxPage >= pageNumero && nbMaxPage < 50) || nbMaxPage == 0)
                    {
                        positionMot position = new positionMot();
                        position.idPage = idPage;
                        position.text = match.Value;
                        // The marker's bounds are the nbocr values of its first matched character
                        // and of its last one, at match.Index + match.Length - 1.
                        position.nbocrdebut = lesCaracts[match.Index].nbocr;
                        position.nbocrfin = lesCaracts[match.Index + match.Length - 1].nbocr;
                        Utils.completePosition(position, lesCaracts);
                        position.text = position.text.Replace("?", " ");
                        resultat.Add(position);
                    }
                }
            }

            foreach (Match match in pageAnnexe)
            {
                int value = 0;
                // Only the first number is checked here, with the same upper bound of 49 as above;
                // "Page 60" adds nothing.
                if (int.TryParse(chiffres.Match(match.Value).Value, out value) && value < 50)
                {
                    positionMot position = new positionMot();
                    position.idPage = idPage;
                    position.text = match.Value;
                    position.nbocrdebut = lesCaracts[match.Index].nbocr;
                    position.nbocrfin = lesCaracts[match.Index + match.Length - 1].nbocr;
                    Utils.completePosition(position, lesCaracts);
                    position.text = position.text.Replace("?", " ");
                    resultat.Add(position);
                }
            }

            // The returned list is therefore never empty, so callers can index [0]. The
            // placeholder has text "null" and idPage 0; getNumeroPage and getMaxPage read it as 0,
            // and isSameTexteSameRegionIdRegex never matches it.
            if (resultat.Count == 0)
            {
                // Envoie un bidon a null pour éviter les NPE.
                positionMot position = new positionMot();
                position.idPage = 0;
                position.text = "null";
                resultat.Add(position);
            }

            return resultat;
        }

        /// <summary>
        /// Recupere les information de numero de page pour chaque caractere dans un texte via les regex. (utilisé en rattrapage)
        /// </summary>
        /// <param name="lesCaracts">
        /// Les caractères.
        /// </param>
        /// <param name="idPage">
        /// Id de la page.
        /// </param>
        /// <returns>
        /// Les info mot page.
        /// </returns>
        public static List<positionMot> getInfoNumPageRattrapage(OCRCaractere[] lesCaracts, int idPage)
        {
            // Same one-to-one phrase as in getInfoNumPage, so match positions index lesCaracts
            // directly.
            string phrase = string.Join(
                "",
                lesCaracts.Select(T => T.text == '?' ? ' ' : T.text).ToArray());

            List<positionMot> listeInfo = new List<positionMot>();

            // No "Page" word is needed here: a number, '/' or "sur", then a one- or two-digit
            // number that must be followed by whitespace, as in "3/12 " or "2 sur 5 ".
            MatchCollection critere = Regex.Matches(phrase, @"[0-9]+[\s]*(/|sur|SUR)+[\s]*[0-9][0-9]?[\s]+");
            // Date-like triples are collected so that part of a date is not taken for a page
            // marker.
            MatchCollection date = Regex.Matches(phrase, @"[0-9]+/[0-9]+/[0-9]+");

            foreach (Match match in critere)
            {
                bool isDate = false;
                foreach (Match d in date)
                {
                    // Example: in "1/2/3 " the pattern above can match "2/3 "; with spaces removed
                    // that is "2/3", which the date "1/2/3" contains, so the match is skipped.
                    if (d.Value.Contains(match.Value.Replace(" ", "")))
                    {
                        isDate = true;
                        break;
                    }
                }

                if (!isDate)
                {
                    string value = match.Value;
                    // "sur" becomes "/" so that one Split covers both forms. For example, "3 sur 5
                    // " gives ["3 ", " 5 "]; int.TryParse accepts the surrounding whitespace.
                    value = match.Value.Replace("sur", "/").Replace("SUR", "/");
                    // A doubled separator such as "3 // 5 " splits into "3 ", "" and " 5 "; the
                    // empty second part fails to parse, so that match is dropped.
                    string[] nombre = value.Split('/');
                    int pageNumero, maxNumber;

                    // Here the limit is "50 or less", and the page must not exceed the count. A
                    // number too long for an int is no page marker.
                    if (int.TryParse(nombre[0], out pageNumero) && int.TryParse(nombre[1], out maxNumber)
                        && pageNumero <= maxNumber && pageNumero <= 50)
                    {
                        positionMot position = new positionMot();
                        position.idPage = idPage;
                        // The stored text keeps the '/' form, so getIdRegeEx later sees "3 / 5 "
                        // rather than "3 sur 5 ".
                        position.text = value;
                        position.nbocrdebut = lesCaracts[match.Index].nbocr;
                        position.nbocrfin = lesCaracts[match.Index + match.Length - 1].nbocr;
                        Utils.completePosition(position, lesCaracts);
                        position.text = position.text.Replace("?", " ");
                        listeInfo.Add(position);
                    }
                }
            }

            // As in getInfoNumPage, the list always has at least one entry, the "null" placeholder
            // when nothing qualified.
            if (listeInfo.Count == 0)
            {
                // Envoie un bidon a null pour éviter les NPE.
                positionMot position = new positionMot();
                position.idPage = 0;
                position.text = "null";
                listeInfo.Add(position);
            }

            return listeInfo;
        }

        /// <summary>
        /// The is same texte same region.
        /// </summary>
        /// <param name="mot1">
        /// The mot 1.
        /// </param>
        /// <param name="mot2">
        /// The mot 2.
        /// </param>
        /// <param name="parColonne">
        /// The par colonne.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        internal static bool IsSameTexteSameRegion(positionMot mot1, positionMot mot2, bool parColonne = false)
        {
            // Only geometry is compared below; the texts are checked for null but are not compared
            // with each other.
            if (mot1 == null || mot1.text == null || mot2 == null || mot2.text == null)
            {
                return false;
            }

            // Each box is widened by 150 on each side and by 200 above and below. With parColonne
            // both boxes get the same vertical band (top 10, height 10), so only horizontal
            // extents decide. Example: words spanning 1000-1100 and 1400-1500 give x ranges
            // 850-1250 and 1250-1650, which only touch, and IntersectsWith returns false; a
            // horizontal gap under 300 overlaps.
            Rectangle rectangle1 = new Rectangle(mot1.left - 150, parColonne ? 10 : mot1.top - 200, mot1.right - mot1.left + 300, parColonne ? 10 : mot1.bottom - mot1.top + 400);
            Rectangle rectangle2 = new Rectangle(mot2.left - 150, parColonne ? 10 : mot2.top - 200, mot2.right - mot2.left + 300, parColonne ? 10 : mot2.bottom - mot2.top + 400);
            if (rectangle1.IntersectsWith(rectangle2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Test si les texte des mots sont les mêmes et si leur position est similaire, similaire si non identique à plus ou moin 15%.
        /// </summary>
        /// <param name="mot1">
        /// Premier mot.
        /// </param>
        /// <param name="mot2">
        /// Deuxieme mot.
        /// </param>
        /// <returns>
        /// Retourne l'egalité entre les textes ainsi que la position des 2 mots .
        /// </returns>
        public static bool isSameTexteSameRegionIdRegex(positionMot mot1, positionMot mot2)
        {
            bool retour = false;
            int ecart = 15;//Pourcentage d'ecart

            try
            {
                // Each bound is mot1's own coordinate plus or minus 15%, using integer division,
                // so the band scales with distance from the origin. Example: mot1.left = 1000
                // gives 850..1150, so mot2.left of 1120 passes and 1160 fails, whereas left = 20
                // allows only 17..23.
                int leftMaxUp = (mot1.left + (mot1.left * ecart) / 100);
                int leftMaxLow = (mot1.left - (mot1.left * ecart) / 100);
                int topMaxUp = (mot1.top + (mot1.top * ecart) / 100);
                int topMaxLow = (mot1.top - (mot1.top * ecart) / 100);
                int rightMaxUp = (mot1.right + (mot1.right * ecart) / 100);
                int rightMaxLow = (mot1.right - (mot1.right * ecart) / 100);
                int bottomMaxUp = (mot1.bottom + (mot1.bottom * ecart) / 100);
                int bottomMaxLow = (mot1.bottom - (mot1.bottom * ecart) / 100);

                int leftMot = mot2.left;
                int topMot = mot2.top;
                int rightMot = mot2.right;
                int bottomMot = mot2.bottom;

                // The texts are compared by getIdRegeEx kind, not by content: "Page 1/3" and "Page
                // 2/3" are both kind 2, so they can match if the boxes agree.
                if (ExtracteurFactures.getIdRegeEx(mot1.text) == ExtracteurFactures.getIdRegeEx(mot2.text)
                    && leftMot <= leftMaxUp && leftMot >= leftMaxLow
                    && topMot <= topMaxUp && topMot >= topMaxLow
                    && rightMot <= rightMaxUp && rightMot >= rightMaxLow
                    && bottomMot <= bottomMaxUp && bottomMot >= bottomMaxLow)
                {
                    retour = true;
                }
            }
            catch
            {
                // A null mot1 or mot2, or a null text reaching Regex.IsMatch, throws inside the
                // try and counts as no match.
                retour = false;
            }

            // Two "null" placeholders both have kind 0; this check keeps a placeholder from ever
            // matching, whatever the coordinates.
            if (mot1?.text == "null" || mot2?.text == "null")
            {
                retour = false;
            }

            return retour;
        }

        /// <summary>
        /// Retourne l'id regex via l'info.
        /// </summary>
        /// <param name="info">
        /// Information a trouver.
        /// </param>
        /// <returns>
        /// Retourne l'id regex.
        /// </returns>
        public static int getIdRegeEx(string info)
        {
            // Every pattern is tried and a later match overwrites an earlier one, so the last
            // matching pattern in this order sets the result; 0 means none matched. The patterns
            // are unanchored and can match anywhere in info.
            int idRegEx = 0;

            // Example: "Page 2/3" matches kinds 9, 8, 10 and 2 and ends as 2; "Page : 2 / 3"
            // matches 9 and 1 and ends as 1; a bare "2/3" ends as 8, and "2 / 3" as 9.
            if (Regex.IsMatch(info, "([0-9]+[\\s]*[/][\\s]*[0-9]+){1}"))
            {
                idRegEx = 9;
            }

            if (Regex.IsMatch(info, "([0-9]+[/][0-9]+){1}"))
            {
                idRegEx = 8;
            }

            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?)[\\s]*(([0-9]+)){1}"))
            {
                idRegEx = 10;
            }

            // Page [:] [0-9]+ / [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?[\\s]*[:])[\\s]*(([0-9]+[\\s]*[/][\\s]*[0-9]+)){1}"))
            {
                idRegEx = 1;
            }

            // Page [0-9]+ / [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?)[\\s]*(([0-9]+[\\s]*[/][\\s]*[0-9]+)){1}"))
            {
                idRegEx = 2;
            }

            // Page [:] [0-9]+ SUR [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?[\\s]*[:])[\\s]*(([0-9]+[\\s]*(sur|SUR)[\\s]*[0-9]+)){1}"))
            {
                idRegEx = 3;
            }

            // Page [0-9]+ SUR [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?[\\s]*)[\\s]*(([0-9]+[\\s]*(sur|SUR)[\\s]*[0-9]+)){1}"))
            {
                idRegEx = 4;
            }

            // Page [:] [0-9]+ DE [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?[\\s]*[:])[\\s]*(([0-9]+[\\s]*(de|DE)[\\s]*[0-9]+)){1}"))
            {
                idRegEx = 5;
            }

            // Page [0-9]+ DE [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?)[\\s]*(([0-9]+[\\s]*(de|DE)[\\s]*[0-9]+)){1}"))
            {
                idRegEx = 6;
            }

            // Page [n] [°] [0-9]+ [/|sur] [0-9]+
            if (Regex.IsMatch(info, "([Pp](age|AGE)[s|S]?)\\s*[nN]\\s*°\\s*(([0-9]+\\s*(/|sur|SUR)\\s*[0-9]+)){1}"))
            {
                idRegEx = 7;
            }

            // Example: "Page n° 2/3" returns 7; it also matches 9 and 8, but the n° keeps the
            // plain "Page N" patterns from matching.
            return idRegEx;
        }

        /// <summary>
        /// Retourne la valeur numérique du numéro de la page sur la facture.
        /// </summary>
        /// <param name="regExTexte">
        /// Information regex.
        /// </param>
        /// <returns>
        /// Retourne le numéro de page.
        /// </returns>
        public static int getNumeroPage(string regExTexte)
        {
            // Reads the first digit run, so "Page 2/3" gives 2. The "null" placeholder, an empty
            // string, text without digits or a number too big for an int all give 0.
            int numPage = 0;

            if (regExTexte != "" && regExTexte != "null")
            {
                if (int.TryParse(Regex.Match(regExTexte, "[0-9]+").Value, out numPage))
                {
                    return numPage;
                }
            }

            return 0;
        }

        /// <summary>
        /// Retourne le numéro max page sur la facture.
        /// </summary>
        /// <param name="regExTexte">
        /// Information regex.
        /// </param>
        /// <returns>
        /// Retourne le numéro max page.
        /// </returns>
        public static int getMaxPage(string regExTexte)
        {
            // Reads the second digit run, so "Page 2/3" and "Page 2 sur 3" give 3; "Page 2", the
            // "null" placeholder and an empty string give 0.
            int numPage = 0;

            if (regExTexte != "" && regExTexte != "null")
            {
                MatchCollection numPages = Regex.Matches(regExTexte, "[0-9]+");
                if (numPages.Count > 1 && int.TryParse(numPages[1].Value, out numPage))
                {
                    return numPage;
                }
            }

            return 0;
        }

        /// <summary>
        /// Découpe le doc OCR avec les paramètres de classification.
        /// </summary>
        /// <param name="monDoc">
        /// Document OCR à découper.
        /// </param>
        /// <returns>
        /// Retourne un tableau de documents OCR.
        /// </returns>
        public static OCRDocument[] Decoupe(OCRDocument monDoc)
        {
            // Ne pas retirer cette ligne sans avoir bien compris le fonctionnement du static logger d'BRIDATOMirf
            new BRIDATOMirf(true);

            // One Jointer per page, in the order of monDoc.pages; idDeDecoupage holds the page's
            // numeroPage and is the key every later lookup uses.
            List<Jointer> listeJointer = new List<Jointer>();
            // Groups are lists of numeroPage strings, and the first entry of a group serves as its
            // reference page.
            List<List<string>> groupePlein = new List<List<string>>();
            // Pages without a trusted siren, in page order; each one is removed as soon as it
            // joins a group.
            List<int> lesSuspicieux = new List<int>();
            // Maps each page to its siren, or to "null" for a suspicious page; Dictionary.Add
            // throws ArgumentException if two pages share a numeroPage.
            Dictionary<int, string> resultatPlus = new Dictionary<int, string>();
            // Holds only the sirens seen with a confidence over 90.
            Dictionary<int, string> resultatClasseConfiance = new Dictionary<int, string>();

            foreach (var page in monDoc.pages)
            {
                Jointer unJointer = new Jointer();
                unJointer.idDeDecoupage = page.numeroPage;

                // Three cases per page: a confidence over 90 trusts the siren; a confidence over
                // 49 trusts it only if an earlier page already gave that siren above 90; anything
                // else is suspicious and is placed later by its page marker. Because
                // resultatClasseConfiance fills as the loop advances, a moderate page that comes
                // before the first high-confidence page of its siren counts as suspicious.
                if (page.informationsFacture != null
                    && page.informationsFacture.confidenceSiren > 90)
                {
                    // Page à forte confiace en mode plus vue en premier.
                    unJointer.classe = page.informationsFacture.siren;
                    unJointer.leNumDePage = page.informationsFacture.page;
                    unJointer.classeConfidence = page.informationsFacture.confidenceSiren;
                    resultatPlus.Add(page.numeroPage, page.informationsFacture.siren);
                    resultatClasseConfiance.Add(page.numeroPage, page.informationsFacture.siren);
                    // Its page marker, so that it can be the reference page of its siren group.
                    unJointer.leMot = ExtracteurFactures.getInfoNumPage(page.caracteres, unJointer.idDeDecoupage)[0];
                    // When no "Page" marker is found, the looser fallback pattern is tried; its
                    // result may again be the "null" placeholder.
                    if (unJointer.leMot.text == "null")
                        unJointer.leMot = ExtracteurFactures.getInfoNumPageRattrapage(page.caracteres, unJointer.idDeDecoupage)[0];
                }
                else if (page.informationsFacture != null
                         && page.informationsFacture.confidenceSiren > 49
                         && resultatClasseConfiance.Any(X => X.Value != null && X.Value == page.informationsFacture.siren))
                {
                    // Pour les pages confiance modérées on regarde si la classe est déjà reconnue avec une forte confiance.
                    resultatPlus.Add(page.numeroPage, page.informationsFacture.siren);
                    // Nothing assigns leMot in this branch, which is why the grouping below checks
                    // a reference page's leMot for null before comparing.
                    unJointer.classe = page.informationsFacture.siren;
                    unJointer.leNumDePage = page.informationsFacture.page;
                    unJointer.classeConfidence = page.informationsFacture.confidenceSiren;
                }
                else
                {
                    // Page suspicieuse.
                    unJointer.classe = "null";
                    // Suspicious pages get leMot here, and so do high-confidence pages above.
                    positionMot motNumeroPage = ExtracteurFactures.getInfoNumPage(page.caracteres, unJointer.idDeDecoupage)[0];

                    if (motNumeroPage.text == "null")
                    {
                        motNumeroPage = ExtracteurFactures.getInfoNumPageRattrapage(page.caracteres, unJointer.idDeDecoupage)[0];
                    }

                    // The printed page number is the marker's first number, or 0 when only the
                    // placeholder was found.
                    unJointer.leNumDePage = ExtracteurFactures.getNumeroPage(motNumeroPage.text);
                    unJointer.leMot = motNumeroPage;
                    lesSuspicieux.Add(page.numeroPage);
                    resultatPlus.Add(page.numeroPage, "null");
                }

                unJointer.lesCaracteres = page.caracteres;
                listeJointer.Add(unJointer);
            }

            // Commence à grouper par les identifiants trouvés à forte confiance
            foreach (var matchPlus in resultatPlus.GroupBy(X => X.Value))
            {
                // Groups follow the siren values. Suspicious pages all carry "null" and are
                // filtered out, so the "null" group ends empty and is not kept. Each kept group
                // starts with its first page in resultatPlus order, and that page becomes its
                // reference page.
                List<string> resultatGroupePlein = new List<string>();
                foreach (var i in matchPlus)
                {
                    if (!lesSuspicieux.Contains(i.Key))
                    {
                        resultatGroupePlein.Add(i.Key.ToString());
                    }
                }

                if (resultatGroupePlein.Count != 0)
                {
                    groupePlein.Add(resultatGroupePlein);
                }
            }

            // Récupère les information de page pour chaque page suspicieuse.
            // Compare le bloc à chaque fois qu'un bloc suspicieux est analysé.
            for (int i = 0; i < lesSuspicieux.Count; i++)
            {
                // lesSuspicieux shrinks inside this loop, so after a page is placed, i-- makes the
                // next pass look at the page that moved into slot i. Example: with [4, 7], page 4
                // joins a group, the list becomes [7] and i returns to 0.
                Jointer leJointer = listeJointer.Find(x => x.idDeDecoupage == lesSuspicieux[i]);

                foreach (List<string> valuePleins in groupePlein)
                {
                    // The reference is the group's first entry, which is always a trusted page,
                    // because suspicious pages are only ever appended after it.
                    int idPageDeRef = System.Convert.ToInt32(valuePleins.First());
                    Jointer leJointerDuGroupe = listeJointer.Find(x => x.idDeDecoupage == idPageDeRef);

                    // A suspicious page joins the first group whose reference page has a
                    // marker of the same kind at the same place.
                    if (leJointerDuGroupe.leMot != null && isSameTexteSameRegionIdRegex(leJointer.leMot, leJointerDuGroupe.leMot))
                    {
                        valuePleins.Add(leJointer.idDeDecoupage.ToString());
                        lesSuspicieux.Remove(leJointer.idDeDecoupage);
                        i--;
                        break;
                    }
                }
            }

            //  Parcours les blocs pour essayer de grouper les pages suspicieuses à la suite les une des autres.
            for (int i = 0; i < lesSuspicieux.Count - 1; i++)
            {
                List<string> blocCourant = new List<string>();
                Jointer leDeReference = listeJointer.Find(x => x.idDeDecoupage == lesSuspicieux[i]);

                blocCourant.Add(leDeReference.idDeDecoupage.ToString());

                // A reference whose marker reads as page one of one ("1/1", "1 / 1", "1 de 1", "1
                // sur 1") starts no block and later forms its own group.
                if (leDeReference.leMot.text.Contains("1/1")
                    || leDeReference.leMot.text.Contains("1 / 1")
                    || leDeReference.leMot.text.ToLower().Contains("1 de 1")
                    || leDeReference.leMot.text.ToLower().Contains("1 sur 1"))
                {
                    continue;
                }

                // Parcours les prochaine pages pour voir si elles appartiennent au même bloc.
                for (int j = i + 1; j < lesSuspicieux.Count; j++)
                {
                    // Stoppe la recherche lorsque le bloc contient 1page, il y aura plus de chance d'erreur
                    if ((blocCourant.Count < 2 && j > i + 10) || j > i + 15)
                    {
                        // The window counts positions in the shrinking lesSuspicieux list, not
                        // page numbers: up to 10 further positions while only the reference is in
                        // the block, and up to 15 once another page has joined.
                        break;
                    }

                    Jointer pageaComparer = listeJointer.Find(x => x.idDeDecoupage == lesSuspicieux[j]);

                    // A compared page ends the search when its marker contains any '1' while the
                    // block holds only the reference (so "Page 1/3", and also "2/11", end it), or
                    // when it reads as one of one at any block size.
                    if ((pageaComparer.leMot.text.Contains("1") && blocCourant.Count < 2)
                        || pageaComparer.leMot.text.Contains("1/1")
                        || pageaComparer.leMot.text.Contains("1 / 1")
                        || pageaComparer.leMot.text.ToLower().Contains("1 de 1")
                        || pageaComparer.leMot.text.ToLower().Contains("1 sur 1"))
                    {
                        break;
                    }

                    // Every candidate is compared with the reference page's marker, never with the
                    // last page added.
                    if (isSameTexteSameRegionIdRegex(leDeReference.leMot, pageaComparer.leMot))
                    {
                        if (leDeReference.leMot.text != "null")
                        {
                            blocCourant.Add(pageaComparer.idDeDecoupage.ToString());
                            lesSuspicieux.Remove(pageaComparer.idDeDecoupage);
                            // Removing page j shifts later pages down one slot, so j-- keeps the
                            // search on the page now in slot j.
                            j--;
                        }
                    }
                }

                // A block of one is dropped, and its page stays in lesSuspicieux to become its own
                // group. A kept block also removes its reference, and i-- then examines the page
                // that took its slot.
                if (blocCourant.Count > 1)
                {
                    groupePlein.Add(blocCourant);
                    lesSuspicieux.Remove(leDeReference.idDeDecoupage);
                    i--;
                }
            }

            // Le reste des pages est rajouté tel quel.
            foreach (int valueSuspicieux in lesSuspicieux)
            {
                List<string> unePageSeul = new List<string>();
                unePageSeul.Add(valueSuspicieux.ToString());
                groupePlein.Add(unePageSeul);
            }

            // Il faut maintenant ordonner les pages dans l'ordre des blocs.
            List<List<Jointer>> blocs = new List<List<Jointer>>();
            // The strings of each group are turned back into their Jointers, matched against the
            // text of idDeDecoupage.
            for (int i = 0; i < groupePlein.Count; i++)
            {
                List<string> leGroupe = groupePlein[i];
                List<Jointer> bloc = new List<Jointer>();

                foreach (string idPage in leGroupe)
                {
                    Jointer leJointer = listeJointer.Find(x => x.idDeDecoupage.ToString() == idPage);
                    bloc.Add(leJointer);
                }

                blocs.Add(bloc);
            }

            List<List<string>> pagesParFacture = new List<List<string>>();
            List<string> blocOrdonne = new List<string>();
            foreach (List<Jointer> unBloc in blocs)
            {
                blocOrdonne = new List<string>();
                List<Jointer> bloc = unBloc;
                Jointer maRef;
                if (bloc.Count == 1)
                {
                    blocOrdonne.Add(bloc[0].idDeDecoupage.ToString());
                    pagesParFacture.Add(blocOrdonne);
                }
                else
                {
                    // nombreDePages tracks how many pages are still in bloc; each path below
                    // decrements it once per page it places, so the while loop ends when bloc is
                    // used up.
                    int nombreDePages = bloc.Count;
                    // Sorting by printed number and then by page puts, among several pages
                    // numbered 1, the lowest page first.
                    bloc = bloc.OrderBy(X => X.leNumDePage).ThenBy(X => X.idDeDecoupage).ToList();

                    while (nombreDePages > 0)
                    {
                        blocOrdonne = new List<string>();
                        // A run starts at a page numbered 1 and follows the numbers 2, 3 and so on
                        // for as long as the next number is present in bloc.
                        maRef = bloc.Where(X => X.leNumDePage == 1).FirstOrDefault();

                        // Without a page numbered 1 the remaining pages cannot be ordered, so each
                        // becomes its own document, which also brings nombreDePages to 0.
                        if (maRef == null || maRef.leNumDePage == 0)
                        {
                            foreach (Jointer jointer in bloc)
                            {
                                blocOrdonne = new List<string>();
                                blocOrdonne.Add(jointer.idDeDecoupage.ToString());
                                pagesParFacture.Add(blocOrdonne);
                                nombreDePages--;
                            }
                        }
                        else
                        {
                            // Attention !!!! on ne met pas la page 3 avant la page 2 !!!
                            while (bloc.Any(X => X.leNumDePage == maRef.leNumDePage + 1))
                            {
                                blocOrdonne.Add(maRef.idDeDecoupage.ToString());
                                bloc.Remove(maRef);
                                nombreDePages--;
                                // First() cannot fail here, since the loop condition has just
                                // found a page with this number.
                                maRef = bloc.Where(X => X.leNumDePage == maRef.leNumDePage + 1).First();
                            }

                            // The run's last page is added after the loop. Example: printed
                            // numbers 1, 1, 2, 3 on pages 5, 9, 6, 7 sort as 5, 9, 6, 7; the first
                            // pass gives document 5, 6, 7, and the second finds page 9 numbered 1
                            // with no 2 left and gives document 9. Numbers 1 and 3 give two
                            // documents, since 3 is never reached from 1.
                            blocOrdonne.Add(maRef.idDeDecoupage.ToString());

                            bloc.Remove(maRef);
                            pagesParFacture.Add(blocOrdonne);
                            nombreDePages--;
                        }
                    }
                }
            }

            pagesParFacture = pagesParFacture.Distinct().ToList();

            // Retourne le tableau de liste formées.
            List<OCRDocument> listeDocs = new List<OCRDocument>();
            foreach (List<string> liste in pagesParFacture)
            {
                OCRDocument unDoc = new OCRDocument();
                List<OCRPage> lesPages = new List<OCRPage>();

                for (int i = 0; i < liste.Count; i++)
                {
                    // Pages are looked up by numeroPage, the same key the groups hold.
                    List<OCRPage> listeOCRPage = monDoc.pages.ToList();
                    OCRPage pageDeLaFacture = listeOCRPage.Find(X => X.numeroPage == System.Convert.ToInt32(liste[i]));

                    if (pageDeLaFacture.informationsFacture == null)
                    {
                        pageDeLaFacture.informationsFacture = new Classfication();
                    }

                    // The page records the leNumDePage used for ordering; a missing
                    // informationsFacture is created first so that this value can be written.
                    pageDeLaFacture.informationsFacture.page = listeJointer.Where(x => x.idDeDecoupage == pageDeLaFacture.numeroPage).Select(x => x.leNumDePage).FirstOrDefault();

                    lesPages.Add(pageDeLaFacture);
                }

                unDoc.pages = lesPages.ToArray();
                unDoc.file = monDoc.file;
                listeDocs.Add(unDoc);
            }

            // Documents come out in the order of their first page's numeroPage.
            listeDocs = listeDocs.OrderBy(X => X.pages[0].numeroPage).ToList();

            return listeDocs.ToArray();
        }

        /// <summary>
        /// Découpe le document analysé pour les nouvelles factures.
        /// </summary>
        /// <param name="documentAnalyse">
        /// Document analysé.
        /// </param>
        /// <param name="regroupementAggressif">
        /// Drapeau indiquant le mode de regroupement agressif des pages.
        /// </param>
        /// <param name="regroupementTresAggressif">
        /// Drapeau indiquant le mode de regroupement très agressif des pages.
        /// Ce mode prime sur le mode agressif, puisqu'il fait les deux.
        /// </param>
        /// <returns>
        /// Retourne un tableau de documents analysés.
        /// </returns>
        public static DocumentAnalyse[] DecoupeDocumentAnalyse(DocumentAnalyse documentAnalyse, bool regroupementAggressif = false, bool regroupementTresAggressif = false)
        {
            try
            {
                List<DocumentAnalyse> listeDocs = new List<DocumentAnalyse>();
                // This is the input's own list, not a copy, so each Remove below also takes the
                // page out of documentAnalyse.pagesAnalysees.
                var listeDesPagesAnalyseesSuspicieuses = documentAnalyse.pagesAnalysees;

                // Stage 1 groups multi-page pages (pageMax other than 1) by their Piece text,
                // keeping only the letters and digits of the Utils.SansAccent result, upper-cased;
                // only keys shared by two or more pages form groups.
                var regroupementIdRegex =
                    from
                        pageAnalysee in listeDesPagesAnalyseesSuspicieuses
                    where
                        pageAnalysee.facture?.Piece != null && !string.IsNullOrEmpty(pageAnalysee.facture.Piece.text) &&
                        pageAnalysee.pageMax != 1
                    group
                        pageAnalysee by new string(Utils.SansAccent(pageAnalysee.facture.Piece.text).Where(x => Char.IsLetterOrDigit(x)).ToArray()).ToUpper()
                    into
                        groupe
                    where groupe.Count() > 1
                    select groupe;

                // GroupBy reads the whole source list when this foreach starts, so removing pages
                // from that list inside the loop does not disturb the enumeration.
                foreach (IGrouping<string, PageAnalysee> item in regroupementIdRegex)
                {
                    DocumentAnalyse unDoc = new DocumentAnalyse();
                    foreach (PageAnalysee unePage in item)
                    {
                        // A page with a positive printed number joins only if no page in the
                        // document has that number yet; numbers of 0 or less are always accepted.
                        // Example: two pages both numbered 2 give a document of one page, which is
                        // then dropped, and both pages stay in the working list.
                        if (unePage.ocrPage.numeroPage <= 0 || !unDoc.pagesAnalysees.Any(T => T.ocrPage.numeroPage == unePage.ocrPage.numeroPage))
                        {
                            unDoc.pagesAnalysees.Add(unePage);
                        }
                    }

                    if (unDoc.pagesAnalysees.Count >= 2)
                    {
                        foreach (PageAnalysee pageT in unDoc.pagesAnalysees)
                        {
                            listeDesPagesAnalyseesSuspicieuses.Remove(pageT);
                        }

                        unDoc.isRegroupe = true;
                        listeDocs.Add(unDoc);
                    }
                }

                // Runs only when regroupementAggressif is set and regroupementTresAggressif is
                // not; with both set, only the very aggressive block further down runs.
                if (!regroupementTresAggressif && regroupementAggressif)
                {
                    foreach (DocumentAnalyse unDoc in listeDocs)
                    {
                        //// Sert uniquement pour cette boucle là.
                        //// Parfois une page fait partie de plusieurs autres, donc on passe en revue plus de 2 fois afin de remplir tout les docs.

                        for (int j = 0; j < unDoc.pagesAnalysees.Count; j++)
                        {
                            // The loop bound is read again on every pass, so pages added to unDoc
                            // below become starting points themselves later; pages with pageMax 1
                            // never start a search.
                            if (unDoc.pagesAnalysees[j].pageMax == 1)
                            {
                                continue;
                            }

                            PageAnalysee pageSuspicieuse = null;
                            int pageId = unDoc.pagesAnalysees[j].idPage;
                            int numeroPage = unDoc.pagesAnalysees[j].ocrPage.numeroPage;
                            // i takes the values -1 and then +1, which means the previous page and
                            // then the next one in scan order. After a match, i -= 2 cancels the
                            // loop step, so the search continues in the same direction from the
                            // page just added; the forward search starts from page j again.
                            for (int i = -1; i < 2; i += 2)
                            {
                                pageSuspicieuse = null;
                                if (i == 1 && pageId < unDoc.pagesAnalysees[j].idPage)
                                {
                                    pageId = unDoc.pagesAnalysees[j].idPage;
                                    numeroPage = unDoc.pagesAnalysees[j].ocrPage.numeroPage;
                                }

                                // Neighbours are found by idPage, the scan position, and pages
                                // with pageMax 1 are never pulled in.
                                pageSuspicieuse = listeDesPagesAnalyseesSuspicieuses.Where(T => T.idPage == pageId + i && T.pageMax != 1).FirstOrDefault();
                                if (pageSuspicieuse != null)
                                {
                                    // Joining by marker needs the same page count, a printed
                                    // number exactly one step further in the search direction, no
                                    // page with that number in the document yet, and a marker of
                                    // the same kind at about the same place as page j's. Example:
                                    // from scan page 5 printed 3, scan page 4 must be printed 2
                                    // and scan page 6 printed 4.
                                    if (unDoc.pagesAnalysees[j].motInformationNumeroPage != null
                                        && pageSuspicieuse.motInformationNumeroPage != null
                                        && pageSuspicieuse.pageMax == unDoc.pagesAnalysees[j].pageMax
                                        && numeroPage + i == pageSuspicieuse.ocrPage.numeroPage
                                        && !unDoc.pagesAnalysees.Any(T => T.ocrPage.numeroPage == pageSuspicieuse.ocrPage.numeroPage)
                                        && isSameTexteSameRegionIdRegex(unDoc.pagesAnalysees[j].motInformationNumeroPage, pageSuspicieuse.motInformationNumeroPage))
                                    {
                                        unDoc.pagesAnalysees.Add(pageSuspicieuse);
                                        listeDesPagesAnalyseesSuspicieuses.Remove(pageSuspicieuse);
                                        pageId = pageSuspicieuse.idPage;
                                        numeroPage = pageSuspicieuse.ocrPage.numeroPage;
                                        i -= 2;
                                    }
                                    else if (!string.IsNullOrWhiteSpace(pageSuspicieuse.facture?.Piece?.text))
                                    {
                                        if (!string.IsNullOrWhiteSpace(unDoc.pagesAnalysees[j].facture?.Piece?.text)
                                            && pageSuspicieuse.facture.Piece.text.Equals(unDoc.pagesAnalysees[j].facture.Piece.text))
                                        {
                                            unDoc.pagesAnalysees.Add(pageSuspicieuse);
                                            listeDesPagesAnalyseesSuspicieuses.Remove(pageSuspicieuse);
                                            pageId = pageSuspicieuse.idPage;
                                            numeroPage = pageSuspicieuse.ocrPage.numeroPage;
                                            i -= 2;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //// Pour chaque page pas affecté lors des itérations précedentes, on regarde si des pages tout proches dans le document peuvent correspondre
                    int idPage;
                    int pageNb;
                    PageAnalysee pageSuivante;
                    // The last remaining page has no next page, so it starts no chain.
                    for (int j = 0; j < listeDesPagesAnalyseesSuspicieuses.Count - 1; j++)
                    {
                        PageAnalysee pageSuspicieuse = listeDesPagesAnalyseesSuspicieuses[j];
                        if (pageSuspicieuse.pageMax == 1)
                        {
                            continue;
                        }

                        // idPage and pageNb follow the last page added, so each step looks at the
                        // next scan page, while the marker, page count and Piece checks still
                        // compare with the starting page.
                        idPage = pageSuspicieuse.idPage;
                        pageNb = pageSuspicieuse.ocrPage.numeroPage;

                        pageSuivante = null;
                        DocumentAnalyse docChaine = new DocumentAnalyse();
                        // Only the page right after the last one in scan order is considered, and
                        // the chain stops at the first page that passes neither test.
                        while ((pageSuivante = listeDesPagesAnalyseesSuspicieuses.Where(T => T.idPage == idPage + 1 && T.pageMax != 1).FirstOrDefault()) != null)
                        {
                            if (pageSuspicieuse.motInformationNumeroPage != null
                                && pageSuivante.motInformationNumeroPage != null
                                && pageSuivante.pageMax == pageSuspicieuse.pageMax
                                && pageNb + 1 == pageSuivante.ocrPage.numeroPage
                                && !docChaine.pagesAnalysees.Any(T => T.ocrPage.numeroPage == pageSuivante.ocrPage.numeroPage)
                                && isSameTexteSameRegionIdRegex(pageSuspicieuse.motInformationNumeroPage, pageSuivante.motInformationNumeroPage))
                            {
                                docChaine.pagesAnalysees.Add(pageSuivante);
                                listeDesPagesAnalyseesSuspicieuses.Remove(pageSuivante);
                                idPage = pageSuivante.idPage;
                                pageNb = pageSuivante.ocrPage.numeroPage;
                            }
                            else if (!string.IsNullOrWhiteSpace(pageSuspicieuse?.facture?.Piece?.text)
                                     && !string.IsNullOrWhiteSpace(pageSuivante.facture?.Piece?.text)
                                     && pageSuivante.facture.Piece.text.Equals(pageSuspicieuse.facture.Piece.text))
                            {
                                docChaine.pagesAnalysees.Add(pageSuivante);
                                listeDesPagesAnalyseesSuspicieuses.Remove(pageSuivante);
                                idPage = pageSuivante.idPage;
                                pageNb = pageSuivante.ocrPage.numeroPage;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // The starting page is added last, after its successors, and the final
                        // sort puts it in place; removing it shifts the list, so j-- examines the
                        // page now in slot j.
                        if (docChaine.pagesAnalysees.Count > 0)
                        {
                            docChaine.pagesAnalysees.Add(pageSuspicieuse);
                            listeDesPagesAnalyseesSuspicieuses.Remove(pageSuspicieuse);
                            j--;
                            docChaine.isRegroupe = true;
                            listeDocs.Add(docChaine);
                        }
                    }
                }

                // Very aggressive mode lets remaining pages join any document from stage 1 without
                // being next to it in scan order.
                if (regroupementTresAggressif)
                {
                    foreach (DocumentAnalyse unDoc in listeDocs)
                    {
                        //// Sert uniquement pour cette boucle là.
                        //// Parfois une page fait partie de plusieurs autres, donc on passe en revue plus de 2 fois afin de remplir tout les docs.
                        for (int i = listeDesPagesAnalyseesSuspicieuses.Count - 1; i >= 0; i--)
                        {
                            // Voir si on ajoute la page
                            if (listeDesPagesAnalyseesSuspicieuses[i].motInformationNumeroPage != null
                                && unDoc.pagesAnalysees[0].motInformationNumeroPage != null
                                && listeDesPagesAnalyseesSuspicieuses[i].pageMax == unDoc.pagesAnalysees[0].pageMax
                                && listeDesPagesAnalyseesSuspicieuses[i].ocrPage.numeroPage != unDoc.pagesAnalysees[0].ocrPage.numeroPage
                                && !unDoc.pagesAnalysees.Any(T => T.ocrPage.numeroPage == listeDesPagesAnalyseesSuspicieuses[i].ocrPage.numeroPage)
                                && isSameTexteSameRegionIdRegex(unDoc.pagesAnalysees[0].motInformationNumeroPage, listeDesPagesAnalyseesSuspicieuses[i].motInformationNumeroPage))
                            {
                                // Candidates are compared only with the document's first page:
                                // same page count, a printed number different from that page's and
                                // new to the document, and a marker of the same kind and place.
                                // The scan runs from the end of the list, so removing slot i
                                // leaves the slots still to visit unchanged.
                                unDoc.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[i]);
                                listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[i]);
                            }
                            else if (!string.IsNullOrWhiteSpace(listeDesPagesAnalyseesSuspicieuses[i].facture?.Piece?.text))
                            {
                                // Failing that, an identical Piece text on the first page and on
                                // the candidate is enough.
                                if (!string.IsNullOrWhiteSpace(unDoc.pagesAnalysees[0].facture?.Piece?.text)
                                    && listeDesPagesAnalyseesSuspicieuses[i].facture.Piece.text.Equals(unDoc.pagesAnalysees[0].facture.Piece.text))
                                {
                                    unDoc.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[i]);
                                    listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[i]);
                                }
                            }
                        }
                    }

                    // Il existe des factures d'une seule page, nous cherchons si d'autres pages peuvent s'y rattacher
                    for (int i = 0; i < listeDesPagesAnalyseesSuspicieuses.Count; i++)
                    {
                        // Remaining pages are paired with each other: page i collects every other
                        // page that matches it by marker or by identical Piece text, scanning j
                        // from the end, and then joins the group itself.
                        DocumentAnalyse docRegroupe = new DocumentAnalyse();
                        // Voir si on ajoute la page
                        for (int j = listeDesPagesAnalyseesSuspicieuses.Count - 1; j >= 0; j--)
                        {
                            if (listeDesPagesAnalyseesSuspicieuses[i].idPage != listeDesPagesAnalyseesSuspicieuses[j].idPage
                                && listeDesPagesAnalyseesSuspicieuses[i].motInformationNumeroPage != null
                                && listeDesPagesAnalyseesSuspicieuses[j].motInformationNumeroPage != null
                                && listeDesPagesAnalyseesSuspicieuses[i].pageMax == listeDesPagesAnalyseesSuspicieuses[j].pageMax
                                && listeDesPagesAnalyseesSuspicieuses[i].ocrPage.numeroPage != listeDesPagesAnalyseesSuspicieuses[j].ocrPage.numeroPage
                                && !docRegroupe.pagesAnalysees.Any(T => T.ocrPage.numeroPage == listeDesPagesAnalyseesSuspicieuses[j].ocrPage.numeroPage)
                                && isSameTexteSameRegionIdRegex(listeDesPagesAnalyseesSuspicieuses[j].motInformationNumeroPage, listeDesPagesAnalyseesSuspicieuses[i].motInformationNumeroPage))
                            {
                                docRegroupe.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[j]);
                                listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[j]);
                                // A page removed below i moves page i down one slot.
                                if (j < i) i--;
                            }
                            else if (listeDesPagesAnalyseesSuspicieuses[i].idPage != listeDesPagesAnalyseesSuspicieuses[j].idPage
                                     && !string.IsNullOrWhiteSpace(listeDesPagesAnalyseesSuspicieuses[i].facture?.Piece?.text))
                            {
                                if (!string.IsNullOrWhiteSpace(listeDesPagesAnalyseesSuspicieuses[j].facture?.Piece?.text)
                                    && listeDesPagesAnalyseesSuspicieuses[i].facture.Piece.text.Equals(listeDesPagesAnalyseesSuspicieuses[j].facture.Piece.text))
                                {
                                    docRegroupe.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[j]);
                                    listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[j]);
                                    if (j < i) i--;
                                }
                            }
                        }

                        if (docRegroupe.pagesAnalysees.Count > 0)
                        {
                            // Page i is added after the pages it collected; the final sort decides
                            // the order.
                            docRegroupe.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[i]);
                            listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[i]);
                            docRegroupe.isRegroupe = true;
                            listeDocs.Add(docRegroupe);
                            // Page i was removed, so the page now in slot i is examined next.
                            i--;
                        }
                    }
                }

                // Les pages qui ne sont affectés à aucun document on créer un nouvau document avec ces pages.
                foreach (PageAnalysee page in listeDesPagesAnalyseesSuspicieuses)
                {
                    DocumentAnalyse doc = new DocumentAnalyse();
                    // A leftover page still counts as grouped when it declares a single page
                    // (pageMax 1) and carries a Piece text.
                    doc.isRegroupe = page.pageMax == 1 && !string.IsNullOrEmpty(page.facture?.Piece?.text);
                    doc.pagesAnalysees.Add(page);
                    listeDocs.Add(doc);
                }

                foreach (DocumentAnalyse docT in listeDocs)
                {
                    // A document whose pages all have markers is put in printed-number order; if
                    // any page lacks one, scan order (idPage) is used instead.
                    if (docT.pagesAnalysees.All(X => X.motInformationNumeroPage != null))
                    {
                        docT.pagesAnalysees = docT.pagesAnalysees.OrderBy(T => T.ocrPage.numeroPage).ToList();
                    }
                    else
                    {
                        docT.pagesAnalysees = docT.pagesAnalysees.OrderBy(T => T.idPage).ToList();
                    }
                }

                return listeDocs.ToArray();
            }
            catch (Exception e)
            {
                // Any failure surfaces as a BRIDATOException that carries only the original
                // message text.
                throw new BRIDATOException(e.Message);
            }
        }

        /// <summary>
        /// Découpe le document analysé pour les nouvelles factures basé sur une polonderation des critères.
        /// </summary>
        /// <param name="documentAnalyse">
        /// Document analysé.
        /// </param>
        /// <param name="regroupementAggressif">
        /// Drapeau indiquant le mode de regroupement agressif des pages.
        /// </param>
        /// <param name="regroupementTresAggressif">
        /// Drapeau indiquant le mode de regroupement très agressif des pages.
        /// Ce mode prime sur le mode agressif, puisqu'il fait les deux.
        /// </param>
        /// <returns>
        /// Retourne un tableau de documents analysés.
        /// </returns>
        public static DocumentAnalyse[] DecoupeDocumentAnalysePonderation(DocumentAnalyse documentAnalyse, bool regroupementAggressif = false, bool regroupementTresAggressif = false)
        {
            try
            {
                List<DocumentAnalyse> listeDocs = new List<DocumentAnalyse>();
                // A new list of multi-page candidates (pageMax not 1, which includes 0), so
                // removals leave documentAnalyse.pagesAnalysees untouched; single-page ones wait
                // in listeDesDocs1Page and each becomes its own document at the end.
                List<PageAnalysee> listeDesPagesAnalyseesSuspicieuses = documentAnalyse.pagesAnalysees.Where(X => X.pageMax != 1).ToList();
                List<PageAnalysee> listeDesDocs1Page = documentAnalyse.pagesAnalysees.Where(X => X.pageMax == 1).ToList();

                // Stage 1 groups pages first by tiers.compte and then, within each account, by
                // exact Piece text, keeping Piece texts shared by at least two pages.
                var regroupementPieceId =
                    from
                        pageAnalysee in listeDesPagesAnalyseesSuspicieuses
                    where
                        pageAnalysee.facture?.tiers != null
                    group
                        pageAnalysee by pageAnalysee.facture.tiers.compte;

                foreach (IGrouping<string, PageAnalysee> item in regroupementPieceId)
                {
                    IEnumerable<IGrouping<string, PageAnalysee>> regroupementIdRegexItem =
                        from
                            pageAnalysee in item
                        where
                            pageAnalysee.facture != null && pageAnalysee.facture.Piece != null && !string.IsNullOrEmpty(pageAnalysee.facture.Piece.text)
                        group
                            pageAnalysee by pageAnalysee.facture.Piece.text
                        into
                            groupe
                        where groupe.Count() > 1
                        select groupe;

                    foreach (IGrouping<string, PageAnalysee> itemId in regroupementIdRegexItem)
                    {
                        List<PageAnalysee> itemTriee = itemId.ToList();
                        DocumentAnalyse unDoc = new DocumentAnalyse();
                        foreach (PageAnalysee unePage in itemTriee)
                        {
                            // The first page is taken as is; each later page needs its Piece box
                            // in the same column as the first page's (IsSameTexteSameRegion with
                            // parColonne), so a page whose Piece text sits elsewhere stays a
                            // candidate.
                            if (unDoc.pagesAnalysees.Count <= 0 || IsSameTexteSameRegion(unDoc.pagesAnalysees[0].facture.Piece, unePage.facture.Piece, true))
                            {
                                unDoc.pagesAnalysees.Add(unePage);
                                listeDesPagesAnalyseesSuspicieuses.Remove(unePage);
                            }
                        }

                        // The document is kept even when only its first page passed, so a document
                        // from this stage may hold a single page.
                        listeDocs.Add(unDoc);
                    }
                }

                // Runs whenever regroupementAggressif is set, whatever the value of
                // regroupementTresAggressif.
                if (regroupementAggressif)
                {
                    foreach (DocumentAnalyse unDoc in listeDocs)
                    {
                        // Sert uniquement pour cette boucle là.
                        // Parfois une page fait partie de plusieurs autres, donc on passe en revue plus de 2 fois afin de remplir tout les docs.
                        for (int i = listeDesPagesAnalyseesSuspicieuses.Count - 1; i >= 0; i--)
                        {
                            // Voir si on ajoute la page.
                            int critPoids = 0;

                            // Each candidate is scored against the document: 50 for the same Piece
                            // text as its first page, 50 for a tiers matching the first page's and
                            // every non-null one, 10 when its marker matches every page's in kind
                            // and place with no shared printed number, and 10 more for a known
                            // page count equal to all of theirs.
                            if (unDoc.pagesAnalysees[0].facture.Piece != null
                                && listeDesPagesAnalyseesSuspicieuses[i].facture?.Piece != null
                                && unDoc.pagesAnalysees[0].facture.Piece.text == listeDesPagesAnalyseesSuspicieuses[i].facture.Piece.text)
                            {
                                critPoids = critPoids + 50;
                            }

                            // The candidate's tiers is compared with == against each page's, so a
                            // candidate without a tiers fails this test whenever the first page
                            // has one.
                            if (unDoc.pagesAnalysees[0].facture.tiers != null
                                && unDoc.pagesAnalysees.TrueForAll(X => X.facture.tiers == null || X.facture.tiers == listeDesPagesAnalyseesSuspicieuses[i].facture?.tiers))
                            {
                                critPoids = critPoids + 50;
                            }

                            if (unDoc.pagesAnalysees.TrueForAll(X => isSameTexteSameRegionIdRegex(X.motInformationNumeroPage, listeDesPagesAnalyseesSuspicieuses[i].motInformationNumeroPage))
                                && unDoc.pagesAnalysees.TrueForAll(X => X.ocrPage.numeroPage != listeDesPagesAnalyseesSuspicieuses[i].ocrPage.numeroPage))
                            {
                                critPoids = critPoids + 10;

                                if (listeDesPagesAnalyseesSuspicieuses[i].pageMax != 0 && unDoc.pagesAnalysees.TrueForAll(X => X.pageMax == listeDesPagesAnalyseesSuspicieuses[i].pageMax))
                                {
                                    critPoids = critPoids + 10;
                                }
                            }

                            // Scoring over 50 needs one 50-point criterion plus something else:
                            // Piece and tiers give 100, Piece and marker 60, tiers with marker and
                            // page count 70, while the marker criteria alone reach only 20.
                            if (critPoids > 50)
                            {
                                unDoc.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[i]);
                                // The scan runs from the end, so removing slot i does not disturb
                                // the slots still to visit.
                                listeDesPagesAnalyseesSuspicieuses.Remove(listeDesPagesAnalyseesSuspicieuses[i]);
                            }
                        }
                    }
                }

                // Il existe des factures d'une seule page,
                // nous cherchons si d'autres pages peuvent s'y rattacher.
                if (regroupementTresAggressif)
                {
                    // NbPagesRestantes mirrors the list's count and drops with each removal; page
                    // i opens a candidate group, and the last page opens none since no page
                    // follows it.
                    for (int i = 0, NbPagesRestantes = listeDesPagesAnalyseesSuspicieuses.Count; i < NbPagesRestantes - 1; i++)
                    {
                        DocumentAnalyse docRegroupe = new DocumentAnalyse();
                        docRegroupe.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[i]);

                        // Voir si on ajoute la page.
                        for (int j = i + 1; j < NbPagesRestantes; j++)
                        {
                            int critPoids = 0;
                            // The scores are the same as above but against the group being built:
                            // Piece text against page i, the tiers test only for a candidate that
                            // has one, and the marker criteria against every page collected so
                            // far. A candidate with a tiers therefore matches a group whose pages
                            // have none.
                            if (listeDesPagesAnalyseesSuspicieuses[j].facture?.Piece != null
                                && listeDesPagesAnalyseesSuspicieuses[i].facture?.Piece != null
                                && listeDesPagesAnalyseesSuspicieuses[j].facture.Piece.text == listeDesPagesAnalyseesSuspicieuses[i].facture.Piece.text)
                            {
                                critPoids = critPoids + 50;
                            }

                            if (listeDesPagesAnalyseesSuspicieuses[j].facture?.tiers != null
                                && docRegroupe.pagesAnalysees.TrueForAll(X => X.facture?.tiers == null || X.facture.tiers == listeDesPagesAnalyseesSuspicieuses[j].facture.tiers))
                            {
                                critPoids = critPoids + 50;
                            }

                            if (docRegroupe.pagesAnalysees.TrueForAll(X => isSameTexteSameRegionIdRegex(X.motInformationNumeroPage, listeDesPagesAnalyseesSuspicieuses[j].motInformationNumeroPage))
                                && docRegroupe.pagesAnalysees.TrueForAll(X => X.ocrPage.numeroPage != listeDesPagesAnalyseesSuspicieuses[j].ocrPage.numeroPage))
                            {
                                critPoids = critPoids + 10;

                                if (listeDesPagesAnalyseesSuspicieuses[j].pageMax != 0 && docRegroupe.pagesAnalysees.TrueForAll(X => X.pageMax == listeDesPagesAnalyseesSuspicieuses[j].pageMax))
                                {
                                    critPoids = critPoids + 10;
                                }
                            }

                            if (critPoids > 50)
                            {
                                // Collected pages stay in the list until the scan ends, since j
                                // only moves forward, and are removed together afterwards.
                                docRegroupe.pagesAnalysees.Add(listeDesPagesAnalyseesSuspicieuses[j]);
                            }
                        }

                        // A group of one, page i alone, is discarded, and the page remains a
                        // candidate.
                        if (docRegroupe.pagesAnalysees.Count > 1)
                        {
                            listeDocs.Add(docRegroupe);
                            foreach (PageAnalysee page in docRegroupe.pagesAnalysees)
                            {
                                listeDesPagesAnalyseesSuspicieuses.Remove(page);
                                NbPagesRestantes--;
                            }
                            // Page i was removed, so the page now in slot i is a start too.
                            i--;
                        }
                    }
                }

                // Les pages qui ne sont affectés à aucun document on créer un nouvau document avec ces pages.
                foreach (PageAnalysee page in listeDesPagesAnalyseesSuspicieuses)
                {
                    DocumentAnalyse doc = new DocumentAnalyse();
                    doc.pagesAnalysees.Add(page);
                    listeDocs.Add(doc);
                }

                foreach (PageAnalysee page in listeDesDocs1Page)
                {
                    DocumentAnalyse doc = new DocumentAnalyse();
                    doc.pagesAnalysees.Add(page);
                    listeDocs.Add(doc);
                }

                foreach (DocumentAnalyse docT in listeDocs)
                {
                    // A marker with nbocrdebut 0 counts as unlocated here, and the document then
                    // falls back to scan order.
                    if (docT.pagesAnalysees.All(T => T.motInformationNumeroPage != null && T.motInformationNumeroPage.nbocrdebut != 0))
                    {
                        docT.pagesAnalysees = docT.pagesAnalysees.OrderBy(T => T.ocrPage.numeroPage).ToList();
                    }
                    else
                    {
                        docT.pagesAnalysees = docT.pagesAnalysees.OrderBy(T => T.idPage).ToList();
                    }
                }

                return listeDocs.ToArray();
            }
            catch (Exception e)
            {
                throw new BRIDATOException(e.Message);
            }
        }

        /// <summary>
        /// Retourne les page analysées pour un document ocr.
        /// </summary>
        /// <param name="mirf">
        /// L'instance mirf.
        /// </param>
        /// <param name="ocrDocument">
        /// Le document OCR.
        /// </param>
        /// <returns>
        /// Les positions des info de pages.
        /// </returns>
        public static DocumentAnalyse getDocumentAnalye(BRIDATOMirf mirf, OCRDocument ocrDocument)
        {
            try
            {
                DocumentAnalyse doc = new DocumentAnalyse();
                // cptPage numbers pages 1, 2, 3 and so on in scan order; the splitters use this
                // idPage for adjacency, while numeroPage is replaced by the printed number.
                int cptPage = 1;

                foreach (OCRPage unePage in ocrDocument.pages)
                {
                    OCRDocument document = new OCRDocument();
                    // Each page is analysed alone, inside a one-page document.
                    document.ajoutePage(unePage);

                    mirf.AnalyseMir(document);
                    // GetMotPageInfo and getInfoFacture take no page argument, so they are read
                    // right after AnalyseMir for this page and before the next page is analysed.
                    PositionMotPage positionMotPage = mirf.GetMotPageInfo();

                    PageAnalysee page = new PageAnalysee();
                    page.ocrPage = document.pages[0];
                    page.facture = mirf.getInfoFacture(true);
                    page.idPage = cptPage;
                    // numeroPage now holds the printed number from the page marker (noPage), which
                    // the splitters compare for consecutive pages.
                    page.ocrPage.numeroPage = positionMotPage.noPage;
                    page.motInformationNumeroPage = positionMotPage;
                    // pageMax is the printed page count; a value of 1 marks a single-page piece
                    // for the splitters.
                    page.pageMax = positionMotPage.nbPagesMax;

                    doc.pagesAnalysees.Add(page);
                    cptPage++;
                }

                return doc;
            }
            catch (Exception e)
            {
                // Any failure surfaces as a BRIDATOException carrying only the original message
                // text.
                throw new BRIDATOException(e.Message);
            }
        }
    }
}
