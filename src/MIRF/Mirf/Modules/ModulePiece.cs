/*
 * Finds the document number ("pièce") on the current OCR page and leaves the ranked candidates in
 * Data.Pieces. Analyser looks up each configured keyword with Analyseur.RechMotCle and searches to
 * the right of and below each hit through RecoPieceVersDirection. That method gets raw text from
 * the Analyseur, trims it with TraitementPiece, extends it with GetPieceComplete and merges it
 * into Data.Pieces. A learned fixed zone from Analyseur.tiersencours may then add a candidate
 * tagged "APPRENTISSAGEMIRF", which replaces the whole list when present. RecoPieceRegex finally
 * reorders the list against the model in tiersencours.intelligence. It relies on the keyword hits
 * that Analyser stored in Data.motPieceReconnus and on the list saved in Data.PiecesSave.
 */
using static MIRF.BRIDATOMirf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MIRF.Mirf.Modules
{
    /// <summary>
    /// Keeps no state of its own: every method reads and writes the shared Analyseur, Data and
    /// Configuration objects, so each Analyser call adds to and reorders Data.Pieces.
    /// </summary>
    internal class ModulePiece : Module
    {
        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        /// <param name="analyseur">propriétés nécessaires pour effectuer les traitements</param>
        public ModulePiece(Analyseur analyseur) : base(analyseur)
        {
        }

        /// <summary>
        /// Analyse de la pièce
        /// </summary>
        public void Analyser()
        {

            // TraitementPiece reads this set to decide which punctuation may sit inside a number,
            // so it must exist before the scan.
            if (Configuration.SeparateurFact == null)
                Configuration.SeparateurFact = new SortedSet<string>();
            // With an empty set "-" becomes the only separator, so a text such as "FA-1234" stays
            // one candidate instead of being cut at the dash.
            if (Configuration.SeparateurFact.Count == 0)
            {
                Configuration.SeparateurFact.Add("-");
            }

            // Built on first need only, when a "NUMERO" hit has to be checked.
            List<string> exceptions = null;
            // Any exception during the keyword scan ends the scan. Candidates already added stay
            // in Data.Pieces, and the sorting and learning steps after the catch still run.
            try
            {
            foreach (string motPiece in Configuration.MotsPiece)
            {
                // Blank keywords are skipped, because they would match nothing useful.
                if (!string.IsNullOrWhiteSpace(motPiece))
                {
                    //chercher tous les "motclé" défini dans la table des mots clés pour les pièces (Context.MotPiece)
                    var motTrouves = Analyseur.RechMotCle(motPiece, false).ToList();
                    if (motTrouves.Count >= 1)
                    {

                        // A bare "NUMERO" keyword also labels VAT, client, SIRET and other
                        // identifiers, so its hits are filtered before any search.
                        if (motPiece.Equals("NUMERO"))
                        {

                            // Walks backwards because hits are removed from motTrouves by index
                            // inside the loop.
                            for (int i = motTrouves.Count - 1; i >= 0; i--)
                            {
                                // nbocrfin is used as an index into Analyseur.caracts. A hit is
                                // checked only when it ends the page or the character after it is
                                // not '?', which this file treats as a field boundary.
                                if (Analyseur.caracts.Length <= motTrouves[i].nbocrfin + 1 || Analyseur.caracts[(motTrouves[i].nbocrfin) + 1].text != '?')
                                {
                                    if (exceptions == null)
                                    {
                                        exceptions = new List<string>
                                        {
                                               "DETVA",  "TVA",
                                               "DECLIENT",  "CLIENT",
                                               "AGREMENT",  "CERTIFICAT",
                                               "DIDENTIFICATION", "DELIGNE", "DEBL",
                                               "SIRET",  "SIREN"
                                        };
                                    }
                                    BRIDATOMirf.positionMot phrase = Analyseur.ChaineLigne(motTrouves[i], true, false, false);
                                    if (phrase != null)
                                    {
                                        // Keeps the text before the first '?' and drops everything
                                        // but the capitals A to Z. For example, "DE TVA?FR12"
                                        // reduces to "DETVA", which starts with an exception, so
                                        // the hit is removed.
                                        var comparableSnippet = Regex.Replace(Utils.SansAccent(phrase.text.Split('?')[0]), @"[^A-Z]", "");
                                        foreach (string exception in exceptions)
                                        {
                                            if (comparableSnippet.StartsWith(exception)) motTrouves.Remove(motTrouves[i]);
                                        }
                                    }
                                }
                            }
                        }
                        // Checked again because the filter above may have emptied the list.
                        if (motTrouves.Count >= 1)
                        {
                            // Every surviving hit is recorded here; RecoPieceRegex later uses
                            // these positions as its distance reference.
                            Data.motPieceReconnus.AddRange(motTrouves);

                            foreach (BRIDATOMirf.positionMot motTrouve in motTrouves)
                            {
                                // When a search direction has been learned for the current tiers,
                                // only that direction is tried, and the candidate is marked as
                                // coming from learning.
                                if (Analyseur.tiersencours?.intelligence != null && Analyseur.tiersencours.intelligence.directionPiece != directionRecherche.Unknow)
                                {
                                    RecoPieceVersDirection(motTrouve, motPiece, Analyseur.tiersencours.intelligence.directionPiece, true);
                                }
                                else
                                {
                                    //recherche la pièce à droite au même niveau que le mot clé
                                    int nbPiecesAvantDroite = Data.Pieces.Count;
                                    // The count is compared after a normal search. An unchanged
                                    // count means nothing new was added, either because no
                                    // candidate was found or because it merged into an existing
                                    // entry. Only then is the aggressive search tried.
                                    RecoPieceVersDirection(motTrouve, motPiece, directionRecherche.Droite);
                                    if (nbPiecesAvantDroite == Data.Pieces.Count) RecoPieceVersDirection(motTrouve, motPiece, directionRecherche.Droite, false, true);

                                    //recherche la pièce en dessous du mot clé
                                    int nbPiecesAvantBas = Data.Pieces.Count;
                                    // The same two-step pattern is used below the keyword: a
                                    // normal search first, then an aggressive retry if the count
                                    // did not change.
                                    RecoPieceVersDirection(motTrouve, motPiece, directionRecherche.Bas);
                                    if (nbPiecesAvantBas == Data.Pieces.Count) RecoPieceVersDirection(motTrouve, motPiece, directionRecherche.Bas, false, true);

                                   
                                }
                            }

                        }
                    }
                }
            }
            }
            catch 
            {
             
            }

            // ComparerPiecesDistance orders the keyword candidates before the learned zone is
            // looked at.
            Data.Pieces.Sort(new ComparerPiecesDistance());

            //Si le client a une logique de format pour sa pièce par exemple  "F-{3#######}",
            if (Analyseur.tiersencours?.Piece != null)
            {
                // The fixed zone is consulted only when no direction was learned or the keyword
                // search produced nothing.
                if (Analyseur.tiersencours.intelligence.directionPiece == directionRecherche.Unknow || Data.Pieces.Count <= 0)
                {
                    //retrouve t'on la pièce grâce à notre zone fixe 
                    BRIDATOMirf.positionMot candidatZoneFixe = Analyseur.GetTexte(Analyseur.tiersencours.Piece);
                    // The pattern comes from ModeleNumeroPiece when that is set, otherwise from
                    // the regexMotCle of the stored Piece zone.
                    string gabaritPiece = null;
                    if (!string.IsNullOrWhiteSpace(Analyseur.tiersencours.intelligence.ModeleNumeroPiece))
                    {
                        // Only the letters and digits of the model reach Utils.ReverseRegex, so
                        // dashes, braces and '#' characters in the model are dropped before
                        // conversion.
                        gabaritPiece = Utils.ReverseRegex(string.Concat(Analyseur.tiersencours.intelligence.ModeleNumeroPiece.Where(x => char.IsLetterOrDigit(x))));
                    }
                    else if (!string.IsNullOrWhiteSpace(Analyseur.tiersencours.Piece.regexMotCle))
                    {
                        gabaritPiece = Analyseur.tiersencours.Piece.regexMotCle;
                    }

                    if (!string.IsNullOrEmpty(gabaritPiece) && candidatZoneFixe != null)
                    {
                        // The zone text is tested after removing non-alphanumerics, and the match
                        // is not anchored. The zone is also dropped when it coincides with an
                        // already recognised phone number, email or intracommunity VAT number.
                        if ((!Regex.IsMatch(string.Concat(candidatZoneFixe.caracteres.Select(T => T.text).Where(x => char.IsLetterOrDigit(x))), gabaritPiece))
                            || Utils.ListPositionMotContains(Data.telephones, candidatZoneFixe)
                            || Utils.ListPositionMotContains(Data.emails, candidatZoneFixe)
                            || Utils.ListPositionMotContains(Data.tvaIntracomms, candidatZoneFixe))
                        {
                            candidatZoneFixe = null;
                        }
                    }

                    if (candidatZoneFixe != null)
                    {
                        // The zone is copied into a positionMotPiece because Data.Pieces holds
                        // only that type.
                        var piece = new positionMotPiece()
                        {
                            idPage = Analyseur.IdPageEnCour,
                            bottom = candidatZoneFixe.bottom,
                            top = candidatZoneFixe.top,
                            left = candidatZoneFixe.left,
                            right = candidatZoneFixe.right,
                            text = candidatZoneFixe.text,
                            nbocrdebut = candidatZoneFixe.nbocrdebut,
                            nbocrfin = candidatZoneFixe.nbocrfin,
                            caracteres = candidatZoneFixe.caracteres
                        };

                        // May return null, for example when the zone start is 0. In that case
                        // nothing is added.
                        var newpiece = GetPieceComplete(piece);

                        // When the same text was already found by keywords, the existing entry is
                        // tagged instead of adding a duplicate.
                        if (newpiece != null && Data.Pieces.Where(T => T.text == newpiece.text)
                                   .FirstOrDefault() is BRIDATOMirf.positionMotPiece pieceDansTiers)
                        {
                            pieceDansTiers.motcle = "APPRENTISSAGEMIRF";
                        }
                        else if (newpiece != null)
                        {
                            newpiece.motcle = "APPRENTISSAGEMIRF";
                            Data.Pieces.Add(newpiece);
                        }
                    }
                }
            }

            // ici on retrouve la pièce si on a reconnue "numero" et/ou mot des param. Si on ne trouve pas
            // alors on regarde le texte qu'on a obtenu grâce à la donnée client "Piece" 
            
            var pieceApprise = Data.Pieces.Where(X => X.motcle == "APPRENTISSAGEMIRF").FirstOrDefault();
            // A learned candidate wins outright. The full list is kept in Data.PiecesSave, where
            // RecoPieceRegex reads the keyword positions, and Data.Pieces is cut down to this one
            // entry.
            if (pieceApprise!= null) { 
                // RecoPieceRegex tries candidates with this flag before searching the full page
                // text.
                pieceApprise.isFromApprentissage = true;
                Data.PiecesSave = Data.Pieces;
                Data.Pieces = new List<positionMotPiece> { pieceApprise };
           }
            else
            {
                // This distance order is what remains as the final tie-break, because OrderBy and
                // ThenBy are stable sorts.
                Data.Pieces.Sort(new ComparerPiecesDistance());

                // False sorts before true. Candidates whose keyword text contains "acturé"
                // therefore go last, and so do candidates that read back as a plain amount. The
                // motcle checks then favour the more specific invoice keywords, and nboccur breaks
                // the remaining ties.
                Data.Pieces = Data.Pieces
                                  .OrderBy(T => !string.IsNullOrEmpty(T.motClef?.text) && T.motClef.text.Contains("acturé")).ThenBy(x =>
                                  {
                                      
                                      var list = Analyseur.RecoMontant(x.caracteres);
                                      if (list == null || list.Count == 0)
                                          return false;
                                      // A candidate such as "1250", whose first recognised amount
                                      // prints as its own letters and digits, is treated as an
                                      // amount and pushed back.
                                      if (list[0].value.ToString() == string.Concat(x.text.Where(z => char.IsLetterOrDigit(z))))
                                          return true;
                                      return false;
                                  }).ThenByDescending(T => T.motcle.ToUpper().Contains("FACTUREN")).ThenByDescending(T => T.motcle.ToUpper().Contains("N°FACTURE")).ThenByDescending(T => T.motcle.ToUpper().Contains("NUMERODEFACTURE")).ThenByDescending(T => T.motcle.ToUpper().Contains("FACTURE")).ThenByDescending(T => T.nboccur).ToList();

            }
            // Needs keyword hits and a number model. RecoPieceRegex calls First() on
            // motPieceReconnus, so an empty list would throw.
            if (Analyseur.tiersencours != null && Data.motPieceReconnus != null && Data.motPieceReconnus.Count != 0 && !string.IsNullOrEmpty(Analyseur.tiersencours.intelligence.ModeleNumeroPiece))
                                RecoPieceRegex();                      
        }

        /// <summary>
        /// Recherche des pièces à partir des mots clés trouvés pour chacun des modes de recherche
        /// </summary>
        /// <param name="motTrouve">position du mot clé trouvé</param>
        /// <param name="motCle">mot clé de la configuration qui a trouvé motTrouve</param>
        /// <param name="apprentissage">est ce qu'il s'agit d'un passage pour l'apprentissage</param>
        private void RecoPieceVersDirection(BRIDATOMirf.positionMot motTrouve, string motCle, directionRecherche direction, bool apprentissage = false, bool agressif = false)
        {
            // Droite reads along the line; every other direction reads the text below the keyword.
            BRIDATOMirf.positionMot pieceVersDirection;
            //recherche d'une pièce à droite de motTrouve
            if (direction == directionRecherche.Droite)
            {
                pieceVersDirection = Analyseur.ChaineLigne(motTrouve, true, true, agressif);
            }
            else// //recherche d'une pièce en dessous de motTrouve
            {
                pieceVersDirection = Analyseur.ChaineDessous(motTrouve, true, agressif);
            }
            // Nothing is recorded when no text was found in that direction.
            if (pieceVersDirection == null) return;

            // On traite le resultat obtenu pour en retirer toutes informations superflue, chaines de caractéres inutiles, etc...
            BRIDATOMirf.positionMotPiece piece = TraitementPiece(pieceVersDirection, direction != directionRecherche.Droite);
            // A null result means no token in the text passed the length, date, phone, email and
            // VAT checks.
            if (piece == null) return;

            var newpiece = GetPieceComplete(piece);
            if (newpiece == null) return;

            // Candidates are merged by exact text, so the same number reached from two keywords or
            // two directions is kept once.
            if (Data.Pieces.Where(T => T.text.Equals(newpiece.text))
                          .FirstOrDefault() is BRIDATOMirf.positionMotPiece pieceTrouvee)
            {
                // The longer keyword name is kept. For example, "N°FACTURE" replaces "FACTURE",
                // which helps the motcle ranking in Analyser.
                if (pieceTrouvee.motcle.Length < motCle.Length) pieceTrouvee.motcle = motCle;
                // The same text at another OCR start counts as one more occurrence. The same start
                // means the same spot was found again, so nothing changes.
                if (pieceTrouvee.nbocrdebut != newpiece.nbocrdebut)
                    pieceTrouvee.nboccur++;
                else
                    return;
            }
            else
            {
                newpiece.motcle = motCle;
                // Stores the keyword position and the search direction. Analyser's "acturé"
                // ranking reads this, and RecoPieceRegex copies it onto regex matches through
                // Data.PiecesSave.
                BRIDATOMirf.positionMotClef positionMotClef = new BRIDATOMirf.positionMotClef(direction, motTrouve.nbocrdebut, motTrouve.nbocrfin, motTrouve.left, motTrouve.right, motTrouve.bottom, motTrouve.top, motTrouve.text, motTrouve.idPage, motTrouve.caracteres);
                newpiece.motClef = positionMotClef;
                newpiece.isFromApprentissage = apprentissage;
                Data.Pieces.Add(newpiece);
            }
        }

        /// <summary>
        /// Cette méthode se charge de traiter chaque candidat pour la pièce retournée par Docu@look
        /// </summary>
        /// <param name="chaine">la position du candidat pour l'analyse</param>
        /// <param name="bdessous">est ce que le candidat a été trouvé en dessous d'un mot clé, ou a droite</param>
        /// <returns>un objet de type BRIDATOMirf.positionMotPiece contenant les infos relatives à la pièce au global</returns>
        private BRIDATOMirf.positionMotPiece TraitementPiece(BRIDATOMirf.positionMot chaine, bool bdessous = false)
        {
            // Scans the characters as a series of tokens and returns the first token that is long
            // enough and is neither a date nor a known phone number. NbAlpha counts letters and
            // separators, and NbSep counts every kept non-space character.
            BRIDATOMirf.positionMotPiece retour = null;
            int NbAlpha = 0, NbErreur = 0, NbSep = 0;
            // A token is accepted only if it has at least nbmincar characters beyond NbAlpha. For
            // example, "FA-1234" has length 7 and NbAlpha 3, so it passes; "ABC12" has length 5
            // and NbAlpha 3, so it fails.
            const int nbmincar = 3;
            bool sp = false;//ajout du pour avoir un meilleur contrôle sur les modèles de pièces

            foreach (var c in chaine.caracteres)
            {
                // retour is null at the start and after a token was rejected as a date or phone
                // number at the end of the loop. All counters restart here.
                if (retour == null)
                {
                    retour = new BRIDATOMirf.positionMotPiece
                    {
                        idPage = Analyseur.IdPageEnCour,
                        text = ""
                    };
                    NbAlpha = 0;
                    NbErreur = 0;
                    NbSep = 0;
                    sp = false;
                }

                // A space inside a token that already holds a digit is kept when a digit follows,
                // so "123 456" stays one token.
                if (sp == true && retour.text.Length > NbAlpha && char.IsDigit(c.text))
                {
                    retour.text = retour.text + " ";
                    sp = false;
                }
                else if (sp == true)
                {
                    // Any other character after a space ends the token, which is then accepted or
                    // rejected exactly like at the end of the loop.
                    if (retour.text.Length >= NbAlpha + nbmincar)
                    {
                        if (!Analyseur.PieceIsDate(retour)
                        && !Data.telephones.Any(T => T.text == retour.text.Replace(" ", "")))
                            break;
                        else
                        {
                            retour = new BRIDATOMirf.positionMotPiece
                            {
                                idPage = Analyseur.IdPageEnCour,
                                text = ""
                            };
                            NbAlpha = 0;
                            NbErreur = 0;
                            NbSep = 0;
                        }
                    }
                    else
                    {
                        // A discarded non-empty short token counts as an error and is stored in
                        // nberreur.
                        if (!string.IsNullOrEmpty(retour.text)) NbErreur++;
                        retour = new BRIDATOMirf.positionMotPiece
                        {
                            idPage = Analyseur.IdPageEnCour,
                            text = ""
                        };
                        NbAlpha = 0;
                    }
                    sp = false;
                }
                // Letters and digits are accepted, and so are configured separators once the token
                // has started, and spaces.
                if (
                           (char.IsLetterOrDigit(c.text) && (NbAlpha <= nbmincar + NbSep))
                               ||
                           (char.IsDigit(c.text) || (retour.text.Length > 0 && Configuration.SeparateurFact != null && Configuration.SeparateurFact.Contains(c.text.ToString()) || c.text == ' '))
                           )
                {
                    // Characters are added only while the text has at most 15 characters. A longer
                    // token falls through to the end-of-token check, which caps a candidate at 16
                    // characters.
                    if (retour.text.Length <= 15)
                    {
                        if (c.text == ' ')
                            sp = true;
                        else
                        {
                            // Zero marks an unset start here, and GetPieceComplete likewise
                            // rejects a start of 0.
                            if (retour.nbocrdebut == 0) retour.nbocrdebut = c.nbocr;
                            if (!char.IsDigit(c.text) && (char.IsLetterOrDigit(c.text)))
                                NbAlpha++;
                            if (Configuration.SeparateurFact != null && Configuration.SeparateurFact.Contains(c.text.ToString())) { NbAlpha++; }
                            NbSep++;
                            retour.text += c.text.ToString();
                            retour.nbocrfin = c.nbocr;
                        }
                        continue;
                    }
                }
                // Any rejected character ends the current token. A long enough token that is not a
                // date or phone number stops the scan.
                if (retour.text.Length >= NbAlpha + nbmincar)
                {
                    if (!Analyseur.PieceIsDate(retour)
                     && !Data.telephones.Any(T => T.text == retour.text.Replace(" ", "")))
                        break;
                    else
                        retour = null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(retour.text)) NbErreur++;
                    retour = new BRIDATOMirf.positionMotPiece
                    {
                        idPage = Analyseur.IdPageEnCour,
                        text = ""
                    };
                    NbAlpha = 0;
                }
            }

            // Null when the input had no characters or its last token was rejected as a date or
            // phone number.
            if (retour == null) return null;

            retour.nberreur = NbErreur;
            // The final token is checked again, now also against recognised emails and VAT
            // numbers. A token still being built when the characters ran out is validated here.
            if (retour.text.Length >= NbAlpha + nbmincar && !Analyseur.PieceIsDate(retour)
             && !Utils.ListPositionMotContains(Data.telephones, retour)
             && !Utils.ListPositionMotContains(Data.emails, retour)
             && !Utils.ListPositionMotContains(Data.tvaIntracomms, retour))
            {
                retour.nbsep = NbSep;
                // Only the text and the OCR start and end were set in the loop;
                // Utils.completePosition is given the page characters with the candidate for the
                // rest of its position.
                Utils.completePosition(retour, Analyseur.pageEnCours.caracteres);

            }
            else
                retour = null;
            return retour;
        }


        /// <summary>
        /// cette méthode sert à rajouter des caractéres à notre candidat retourné par Docula@k si on 
        /// ne l'a pas trouvé en entier ( avec espace par exemple )
        /// </summary>
        /// <param name="motPartiel">le chaine retourné par docula@k</param>
        /// <returns>un élément positionMotPiece soit complet, soit identique à l'élément retourné en param</returns>
        private BRIDATOMirf.positionMotPiece GetPieceComplete(BRIDATOMirf.positionMotPiece motPartiel)
        {
            // A start of 0 is treated as unset and yields no candidate.
            if (motPartiel == null || motPartiel.nbocrdebut == 0) return null;

            // A leading "N°" (in either case) is not part of the number. The start moves past it
            // and past one space, '?' or tab. For example, "N° 123" with 'N' at 10 starts at 13.
            if (motPartiel.caracteres.Count > 1 && char.ToUpper(motPartiel.caracteres[0].text) == 'N' && motPartiel.caracteres[1].text == '°')
            {
                int j = 0;
                if (motPartiel.caracteres.Count > 2 && (motPartiel.caracteres[2].text == ' ' || motPartiel.caracteres[2].text == '?' || motPartiel.caracteres[2].text == '\t'))
                    j = 1;
                motPartiel.nbocrdebut = (motPartiel.caracteres.Count > 2 ? motPartiel.caracteres[2].nbocr : motPartiel.caracteres[1].nbocr + 1) + j;
                // nbocrdebut is used as an index into Analyseur.caracts, so a start past the end
                // yields null.
                if (motPartiel.nbocrdebut >= Analyseur.caracts.Length) return null;
                motPartiel.left = Analyseur.caracts[motPartiel.nbocrdebut].left;
            }

            // Rebuilds the candidate from Analyseur.caracts around the start, so characters cut
            // off during the search are added back.
            var retour = new BRIDATOMirf.positionMotPiece();

            retour.idPage = Analyseur.IdPageEnCour;

            retour.nbocrdebut = motPartiel.nbocrdebut;
            int i = retour.nbocrdebut;

            retour.caracteres.Add(Analyseur.caracts[i]);
            var ss = new StringBuilder();
            ss.Append(Analyseur.caracts[retour.nbocrdebut].text);

            // Walks left until '?', tab or '°'. A space is crossed, but not copied, only when a
            // digit precedes it. For example, "ACF 12 345" starting at '3' adds "12" and stops at
            // the space after "ACF".
            while (i > 0 &&
                 Analyseur.caracts[i - 1].text != '?'
              && Analyseur.caracts[i - 1].text != '\t' && Analyseur.caracts[i - 1].text != '°')
            {
                if (Analyseur.caracts[i - 1].text == ' ')
                {
                    // Cas ou il y a des espaces entre la constante "acf" et le numéro
                    if (i > 1 && char.IsDigit(Analyseur.caracts[i - 2].text))
                    {
                        i--;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    retour.caracteres.Insert(0, Analyseur.caracts[i - 1]);
                    ss.Insert(0, Analyseur.caracts[i - 1].text);
                    i--;
                }
            }

            // Records whether the first forward pass crossed a space, so the second pass keeps or
            // drops spaces the same way.
            bool bespace = false;
            i = retour.nbocrdebut;

            // Copies the characters up to, but not including, the one whose nbocr equals the
            // original end.
            while (i < Analyseur.caracts.Length - 1 && Analyseur.caracts[i + 1].nbocr != motPartiel.nbocrfin && Analyseur.caracts[i + 1].text != '?')
            {
                if (Analyseur.caracts[i + 1].text == ' ')
                {
                    bespace = true;
                }

                retour.caracteres.Add(Analyseur.caracts[i + 1]);
                ss.Append(Analyseur.caracts[i + 1].text);
                i++;
            }
            // Extends past the original end until '?' or tab. A space is crossed only when a digit
            // follows it, or a character that the candidate already holds; otherwise the candidate
            // ends there.
            while (i < Analyseur.caracts.Length - 1 && Analyseur.caracts[i + 1].text != '?' && Analyseur.caracts[i + 1].text != '\t')
            {
                if (Analyseur.caracts[i + 1].text == ' ')
                {
                    // Cas ou il y a des espaces entre la constante "acf" et le numéro
                    if (i < Analyseur.caracts.Length - 2 && (char.IsDigit(Analyseur.caracts[i + 2].text) || retour.caracteres.Any(T => T.text == Analyseur.caracts[i + 2].text)))
                    {
                        if (bespace)
                        {
                            retour.caracteres.Add(Analyseur.caracts[i + 1]);
                            ss.Append(Analyseur.caracts[i + 1].text);
                        }
                        i++;
                    }
                    else break;

                }
                else
                {
                    retour.caracteres.Add(Analyseur.caracts[i + 1]);
                    ss.Append(Analyseur.caracts[i + 1].text);
                    i++;
                }
            }

            // Strips leading punctuation such as ':' or '#', but always keeps at least one
            // character so caracteres[0] below exists.
            while (retour.caracteres.Count > 1 && !char.IsLetterOrDigit(retour.caracteres[0].text))
            {
                retour.caracteres.RemoveAt(0);
                ss.Remove(0, 1);
            }


            // The end position is an index in Analyseur.caracts, not the nbocr of the last
            // character; the start and the left edge are those of the first character kept.
            retour.nbocrfin = i;
            retour.nbocrdebut = retour.caracteres[0].nbocr;
            retour.text = ss.ToString();
            retour.left = retour.caracteres[0].left;
            // Top and bottom come from the input, while left and right are taken from the rebuilt
            // characters.
            retour.top = motPartiel.top;
            retour.bottom = motPartiel.bottom;
            retour.right = Analyseur.caracts[i].right;
            // The keyword and scoring fields are copied so that merging in RecoPieceVersDirection
            // and the ranking in Analyser still see them.
            retour.motClef = motPartiel.motClef;
            retour.nberreur = motPartiel.nberreur;
            retour.nboccur = motPartiel.nboccur;
            retour.nbsep = motPartiel.nbsep;
            retour.motcle = motPartiel.motcle;

            return retour;
        }

        /// <summary>
        /// Reconnaissance de la pièce à partir du modèle défini par l'utilisateur dans Intelligence
        /// </summary>
        public void RecoPieceRegex()
        {
            // Keeps one keyword hit per left coordinate. The topmost hit becomes the reference for
            // distance ordering. Callers must ensure the list is not empty, because First() throws
            // otherwise.
            Data.motPieceReconnus = Data.motPieceReconnus.GroupBy(X => X.left).Select(Y => Y.First()).ToList();
            var mostLikelyGoodWord = Data.motPieceReconnus.OrderBy(X => X.top).First();

            // class de comparaison entre le FORMAT de la pièce du tiers ( celle trouvée par l'utilisateur ) et les pieces reconnues par DocuLook
            string regexRecherchePiece = Utils.ReverseRegex(Analyseur.tiersencours.intelligence.ModeleNumeroPiece);

            MatchCollection retourregex;
            //chercher les premieres pieces qui correspondent au pattern
            foreach (BRIDATOMirf.positionMotPiece piece in Data.Pieces.FindAll(x => x.isFromApprentissage))
            {
                retourregex = Regex.Matches(piece.text.Replace(" ", ""), regexRecherchePiece);
                if (retourregex.Count > 0)
                {
                    piece.text = retourregex[0].Value; // Comme on a trouvé un candidat pour la pièce, on remplace le text de la pièce par le résultat de la comparaison

                    piece.isSameAsUsual = true;//il existe le meme dans la liste reconnue en debut
                    // The second OrderByDescending becomes the primary key. The order is
                    // therefore: matches of the model, then learned candidates, with distance to
                    // the reference keyword breaking ties, because the sorts are stable.
                    Data.Pieces = Data.Pieces.OrderBy(X => Utils.CalculDistance(X, mostLikelyGoodWord))
                                             .OrderByDescending(X => X.isSameAsUsual ? 1 : 0)
                                             .ThenByDescending(X => X.isFromApprentissage ? 1 : 0).ToList();
                    return;
                }
            }
            // Otherwise the whole page text is searched. Match indices are used directly as
            // indices into Analyseur.caracts, so both must have the same positions.
            retourregex = Regex.Matches(Analyseur.fullText, regexRecherchePiece);
            foreach (Match chaine in retourregex)
            {
                // Stops at the first match whose text is already a candidate, after flagging it.
                // Every new match before that point is added as a candidate.
                BRIDATOMirf.positionMotPiece piece = Data.Pieces.Where(X => X.text.Equals(chaine.Value)).FirstOrDefault();
                if (piece == null)
                {
                    piece = new BRIDATOMirf.positionMotPiece
                    {
                        idPage = Analyseur.IdPageEnCour,
                        text = chaine.Value,
                        nbocrdebut = Analyseur.caracts[chaine.Index].nbocr,
                        nbocrfin = Analyseur.caracts[chaine.Index + chaine.Length - 1].nbocr,
                        isSameAsUsual = true
                    };

                    Utils.completePosition(piece, Analyseur.pageEnCours.caracteres);
                    // The keyword is copied from a saved candidate that starts at the same OCR
                    // position, so the "acturé" ranking can apply to it.
                    if (Data.PiecesSave.Any(X => X.nbocrdebut == Analyseur.caracts[chaine.Index].nbocr ))
                        piece.motClef = Data.PiecesSave.First(X => X.nbocrdebut == Analyseur.caracts[chaine.Index].nbocr).motClef;

                    Data.Pieces.Add(piece);
                }
                else { piece.isSameAsUsual = true; break; }
            }

            // Same three-level order as above: model matches, then learned candidates, then
            // distance.
            Data.Pieces = Data.Pieces.OrderBy(X => Utils.CalculDistance(X, mostLikelyGoodWord))
                                     .OrderByDescending(X => X.isSameAsUsual ? 1 : 0)
                                     .ThenByDescending(X => X.isFromApprentissage ? 1 : 0).ToList();
        }
    }
}
