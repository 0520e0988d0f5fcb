/*
 * Collects candidate amounts for the current page into the shared Data sets: total with tax (TTC),
 * before tax (HT) and tax (TVA), plus every amount on the page in Data.Chiffres. For each type,
 * Analyser first searches next to the configured keywords through RecoMontant. RecoMontant reads
 * to the right of or below each keyword hit through RecoMontantParLigne. Analyser then reads the
 * zones stored on Analyseur.tiersencours. Reads below a keyword go through GetMontantComplet,
 * which widens a partial hit into a full number. Results are merged with UnionWith, so repeated
 * runs add to the same sets.
 */
using static MIRF.BRIDATOMirf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MIRF.Mirf.Modules
{
    internal class ModuleMontant : Module
    {
        public ModuleMontant(Analyseur analyseur) : base(analyseur)
        { }

        /// <summary>
        /// Runs the keyword search, then the tiersencours zones, for TTC, HT and TVA in that order.
        /// modeEuro reaches only the zone reads and the whole-page read, because the keyword path
        /// always calls Analyseur.RecoMontant with false.
        /// </summary>
        public void Analyser(bool modeEuro = false)
        {
            if (Configuration.MotsTTC != null)
                Data.TTC.UnionWith(RecoMontant(Configuration.MotsTTC, typeMontantRecherche.TTC));
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.TTC != null)
            {
                var posTexteTTC = Analyseur.GetTexte(Analyseur.tiersencours.TTC);
                if (posTexteTTC != null)
                {
                    // The page id of the zone text is set to the current page, so the amounts
                    // found are tied to the page now being analysed.
                    posTexteTTC.idPage = Analyseur.IdPageEnCour;
                    Data.TTC.UnionWith(Analyseur.RecoMontant(posTexteTTC.caracteres, false, false, modeEuro));
                }
            }

            if (Configuration.MotsHT != null)
                Data.HT.UnionWith(RecoMontant(Configuration.MotsHT, typeMontantRecherche.HT));
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.HT != null)
            {
                // With exactly one HT zone, the second RecoMontant argument is false. With several
                // zones it comes from IsTauxZeroAutorise, so that setting affects only the
                // multi-zone case.
                if (Analyseur.tiersencours.HT.Count == 1)
                {
                    var posTexteHT = Analyseur.GetTexte(Analyseur.tiersencours.HT[0].Zone);
                    if (posTexteHT != null)
                    {
                        posTexteHT.idPage = Analyseur.IdPageEnCour;
                        Data.HT.UnionWith(Analyseur.RecoMontant(posTexteHT.caracteres, false, false, modeEuro));
                    }
                }
                else
                {
                    foreach (var v in Analyseur.tiersencours.HT)
                    {
                        var posTexteHT = Analyseur.GetTexte(v.Zone);
                        if (posTexteHT != null)
                        {
                            posTexteHT.idPage = Analyseur.IdPageEnCour;
                            Data.HT.UnionWith(Analyseur.RecoMontant(posTexteHT.caracteres, Analyseur.IsTauxZeroAutorise(), false, modeEuro));
                        }
                    }
                }
            }

            if (Configuration.MotsTVA != null)
                Data.TVA.UnionWith(RecoMontant(Configuration.MotsTVA, typeMontantRecherche.TVA));
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.TVA != null)
            {
                // Same single-zone versus multi-zone split as HT.
                if (Analyseur.tiersencours.TVA.Count == 1)
                {
                    var posTexteTVA = Analyseur.GetTexte(Analyseur.tiersencours.TVA[0].Zone);
                    if (posTexteTVA != null)
                    {
                        posTexteTVA.idPage = Analyseur.IdPageEnCour;
                        Data.TVA.UnionWith(Analyseur.RecoMontant(posTexteTVA.caracteres, false, false, modeEuro));
                    }
                }
                else
                {
                    foreach (var v in Analyseur.tiersencours.TVA)
                    {
                        var posTexteTVA = Analyseur.GetTexte(v.Zone);
                        if (posTexteTVA != null)
                        {
                            posTexteTVA.idPage = Analyseur.IdPageEnCour;
                            Data.TVA.UnionWith(Analyseur.RecoMontant(posTexteTVA.caracteres, Analyseur.IsTauxZeroAutorise(), false, modeEuro));
                        }
                    }
                }
            }

            // Whole-page pass: every amount found in Analyseur.caracts goes into Chiffres. The
            // pass is skipped entirely when the set is null.
            if (Data.Chiffres != null)
            {
                Data.Chiffres.UnionWith(Analyseur.RecoMontant(Analyseur.caracts, Analyseur.IsTauxZeroAutorise(), false, modeEuro));

                // If normal mode found no non-zero amount, the whole analysis reruns once with
                // modeEuro true, which also repeats the TTC, HT and TVA steps into the same sets.
                // The recursion stops there because the rerun has modeEuro set.
                if (!modeEuro && !Data.Chiffres.Any(x => x.value != 0))
                    Analyser(true);
            }
        }

        /// <summary>
        /// Returns the amounts found next to each occurrence of each non-empty keyword, in
        /// discovery order. Any exception inside the loop is swallowed, and the amounts gathered
        /// before it are returned.
        /// </summary>
        private List<Montant> RecoMontant(IEnumerable<string> mots, typeMontantRecherche typeRecherche = typeMontantRecherche.Unknow)
        {
            var montants = new List<Montant>();

            try
            {
                foreach (var mot in mots)
                {
                    if (!string.IsNullOrEmpty(mot))
                    {
                        var positionsMots = Analyseur.RechMotCle(mot, false);

                        // Learned directions are used only when the supplier has at least one
                        // known direction. A type whose own direction is Unknow then falls into
                        // the Bas branch, not both.
                        if (Analyseur.tiersencours != null && typeRecherche != typeMontantRecherche.Unknow
                            && (Analyseur.tiersencours.intelligence.directionTTC != directionRecherche.Unknow
                                || Analyseur.tiersencours.intelligence.directionHT != directionRecherche.Unknow
                                || Analyseur.tiersencours.intelligence.directionTVA != directionRecherche.Unknow))
                        {
                            foreach (var positionMot in positionsMots)
                            {
                                if (typeRecherche == typeMontantRecherche.TTC)
                                {
                                    if (Analyseur.tiersencours.intelligence.directionTTC == directionRecherche.Droite)
                                        RecoMontantParLigne(montants, directionRecherche.Droite, positionMot);
                                    else
                                        RecoMontantParLigne(montants, directionRecherche.Bas, positionMot);
                                }
                                else if (typeRecherche == typeMontantRecherche.HT)
                                {
                                    if (Analyseur.tiersencours.intelligence.directionHT == directionRecherche.Droite)
                                        RecoMontantParLigne(montants, directionRecherche.Droite, positionMot);
                                    else
                                        RecoMontantParLigne(montants, directionRecherche.Bas, positionMot);
                                }
                                else if (typeRecherche == typeMontantRecherche.TVA)
                                {
                                    if (Analyseur.tiersencours.intelligence.directionTVA == directionRecherche.Droite)
                                        RecoMontantParLigne(montants, directionRecherche.Droite, positionMot);
                                    else
                                        RecoMontantParLigne(montants, directionRecherche.Bas, positionMot);
                                }
                            }
                        }
                        else
                        {
                            // Without learned directions, both reads run with the right-hand one
                            // first. When the same value is found both ways, the value check in
                            // RecoMontantParLigne keeps the right-hand hit.
                            foreach (var positionMot in positionsMots)
                            {
                                RecoMontantParLigne(montants, directionRecherche.Droite, positionMot);
                                RecoMontantParLigne(montants, directionRecherche.Bas, positionMot);
                            }
                        }
                    }
                }
            }
            catch { /* ignore */ }

            return montants;
        }

        /// <summary>
        /// Reads the text to the right on the same line, or below the keyword, and extracts amounts
        /// from it. Each non-zero value not already in montants is appended, tagged with the
        /// keyword position and the search direction.
        /// </summary>
        private void RecoMontantParLigne(List<Montant> montants, directionRecherche direction, positionMot mot)
        {
            positionMot texte = null;
            if (direction == directionRecherche.Droite)
                texte = Analyseur.ChaineLigne(mot, true, false, false);
            else if (direction == directionRecherche.Bas)
            {
                // Text found below may hold only part of a number, so it is widened to the
                // surrounding digits. GetMontantComplet returns null for a hit at character index
                // 0, which ends this read at the next check.
                texte = Analyseur.ChaineDessous(mot, true, false);
                texte = GetMontantComplet(texte);
            }

            // Text containing FRANC, FRANCS, FF or FRF (case-sensitive, anywhere in the string) is
            // dropped whole, so no amount from it is kept.
            if (texte == null || Regex.IsMatch(texte.text, "FRANCS?|FR?F"))
                return;

            // modeEuro is always false here, whatever Analyser was called with.
            var recoMontants = Analyseur.RecoMontant(texte.caracteres, false, false, false);
            if (recoMontants == null)
                return;

            foreach (var mt in recoMontants)
            {
                // Deduplication is by value only: if 120.50 was already added from an earlier
                // keyword or direction, a later 120.50 is dropped even if it sits elsewhere on the
                // page. Zero amounts are never kept.
                if (mt.value != 0 && !montants.Any(T => T.value == mt.value))
                {
                    // The keyword position and the direction are copied into a positionMotClef, so
                    // each amount records where it was found from. The amount's page id is then
                    // aligned to the keyword's.
                    var motClef = new positionMotClef(direction, mot.nbocrdebut, mot.nbocrfin, mot.left, mot.right, mot.bottom, mot.top, mot.text, mot.idPage, mot.caracteres);
                    mt.motClef = motClef;
                    mt.position.idPage = motClef.idPage;
                    montants.Add(mt);
                }
            }
        }

        /// <summary>
        /// Treats motPartiel.nbocrdebut as an index into Analyseur.caracts and grows outward from
        /// that one character. It takes digits, commas, dots, and single spaces that have a digit
        /// on their far side. If the grown text holds a comma or dot, a new position spanning it is
        /// returned; otherwise motPartiel comes back unchanged.
        /// </summary>
        private positionMot GetMontantComplet(positionMot motPartiel)
        {
            if (motPartiel == null || motPartiel.nbocrdebut == 0)
                return null;

            var fullMot = new positionMot();
            fullMot.idPage = motPartiel.idPage;
            fullMot.nbocrdebut = motPartiel.nbocrdebut;
            var offsetDebut = fullMot.nbocrdebut;

            // On commence par la bonne case
            fullMot.caracteres.Add(Analyseur.caracts[offsetDebut]);
            var sb = new StringBuilder();
            sb.Append(Analyseur.caracts[fullMot.nbocrdebut].text);

            // Dimension gauche
            while (offsetDebut > 0 && (char.IsDigit(Analyseur.caracts[offsetDebut - 1].text) ||
                                       Analyseur.caracts[offsetDebut - 1].text == ',' ||
                                       Analyseur.caracts[offsetDebut - 1].text == '.' ||
                                       (offsetDebut > 1 && Analyseur.caracts[offsetDebut - 1].text == ' ' && char.IsDigit(Analyseur.caracts[offsetDebut - 2].text))))
            {
                // Inserting at the front keeps caracteres and sb in reading order while walking
                // left.
                fullMot.caracteres.Insert(0, Analyseur.caracts[offsetDebut - 1]);
                sb.Insert(0, Analyseur.caracts[offsetDebut - 1].text);
                offsetDebut--;
            }
            fullMot.nbocrdebut = offsetDebut;

            // Dimension droite
            offsetDebut = motPartiel.nbocrdebut;
            // The right pass restarts from the original character, not from nbocrfin. Its bounds
            // stop the lookahead at the last valid indexes of caracts.
            while (offsetDebut < Analyseur.caracts.Length - 1 && (char.IsDigit(Analyseur.caracts[offsetDebut + 1].text) ||
                                                                  Analyseur.caracts[offsetDebut + 1].text == ',' ||
                                                                  Analyseur.caracts[offsetDebut + 1].text == '.' ||
                                                                  (offsetDebut < Analyseur.caracts.Length - 2 && Analyseur.caracts[offsetDebut + 1].text == ' ' && char.IsDigit(Analyseur.caracts[offsetDebut + 2].text))))
            {
                fullMot.caracteres.Add(Analyseur.caracts[offsetDebut + 1]);
                sb.Append(Analyseur.caracts[offsetDebut + 1].text);
                offsetDebut++;
            }

            // Example: in "1 234,56 EUR", starting on "2", the left pass takes the space (a digit
            // precedes it) and then "1". The right pass takes "34,56" and stops at the space
            // before "E", giving "1234,56" once spaces are removed.
            string texte = sb.ToString().Replace(" ", "");

            // Si un montant a bien été trouvé
            if (texte.Contains('.') || texte.Contains(','))
            {
                fullMot.nbocrfin = offsetDebut;
                fullMot.text = texte;
                fullMot.left = Analyseur.caracts[fullMot.nbocrdebut].left;
                // Vertical bounds come from the partial hit; horizontal bounds come from the first
                // and last characters taken.
                fullMot.top = motPartiel.top;
                fullMot.bottom = motPartiel.bottom;
                fullMot.right = Analyseur.caracts[offsetDebut].right;

                return fullMot;
            }

            return motPartiel;
        }
    }
}
