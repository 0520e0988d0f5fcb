/*
 * Wraps one analyser instance behind a single class. Setters fill its configuration with keyword
 * lists, VAT rates and third parties. AnalyseMir or analyseTiers then clears the previous results
 * and analyses an OCR document. The Defini* methods let a user force an amount, piece number or
 * date and rerun all or part of the analysis, while getInfoFacture, getInfoStats and
 * getLigneIntelligence read results back from the analyser's shared Data. The static members
 * forward to ExtracteurFactures, and the nested types are the data records that the analysis fills
 * and that are written to and read from XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static BRIDATO.Util.ACDOCR;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using MIRF.Mirf;

namespace MIRF
{
    /// <summary>
    /// Each instance owns exactly one analyser, so the configuration and the results of the last
    /// analysis live side by side in it. Every Defini*, get* and Is* call reads or writes that
    /// shared state, and nothing here locks around it. Results are only meaningful after AnalyseMir
    /// or analyseTiers has run on a document, because the Defini* methods reuse _analyseur.ocrDoc
    /// and Data.
    /// </summary>
    public class BRIDATOMirf
    {
        // Les methodes dont les arguments sont des éléments de la structure de retour sont découpée a cause de la structure
        // qui n'est pas facilement serializable pour un webservice.
        #region partie "statique only"

        private readonly Analyseur _analyseur;

        /// <summary>
        /// constructeur de base le booleen TODATE seta vrai si on verifie si la date est valide
        /// </summary>
        /// <param name="autoriserDateInvalide"></param>
        public BRIDATOMirf(bool autoriserDateInvalide = false)
        {
            // The flag is handed to the analyser once and cannot be changed later, since the field
            // is readonly. A different setting needs a new BRIDATOMirf.
            _analyseur = new Analyseur(autoriserDateInvalide);
        }
        /// <summary>
        /// Remise a plat de la configuration de la base des tiers.
        /// </summary>
        public void RazTiers()
        {
            // Empties only the third-party part of the configuration through ViderTiers. The
            // recognition keywords are cleared separately by RazConfigReconnaisance, and third
            // parties are added back one at a time with AjouteTiers.
            _analyseur.Configuration.ViderTiers();

        }
        /// <summary>
        /// Remise a plat de la configuration de la reconnaissance.
        /// </summary>
        public void RazConfigReconnaisance()
        {
            _analyseur.Configuration.ViderReconnaissance();
        }

        /// <summary>
        /// Normalises the phone number, then adds the third party to the configuration list that
        /// setTiers searches by compte. The first substring made of a 0, a digit from 1 to 9 and
        /// four pairs of digits, each pair optionally preceded by a dash, dot or space, is kept
        /// without its separators. Example: "Tel 01.23.45.67.89" gives "0123456789". No duplicate
        /// check is made, so adding the same account twice leaves two entries, and setTiers then
        /// returns the first one.
        /// </summary>
        public void AjouteTiers(Tiers tier)
        {
            // A null or blank phone becomes empty, so the regex calls below never receive null,
            // and telephoneCorrige ends up empty too.
            if (string.IsNullOrWhiteSpace(tier.telephone))
            {
                tier.telephone = "";
            }
            var tel = Regex.Matches(tier.telephone, "0[1-9]([-. ]?[0-9]{2}){4}", RegexOptions.IgnoreCase);
            if (tel.Count > 0)
            {
                // When the field holds several numbers, only the first match is kept.
                tier.telephoneCorrige = Regex.Replace(tel[0].Value, "[- .]", "");
            }
            else
            {
                tier.telephoneCorrige = Regex.Replace(tier.telephone, "[- .]", "");
            }
            // Without a match the whole string is stripped of dashes, dots and spaces: "+33 1 23"
            // gives "+33123". The instance passed in is modified before it is stored.
            _analyseur.Configuration.tiers.Add(tier);
            
        }

        /// <summary>
        ///     Chargement de la configuration par défaut
        /// </summary>
        public void ChargerConfigurationDefaut()
        {
            // Only forwards to the configuration object's own defaults loader. Nothing in this
            // class clears the configuration first.
            _analyseur.Configuration.ChargerConfigurationDefaut();
        }

        /// <summary>
        /// Null or blank words are ignored. Other words are stored after Utils.SansAccent, so the
        /// TTC keyword list holds accent-free text. DefiniTTC(int) relies on this list and uses a
        /// keyword only when exactly one is configured.
        /// </summary>
        public void AjouteRecoTTC(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsTTC.Add(Utils.SansAccent(mot));
        }

        /// <summary>
        /// Same rule as AjouteRecoTTC, feeding the HT keyword list: blank input is skipped and
        /// accents are removed before storage.
        /// </summary>
        public void AjouteRecoHT(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsHT.Add(Utils.SansAccent(mot));
        }

        /// <summary>
        /// Same rule for the VAT keyword list: blank words are dropped and the rest are stored
        /// without accents.
        /// </summary>
        public void AjouteRecoTVA(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsTVA.Add(Utils.SansAccent(mot));
        }

        /// <summary>
        /// Unlike the keyword setters, this one checks nothing: the start may fall after the end,
        /// and the same rate and period can be added twice to the configuration list.
        /// </summary>
        public void AjouteTauxTVA(DateTime debut, DateTime fin, int taux)
        {
            _analyseur.Configuration.tauxTVA.Add(new TauxTVA(debut, fin, taux));
        }
        /// <summary>
        /// Feeds the date keyword list, with blank words skipped and accents removed, like the
        /// other recognition setters.
        /// </summary>
        public void AjoutRecoDate(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsDate.Add(Utils.SansAccent(mot));
        }
        /// <summary>
        /// Feeds the piece-number keyword list under the same blank-skipping, accent-removing rule.
        /// </summary>
        public void AjoutRecoPiece(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsPiece.Add(Utils.SansAccent(mot));
        }

        /// <summary>
        /// Adds a keyword to the list read as credit-note markers, again accent-free and only when
        /// not blank.
        /// </summary>
        public void AjoutRecoAvoir(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.MotsAvoir.Add(Utils.SansAccent(mot));
        }


        /// <summary>
        /// Adds an accent-free, non-blank word to the list of invoice separators held in the
        /// configuration.
        /// </summary>
        public void AjoutSeparateurFacture(string mot)
        {
            if (string.IsNullOrWhiteSpace(mot)) return;
            _analyseur.Configuration.SeparateurFact.Add(Utils.SansAccent(mot));
        }
        /// <summary>
        /// Analyse une facture sous forme OCRDocument
        /// </summary>
        /// <param name="ocrDoc"></param>

        public void AnalyseMir(OCRDocument ocrDoc)
        {
            // Earlier results are cleared and third parties are reset before each run, so a second
            // document never mixes with the first. The false flag asks Analyser for the run whose
            // result is read afterwards through getInfoFacture. analyseTiers passes true instead
            // and uses the returned value.
            _analyseur.Data.Vider();
            _analyseur.Configuration.ReinitialiserTiers();
            _analyseur.Analyser(ocrDoc, false);
        }

        /// <summary>
        /// Uses the same reset sequence as AnalyseMir, but calls Analyser with true and returns the
        /// third party it yields. The data the run leaves in the analyser stays readable through
        /// the other getters.
        /// </summary>
        public Tiers analyseTiers(OCRDocument ocrDoc)
        {
            _analyseur.Data.Vider();
            _analyseur.Configuration.ReinitialiserTiers();
            return _analyseur.Analyser(ocrDoc, true);
        }

        /// <summary>
        /// Analyse une facture a partir du chemin d'une facture en mirf
        /// </summary>
        /// <param name="path"></param>
        public void AnalyseMir(string path)
        {
            // Loads the file with ACDOCR.pathMirToOCRDocument and hands the result to the
            // OCRDocument overload, so the same reset and full analysis apply.
            AnalyseMir(BRIDATO.Util.ACDOCR.pathMirToOCRDocument(path));
        }

        /// <summary>
        /// Forces the current third party by account number, compared case-insensitively through
        /// ToUpper, and keeps the first match in configuration order. An unknown account throws
        /// BRIDATOException with the account in the message, and the previous tiersencours has then
        /// already been replaced by null. On success the analysis is rerun without a third-party
        /// search, so the forced choice is kept.
        /// </summary>
        public void setTiers(string numCompte)
        {
            _analyseur.tiersencours = _analyseur.Configuration.tiers.Where(T => T.compte.ToUpper() == numCompte.ToUpper()).FirstOrDefault();
            if (_analyseur.tiersencours == null)
            {
                throw new BRIDATO.Util.BRIDATOException("Le tiers " + numCompte + " est inconnu !");
            }
            _analyseur.AnalyserSansRechercheTiers();
        }

        /// <summary>
        /// Builds the returned invoice from whatever state the analyser holds now.
        /// desactiveApprenti is passed straight to ConstruitRetour. getLigneIntelligence calls this
        /// with false.
        /// </summary>
        public Facture getInfoFacture(bool desactiveApprenti = false)
        {
            return _analyseur.ConstruitRetour(desactiveApprenti);
        }

        #region webservices
        /// <summary>
        /// Redefini un montant TTC sur la page de la facture en cours (appui manuel).
        /// </summary>
        public void DefiniTTC(int left, int top, int right, int bottom, int idPage = 1)
        {

            // Pages are numbered from 1 here. A page number past the end returns silently, leaving
            // the current page unchanged. pageEnCours is set before GetTexte, so the selected page
            // is the current one when the rectangle is read.
            if (idPage > _analyseur.ocrDoc.pages.Length) return;
            _analyseur.pageEnCours = _analyseur.ocrDoc.pages[idPage - 1];
            //zone de texte désigné par l'utilisateur
            var zone = _analyseur.GetTexte(left, top, right, bottom);
            // An empty rectangle, or one where RecoMontant finds no amount, changes nothing. When
            // several amounts are found, only the first becomes the TTC.
            if (zone == null) return;
            var foundMontants = _analyseur.RecoMontant(zone.caracteres);
            if (foundMontants == null || foundMontants.Count == 0) return;
            _analyseur.ChangeTTC(foundMontants[0]);
            // The full analysis is rerun on the same document without clearing Data first, so the
            // other results are recomputed around the forced TTC.
            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }

        /// <summary>
        /// Forces the TTC by value. Among known amounts with that value, the one whose word ends
        /// latest in the OCR stream (highest nbocrfin) gives the position. Example: the value 12345
        /// read twice, with words ending at indexes 40 and 210, takes the occurrence ending at 210.
        /// The found position is wrapped in a new Montant rather than reusing the existing amount
        /// object.
        /// </summary>
        public void DefiniTTC(int montant)
        {
            var mot = _analyseur.Data.Chiffres.Where(T => T.value == montant).OrderByDescending(T => T.position.nbocrfin).Select(T => T.position).FirstOrDefault();
            if (mot == null)
            {// si pas trouvé on cree la position  
                // With no known amount of that value, the number's text is searched in the
                // document. A nearest occurrence is chosen only when exactly one TTC keyword is
                // configured and found, using Utils.CalculDistance from that keyword. In every
                // other case mot stays null, and the Montant constructor gives the amount an empty
                // positionMot.
                var positionsProbables = _analyseur.RechMotCle(montant.ToString(), false);
                if (positionsProbables != null)
                {
                    if (_analyseur.Configuration.MotsTTC.Count == 1)
                    {
                        var posMot = _analyseur.RechMotCle(_analyseur.Configuration.MotsTTC.First(), false).FirstOrDefault();

                        if (posMot != null)
                            mot = positionsProbables.OrderBy(X => Utils.CalculDistance(X, posMot)).FirstOrDefault();
                    }

                }

                var toBeAddMontant = new Montant(montant, mot, null);
                // The new amount is also stored in Data.Chiffres, so a later call with the same
                // value takes the first branch and finds it there.
                _analyseur.Data.Chiffres.Add(toBeAddMontant);
                _analyseur.ChangeTTC(toBeAddMontant);
            }
            else _analyseur.ChangeTTC(new Montant(montant, mot, null));

            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }
        /// <summary>
        /// Follows the same flow as the rectangle form of DefiniTTC: page bounds check, zone read,
        /// first recognised amount. The VAT rate taux is passed with the amount to ChangeHT, and
        /// then the full analysis is rerun.
        /// </summary>
        public void DefiniHT(int taux, int left, int top, int right, int bottom, int idPage = 1)
        {
            if (idPage > _analyseur.ocrDoc.pages.Length) return;
            _analyseur.pageEnCours = _analyseur.ocrDoc.pages[idPage - 1];
            //zone de texte désigné par l'utilisateur
            var zone = _analyseur.GetTexte(left, top, right, bottom);
            if (zone == null) return;
            var foundMontants = _analyseur.RecoMontant(zone.caracteres);
            if (foundMontants == null || foundMontants.Count == 0) return;
            _analyseur.ChangeHT(taux, foundMontants[0]);
            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }
        /// <summary>
        /// Works like DefiniTTC by value, but with no keyword-based search. An unknown value is
        /// added to Data.Chiffres with an empty position before ChangeHT receives it.
        /// </summary>
        public void DefiniHT(int taux, int montant)
        {
            var mot = _analyseur.Data.Chiffres.Where(T => T.value == montant).OrderByDescending(T => T.position.nbocrfin).Select(T => T.position).FirstOrDefault();
            if (mot == null)
            {
                // Passing null for the position makes the constructor create an empty positionMot,
                // so the comparison code can still read nbocrdebut, which is 0.
                var toBeAddMontant = new Montant(montant, null);
                _analyseur.Data.Chiffres.Add(toBeAddMontant);
                _analyseur.ChangeHT(taux, toBeAddMontant);
            }
            else _analyseur.ChangeHT(taux, new Montant(montant, mot, null));

            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }

        /// <summary>
        /// Mirrors the rectangle form of DefiniHT for the VAT amount of rate taux. Only the first
        /// amount found in the zone is used, and a page past the end or an empty zone returns
        /// early.
        /// </summary>
        public void DefiniTVA(int taux, int left, int top, int right, int bottom, int idPage = 1)
        {
            if (idPage > _analyseur.ocrDoc.pages.Length) return;
            _analyseur.pageEnCours = _analyseur.ocrDoc.pages[idPage - 1];
            //zone de texte désigné par l'utilisateur
            var zone = _analyseur.GetTexte(left, top, right, bottom);
            if (zone == null) return;
            var foundMontants = _analyseur.RecoMontant(zone.caracteres);
            if (foundMontants == null || foundMontants.Count == 0) return;
            _analyseur.ChangeTVA(taux, foundMontants[0]);
            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }

        /// <summary>
        /// Mirrors DefiniHT by value: a known occurrence supplies the position, otherwise a
        /// position-less amount is added to Data.Chiffres. The whole analysis then reruns.
        /// </summary>
        public void DefiniTVA(int taux, int montant)
        {
            var mot = _analyseur.Data.Chiffres.Where(T => T.value == montant).OrderByDescending(T => T.position.nbocrfin).Select(T => T.position).FirstOrDefault();
            if (mot == null)
            {
                var toBeAddMontant = new Montant(montant, null);
                _analyseur.Data.Chiffres.Add(toBeAddMontant);
                _analyseur.ChangeTVA(taux, toBeAddMontant);
            }
            else _analyseur.ChangeTVA(taux, new Montant(montant, mot, null));

            _analyseur.Analyser(_analyseur.ocrDoc, false);
        }

        /// <summary>
        /// Unlike the amount setters, the whole selected zone is handed to ChangePiece without
        /// extracting anything from it, and no reanalysis follows.
        /// </summary>
        public void DefiniPiece(int left, int top, int right, int bottom, int idPage = 1)
        {
            if (idPage > _analyseur.ocrDoc.pages.Length) return;
            _analyseur.pageEnCours = _analyseur.ocrDoc.pages[idPage - 1];
            //zone de texte désigné par l'utilisateur
            var zone = _analyseur.GetTexte(left, top, right, bottom);
            if (zone == null) return;
            _analyseur.ChangePiece(zone);
        }
        /// <summary>
        /// Searches the piece text with RechMotCle's default options and keeps the occurrence that
        /// comes earliest in OCR order. An unknown text, or a search returning null or nothing,
        /// leaves the analysis unchanged.
        /// </summary>
        public void DefiniPiece(string numeroPiece)
        {
            positionMot mot = null;
            var motsTrouves = _analyseur.RechMotCle(numeroPiece);
            if (motsTrouves != null && motsTrouves.Length > 0)
                mot = motsTrouves.OrderBy(T => T.nbocrdebut).FirstOrDefault();

            if (mot == null) return;

            _analyseur.ChangePiece(mot);
        }
        /// <summary>
        /// Parses the selected zone with ExtractDate's counterpart ExtraireDate, tags the date with
        /// the page, and adds it to Data.fulldates before delegating to the DateTime overload.
        /// Adding it first is what lets that overload find a position for a date the analysis did
        /// not list, for example one found on another page.
        /// </summary>
        public void DefiniDate(int left, int top, int right, int bottom, int idPage = 1)
        {
            if (idPage > _analyseur.ocrDoc.pages.Length) return;
            _analyseur.pageEnCours = _analyseur.ocrDoc.pages[idPage - 1];
            //zone de texte désigné par l'utilisateur
            var zone = _analyseur.GetTexte(left, top, right, bottom);
            if (zone == null) return;
            var dateEpure = _analyseur.ExtraireDate(zone);
            if (dateEpure == null) return;
            dateEpure.idPage = idPage;
            bool alreadyIn = false;

            // rajout manuel de date pour alimenter la liste des possibilites de dates , dans le cas de changement de pages par exemple
            if (_analyseur.Data.fulldates != null && _analyseur.Data.fulldates.Count > 0)
            {
                // Duplicates are judged by their text, not their value, so the same date written
                // differently is added as a second candidate.
                alreadyIn = _analyseur.Data.fulldates.Any(T => T.text == dateEpure.text);
            }

            if (!alreadyIn)
            {
                _analyseur.Data.fulldates.Add(dateEpure);
            }
            // The final selection is made by value. If another candidate holds the same instant,
            // the first such candidate in the list is the one used.
            DefiniDate(dateEpure.value);
        }

        /// <summary>
        /// Stores the date as current, then looks for a candidate with exactly the same Ticks, so
        /// the time of day must match too. A match becomes the only entry in Data.dates. When a
        /// third party is selected, the match is also saved as its forced date zone, converted to
        /// page percentages. Without a match, only dateencours changes. In both cases the amounts
        /// are analysed again, but the full analysis does not rerun.
        /// </summary>
        public void DefiniDate(DateTime Date)
        {
            _analyseur.dateencours = Date;
            var mot = _analyseur.Data.fulldates.Where(T => T.value.Ticks == Date.Ticks).FirstOrDefault();
            if (mot != null)
            {
                _analyseur.Data.dates = new List<positionMotDate> { mot };
                if (_analyseur.tiersencours != null)
                {
                    _analyseur.tiersencours.Date = new BRIDATOMirf.Tiers.positionApprentissage(mot, _analyseur.ocrDoc) { bforce = true };
                }

            }
            _analyseur.AnalyserMontants();// la date fixé par l'utilisateur impacte les montants
        }


        /// <summary>
        /// These static members only forward to ExtracteurFactures and touch no analyser state, so
        /// they can be called without an instance.
        /// </summary>
        public static List<positionMot> getInfoNumPage(OCRCaractere[] lesCaracts, int idPage)
        {
            return ExtracteurFactures.getInfoNumPage(lesCaracts, idPage);
        }

        public static List<positionMot> getInfoNumPageRattrapage(OCRCaractere[] lesCaracts, int idPage)
        {
            return ExtracteurFactures.getInfoNumPageRattrapage(lesCaracts, idPage);
        }

        public static bool isSameTexteSameRegionIdRegex(positionMot mot1, positionMot mot2)
        {
            return ExtracteurFactures.isSameTexteSameRegionIdRegex(mot1, mot2);
        }

        public static int getIdRegeEx(string info)
        {
            return ExtracteurFactures.getIdRegeEx(info);
        }

        public static int getNumeroPage(string regExTexte)
        {
            return ExtracteurFactures.getNumeroPage(regExTexte);
        }

        public static int getMaxPage(string regExTexte)
        {
            return ExtracteurFactures.getMaxPage(regExTexte);
        }

        #endregion en cas de facture multi facture la page courante de l'analyseur

        /// <summary>
        /// Découpe un document OCRDocument en plusieurs documents OCRDocument
        /// </summary>
        /// <param name="monDoc"></param>
        /// <returns></returns>
        public static OCRDocument[] Decoupe(OCRDocument monDoc)
        {

            // Pure forward. The split is done entirely by ExtracteurFactures.
            return ExtracteurFactures.Decoupe(monDoc);
        }

        /// <summary>
        /// Both grouping flags default to false and are passed through unchanged.
        /// </summary>
        public static BRIDATOMirf.DocumentAnalyse[] DecoupeDocumentAnalyse(BRIDATOMirf.DocumentAnalyse documentAnalyse, bool regroupementAggressif = false, bool regroupementTresAggressif = false)
        {
            return ExtracteurFactures.DecoupeDocumentAnalyse(documentAnalyse, regroupementAggressif, regroupementTresAggressif);
        }

        /// <summary>
        /// Same signature and defaults as DecoupeDocumentAnalyse, but routed to the weighting
        /// variant of the extractor.
        /// </summary>
        public static BRIDATOMirf.DocumentAnalyse[] DecoupeDocumentAnalysePonderation(BRIDATOMirf.DocumentAnalyse documentAnalyse, bool regroupementAggressif = false, bool regroupementTresAggressif = false)
        {
            return ExtracteurFactures.DecoupeDocumentAnalysePonderation(documentAnalyse, regroupementAggressif, regroupementTresAggressif);
        }

        /// <summary>
        /// Renvoi le DocumentAnalyse d'un document. S'il n'existe pas, on le demarre l'analyse et on le renvoi ce resultat.
        ///  Dans le cas d'une Facture 2x, il n'y a qu'une page par process.
        /// </summary>
        /// <param name="mirf"></param>
        /// <param name="ocrDocument"></param>
        /// <returns></returns>
        public static DocumentAnalyse getDocumentAnalye(BRIDATOMirf mirf, OCRDocument ocrDocument)
        {
            // The instance is passed along, so the extractor can run an analysis with it when none
            // exists yet. That analysis overwrites the instance's previous results.
            return ExtracteurFactures.getDocumentAnalye(mirf, ocrDocument);
        }
        #endregion

        /// <summary>
        /// Returns the first page-number word found by the last analysis. When there is none, it
        /// returns a fresh PositionMotPage with noPage and nbPagesMax at 0, so an empty result
        /// never comes back as null.
        /// </summary>
        public PositionMotPage GetMotPageInfo()
        {
            if (_analyseur.Data.motsPages == null || _analyseur.Data.motsPages.Count < 1)
                return new PositionMotPage();
            return _analyseur.Data.motsPages[0];
        }

        /// <summary>
        /// True only when the top-ranked piece candidate has the same text as the first candidate
        /// flagged isSameAsUsual. Example: with candidates A then B, where only B is flagged and
        /// the texts differ, the result is false. If A is flagged, the result is true. A null or
        /// empty list gives false.
        /// </summary>
        public bool IsRegexUsual()
        {
            if (_analyseur.Data.Pieces != null && _analyseur.Data.Pieces.Count > 0)
            {
                if (_analyseur.Data.Pieces.Any(X => X.isSameAsUsual))
                {
                    var pieceUsuelle = _analyseur.Data.Pieces.Where(X => X.isSameAsUsual).FirstOrDefault();
                    if (_analyseur.Data.Pieces[0].text == pieceUsuelle.text)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only at the top-ranked piece candidate. Flags on lower candidates are ignored.
        /// </summary>
        public bool IsFromApprentissage()
        {
            if (_analyseur.Data.Pieces != null && _analyseur.Data.Pieces.Count > 0 && _analyseur.Data.Pieces[0].isFromApprentissage)
                return true;
            return false;
        }

        /// <summary>
        /// Retourne les mots entourant la cible : [0] bas, [1] droite, [2] haut, [3] gauche
        /// </summary>
        public positionMot[] getSurroundingTexte(positionMot cible)
        {
            var voisins = new positionMot[4];
            // Each search window takes its size from the target word plus a 10-unit margin.
            // Example: a word at left 100, right 160, top 50, bottom 70 gives a left window from x
            // 30 to 100 and a bottom window from y 70 to 100, each matching the word's extent on
            // the other axis.
            int largeur = cible.right - cible.left;
            int hauteur = cible.bottom - cible.top;
            int marge = 10;

            // Whatever GetTexte hits is widened to a whole word by GetMotComplet. Missing text
            // stays null, and GetMotComplet tags the word with the analyser's current page.
            var motGauche = GetMotComplet(_analyseur.GetTexte(cible.left - largeur - marge, cible.top, cible.left, cible.bottom, marge));
            var motBas = GetMotComplet(_analyseur.GetTexte(cible.left, cible.bottom, cible.right, cible.bottom + hauteur + marge, marge));
            var motDroite = GetMotComplet(_analyseur.GetTexte(cible.right, cible.top, cible.right + largeur + marge, cible.bottom, marge));
            var motHaut = GetMotComplet(_analyseur.GetTexte(cible.left, cible.top - hauteur - marge, cible.right, cible.top, marge));

            // The slots are filled in the order bottom, right, top, left, whatever order the
            // windows were computed in. getInfoStats and GetSurroundRegex keep these slots.
            voisins[0] = motBas;
            voisins[1] = motDroite;
            voisins[2] = motHaut;
            voisins[3] = motGauche;
            return voisins;
        }

        /// <summary>
        /// Reads exactly four slots, so the input must have at least four entries. A null neighbour
        /// gives a null string in the same slot.
        /// </summary>
        public string[] surroundingTexteToString(positionMot[] tableauSurrounding)
        {
            var textes = new string[4];
            for (int i = 0; i < 4; i++)
            {
                textes[i] = tableauSurrounding[i]?.text;
            }
            return textes;
        }

        /// <summary>
        /// Etend un mot partiel jusqu'aux séparateurs qui l'entourent
        /// </summary>
        private positionMot GetMotComplet(positionMot motPartiel)
        {
            // A partial word starting at OCR index 0 is treated like a missing one and gives null,
            // as does null input.
            if (motPartiel == null || motPartiel.nbocrdebut == 0) return null;

            var mot = new positionMot();
            mot.idPage = _analyseur.IdPageEnCour;
            mot.nbocrdebut = motPartiel.nbocrdebut;
            // Only the first character of the partial word seeds the search, so its own length
            // does not matter. The word then grows backward and forward until a space, a '?', or
            // either end of the character array.
            int index = mot.nbocrdebut;
            mot.caracteres.Add(_analyseur.caracts[index]);
            var texte = new StringBuilder();
            texte.Append(_analyseur.caracts[mot.nbocrdebut].text);

            // Example: for characters N,o,space,F,A,C,1,2 with the seed at index 4 ('A'), the word
            // grows back to index 3 and forward to index 7. The result is "FAC12", with nbocrdebut
            // 3 and nbocrfin 7, both inclusive.
            while (index > 0 && _analyseur.caracts[index - 1].text != ' ' && _analyseur.caracts[index - 1].text != '?')
            {
                mot.caracteres.Insert(0, _analyseur.caracts[index - 1]);
                texte.Insert(0, _analyseur.caracts[index - 1].text);
                index--;
            }
            mot.nbocrdebut = index;

            index = motPartiel.nbocrdebut;
            while (index < _analyseur.caracts.Length - 1 && _analyseur.caracts[index + 1].text != ' ' && _analyseur.caracts[index + 1].text != '?')
            {
                mot.caracteres.Add(_analyseur.caracts[index + 1]);
                texte.Append(_analyseur.caracts[index + 1].text);
                index++;
            }
            mot.nbocrfin = index;

            mot.text = texte.ToString();
            // The horizontal bounds come from the first and last characters reached, while top and
            // bottom are copied from the partial word rather than recomputed.
            mot.left = _analyseur.caracts[mot.nbocrdebut].left;
            mot.top = motPartiel.top;
            mot.bottom = motPartiel.bottom;
            mot.right = _analyseur.caracts[index].right;
            return mot;
        }

        /// <summary>
        /// Tests multiset equality: both collections must hold the same elements the same number of
        /// times, in any order, using the element type's default equality and hashing. Example:
        /// {a,a,b} against {a,b,a} is true, while {a,a,b} against {a,b,b} is false, because the
        /// second b finds its count already at zero.
        /// </summary>
        public static bool UnorderedEqual<T>(ICollection<T> a, ICollection<T> b)
        {
            // Different sizes fail immediately, before any counting.
            if (a.Count != b.Count) return false;

            var compteurs = new Dictionary<T, int>();
            foreach (T element in a)
            {
                int nb;
                if (compteurs.TryGetValue(element, out nb))
                    compteurs[element] = nb + 1;
                else
                    compteurs.Add(element, 1);
            }
            foreach (T element in b)
            {
                int nb;
                if (compteurs.TryGetValue(element, out nb))
                {
                    if (nb == 0) return false;
                    compteurs[element] = nb - 1;
                }
                else
                {
                    return false;
                }
            }
            foreach (int nb in compteurs.Values)
            {
                if (nb != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the first match of regexStr in str has the same length as str, meaning that
        /// the match covers the whole string. Example: the pattern [0-9]+ gives true on "123" and
        /// false on "12a". An invalid pattern or a null argument throws inside the try and gives
        /// false.
        /// </summary>
        public bool IsStringRegexMatched(string regexStr, string str)
        {
            try
            {
                if (Regex.Match(str, regexStr).Value.Length == str.Length)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Converts each non-null neighbour text with Utils.ReverseRegex. The bottom, right, top
        /// and left slots are kept, and null slots stay null.
        /// </summary>
        private string[] GetSurroundRegex(string[] surroundText)
        {
            var regexs = new string[4];
            for (int i = 0; i < surroundText.Length; i++)
            {
                if (surroundText[i] != null)
                    regexs[i] = Utils.ReverseRegex(surroundText[i]);
            }
            return regexs;
        }

        /// <summary>
        /// Measures only the horizontal gap between left edges. The vertical position plays no
        /// part, so characters on different lines can count as close.
        /// </summary>
        public int calculDistanceCarac(OCRCaractere c1, OCRCaractere c2)
        {
            return Math.Abs(c1.left - c2.left);
        }

        /// <summary>
        /// Splits a character list into runs in which each next character's left edge is less than
        /// distance away from the previous one. The runs are then sorted, largest first. Example:
        /// left edges 0, 8, 16, 60, 68 with distance 20 give [0,8,16] and [60,68]. Gaps are only
        /// measured between consecutive entries, so the result depends on the list order. An empty
        /// list gives no runs.
        /// </summary>
        public List<List<OCRCaractere>> segmenteCaracteres(List<OCRCaractere> cars, int distance)
        {
            var segments = new List<List<OCRCaractere>>();
            var segmentEnCours = new List<OCRCaractere>();
            int nbCars = cars.Count;
            for (int i = 0; i < nbCars; i++)
            {
                if (i == nbCars - 1)
                {
                    segmentEnCours.Add(cars[i]);
                    segments.Add(segmentEnCours);
                }
                else if (calculDistanceCarac(cars[i], cars[i + 1]) < distance)
                {
                    segmentEnCours.Add(cars[i]);
                }
                else
                {
                    segmentEnCours.Add(cars[i]);
                    segments.Add(segmentEnCours);
                    segmentEnCours = new List<OCRCaractere>();
                }
            }
            // LINQ ordering is stable, so runs of equal size keep their original left-to-right
            // order.
            segments = segments.OrderByDescending(X => X.Count).ToList();
            return segments;
        }

        /// <summary>
        /// Returns the flag that the last analysis left in Data. No new analysis is started.
        /// </summary>
        public bool isRecognizeByML()
        {
            return _analyseur.Data.isTierRecoML;
        }

        /// <summary>
        /// Remplace les montants retenus par ceux des listes TTC, HT et TVA correspondants (pour récupérer leurs mots clefs)
        /// </summary>
        public void mappageMotclefs()
        {
            // Only the top-ranked invoice total is touched. A candidate replaces the retained
            // amount when both its value and its OCR start index are equal. Example: a retained
            // TTC of 1200 starting at index 57 is swapped for the TTC-list entry with the same
            // value and start, and later reads see that entry's motClef. Without a match, the
            // retained amount stays as it is.
            if (_analyseur.Data.montantsFacture.Count > 0)
            {
                var montantFacture = _analyseur.Data.montantsFacture[0];

                var ttc = _analyseur.Data.TTC.FirstOrDefault(X => X.value == montantFacture.TTC.value && X.position.nbocrdebut == montantFacture.TTC.position.nbocrdebut);
                if (ttc != null)
                    montantFacture.TTC = ttc;

                foreach (MontantHT montantHT in montantFacture.HT)
                {
                    var ht = _analyseur.Data.HT.FirstOrDefault(X => X.value == montantHT.HT.value && X.position.nbocrdebut == montantHT.HT.position.nbocrdebut);
                    if (ht != null)
                        montantHT.HT = ht;

                    var tva = _analyseur.Data.TVA.FirstOrDefault(X => X.value == montantHT.TVA.value && X.position.nbocrdebut == montantHT.TVA.position.nbocrdebut);
                    if (tva != null)
                        montantHT.TVA = tva;
                }
            }
        }

        /// <summary>
        /// Runs mappageMotclefs first, which changes Data.montantsFacture[0] in place, so that the
        /// keyword fields can be filled. It then gathers the value, relative position and neighbour
        /// texts of the top-ranked TTC, VAT lines, date and piece into one record. Positions are
        /// percentages of the analyser's iLargeur and iHauteur. Parts the analysis did not find
        /// keep the defaults set by the InfoStats constructor.
        /// </summary>
        public InfoStats getInfoStats()
        {
            var stats = new InfoStats();
            mappageMotclefs();
            if (_analyseur.Data.montantsFacture.Count > 0)
            {
                var montantFacture = _analyseur.Data.montantsFacture[0];
                stats.ValeurTTC = montantFacture.TTC.value;
                stats.SurroundTTC = surroundingTexteToString(getSurroundingTexte(montantFacture.TTC.position));
                stats.SurroundTTCRegex = GetSurroundRegex(stats.SurroundTTC);
                stats.PositionTTC = new zoneRelative(montantFacture.TTC.position, _analyseur.iLargeur, _analyseur.iHauteur);

                // Positions are gathered only when the first HT line's value is non-zero. Every
                // line is then included, even later zero lines, while the keyword lists only get
                // lines whose keyword exists, so PositionHT and clefHT can differ in length.
                if (montantFacture.HT[0].HT.value != 0)
                {
                    foreach (MontantHT montantHT in montantFacture.HT)
                    {
                        stats.PositionHT.Add(new zoneRelative(montantHT.HT.position, _analyseur.iLargeur, _analyseur.iHauteur));
                        if (montantHT.HT.motClef != null)
                        {
                            stats.clefHT.Add(montantHT.HT.motClef.text);
                            stats.clefHTpos.Add(montantHT.HT.motClef);
                        }
                        if (montantHT.TVA.motClef != null)
                        {
                            stats.clefTVA.Add(montantHT.TVA.motClef.text);
                            stats.clefTVApos.Add(montantHT.TVA.motClef);
                        }
                        stats.PositionTVA.Add(new zoneRelative(montantHT.TVA.position, _analyseur.iLargeur, _analyseur.iHauteur));
                    }
                }

                if (montantFacture.TTC.motClef != null)
                {
                    stats.clefTTC = montantFacture.TTC.motClef.text;
                    stats.clefTTCpos = montantFacture.TTC.motClef;
                }
            }

            // Distinct followed by Count > 0 holds exactly when the list is non-empty. The first
            // SIREN text is used both as Siren and, through ReverseRegex, as RegexPiece.
            if (_analyseur.Data.sirens.Distinct().Count() > 0)
            {
                stats.Siren = _analyseur.Data.sirens[0].text;
                stats.RegexPiece = Utils.ReverseRegex(_analyseur.Data.sirens[0].text);
            }

            if (_analyseur.Data.dates != null && _analyseur.Data.dates.Count > 0)
            {
                stats.PositionDate = new zoneRelative(_analyseur.Data.dates[0], _analyseur.iLargeur, _analyseur.iHauteur);
                stats.SurroundDate = surroundingTexteToString(getSurroundingTexte(_analyseur.Data.dates[0]));
                stats.SurroundDateRegex = GetSurroundRegex(stats.SurroundDate);
            }

            // The first piece candidate is described with its position, text and neighbours. Its
            // keyword text and position are copied only when present.
            if (_analyseur.Data.Pieces.Count > 0)
            {
                var piece = _analyseur.Data.Pieces[0];
                stats.PositionPiece = new zoneRelative(piece, _analyseur.iLargeur, _analyseur.iHauteur);
                stats.ValeurPiece = piece.text;
                stats.SurroundPiece = surroundingTexteToString(getSurroundingTexte(piece));
                stats.SurroundPieceRegex = GetSurroundRegex(stats.SurroundPiece);
                if (piece.motClef != null)
                {
                    stats.clefPiece = piece.motClef.text;
                    stats.clefPiecepos = piece.motClef;
                }
            }
            return stats;
        }

        /// <summary>
        /// Retourne l'intelligence connue du tiers [0] et celle déduite de l'analyse en cours [1]
        /// </summary>
        public IntelligenceTiers[] getLigneIntelligence()
        {
            // Slot 0 copies what the current third party already knows. Slot 1 is rebuilt from the
            // invoice produced by getInfoFacture(false). With no current third party, slot 0 keeps
            // null strings and Unknow directions, since Unknow is the enum's zero value.
            var lignes = new IntelligenceTiers[2];
            var intelligenceConnue = new IntelligenceTiers();
            var intelligenceAnalyse = new IntelligenceTiers();
            // Building the Facture here calls ConstruitRetour again on the current analyser state.
            Facture facture = getInfoFacture(false);

            if (_analyseur.tiersencours != null)
            {
                var intelligence = _analyseur.tiersencours.intelligence;
                intelligenceConnue.motClefPiece = intelligence.motClefPiece;
                intelligenceConnue.motClefTTC = intelligence.motClefTTC;
                intelligenceConnue.motClefHT = intelligence.motClefHT;
                intelligenceConnue.motClefTVA = intelligence.motClefTVA;
                intelligenceConnue.motClefDate = intelligence.motClefDate;
                intelligenceConnue.ModeleNumeroPiece = intelligence.ModeleNumeroPiece;
                intelligenceConnue.directionPiece = intelligence.directionPiece;
                intelligenceConnue.directionTTC = intelligence.directionTTC;
                intelligenceConnue.directionHT = intelligence.directionHT;
                intelligenceConnue.directionTVA = intelligence.directionTVA;
                intelligenceConnue.directionDate = intelligence.directionDate;
                intelligenceConnue.sirenTiers = _analyseur.tiersencours.siren;
                // Both slots receive the third party's SIREN. Slot 1 falls back to the first SIREN
                // read on the invoice only when this value is empty.
                intelligenceAnalyse.sirenTiers = _analyseur.tiersencours.siren;
            }

            if (facture.Piece != null)
            {
                if (facture.MetaPiece.motClef != null)
                {
                    // A '?' in a keyword text becomes a space, which matches GetMotComplet
                    // treating '?' as a word break.
                    intelligenceAnalyse.motClefPiece = facture.MetaPiece.motClef.text.Replace("?", " ");
                    intelligenceAnalyse.directionPiece = facture.MetaPiece.motClef.direction;
                }
                intelligenceAnalyse.ModeleNumeroPiece = facture.Piece.text;
            }

            if (facture.Montant != null && facture.Montant.TTC != null && facture.Montant.TTC.motClef != null)
            {
                if (!string.IsNullOrEmpty(facture.Montant.TTC.motClef.text))
                    intelligenceAnalyse.motClefTTC = facture.Montant.TTC.motClef.text.Replace("?", " ");
                intelligenceAnalyse.directionTTC = facture.Montant.TTC.motClef.direction;
            }

            // Only the first HT line is learnt, and only when its value is non-zero and it has a
            // keyword. The same rule holds for the VAT part below.
            if (facture.Montant != null && facture.Montant.HT != null && facture.Montant.HT[0].HT.value != 0 && facture.Montant.HT[0].HT.motClef != null)
            {
                if (!string.IsNullOrEmpty(facture.Montant.HT[0].HT.motClef.text))
                    intelligenceAnalyse.motClefHT = facture.Montant.HT[0].HT.motClef.text.Replace("?", " ");
                intelligenceAnalyse.directionHT = facture.Montant.HT[0].HT.motClef.direction;
            }

            if (facture.Montant != null && facture.Montant.HT != null && facture.Montant.HT[0].TVA.value != 0 && facture.Montant.HT[0].TVA.motClef != null)
            {
                if (!string.IsNullOrEmpty(facture.Montant.HT[0].TVA.motClef.text))
                    intelligenceAnalyse.motClefTVA = facture.Montant.HT[0].TVA.motClef.text.Replace("?", " ");
                intelligenceAnalyse.directionTVA = facture.Montant.HT[0].TVA.motClef.direction;
            }

            // Whether a date was found or not, slot 1 ends with no date keyword and the direction
            // Unknow.
            if (facture.date != null)
            {
                intelligenceAnalyse.motClefDate = null;
                intelligenceAnalyse.directionDate = directionRecherche.Unknow;
            }

            if (string.IsNullOrEmpty(intelligenceAnalyse.sirenTiers) && facture.Sirens != null && facture.Sirens.Length != 0)
            {
                intelligenceAnalyse.sirenTiers = facture.Sirens[0].text;
            }

            lignes[0] = intelligenceConnue;
            lignes[1] = intelligenceAnalyse;
            return lignes;
        }

        /// <summary>
        /// Classe permettant la sérialisation des informations propres à une PageAnalysee afin de les conserver.
        /// </summary>
        /// <remarks>Serialize l'information du mot Page</remarks>
        public class Jointer
        {
            /// <summary>
            /// leMot must be set before FillUniqueId is called, since the id is built from its
            /// fields.
            /// </summary>
            public positionMot leMot;
            public string leCheminDuMir;
            public OCRCaractere[] lesCaracteres;
            public string uniqueId;
            public string leCheminDuPDF;
            public int leNumDePage;
            public int idDeDecoupage; // si non 0 fait partie d'un découpage afin de savoir l'ordre précedent
            public int classeConfidence; // 0 nable pas trouvé 1 non trouvé dans ligne 2 trouvé par ligne
            public Facture facture;


            /// <summary>
            /// Concatenates left, top, right, bottom and text with no separator. Example: left 10,
            /// top 20, right 30, bottom 40 and text "P1" give "10203040P1".
            /// </summary>
            public void FillUniqueId()
            {
                uniqueId = this.leMot.left.ToString() + this.leMot.top.ToString() + this.leMot.right.ToString() + this.leMot.bottom.ToString() + this.leMot.text;
            }

            /// <summary>
            /// The default value is the four-letter text "null", not a null reference.
            /// </summary>
            public string classe = "null";
        }

        public class PageAnalysee
        {
            public OCRPage ocrPage { get; set; } // la page du OCRDocument
            public Facture facture { get; set; } // Resultat de l'analyse
            public positionMot motInformationNumeroPage { get; set; } // Une fois selectionnée, nous avons la position du numero de page.  
            public int idPage { get; set; }
            public int pageMax { get; set; }
            /// <summary>
            /// XmlSerializer needs this parameterless constructor to rebuild pages when a
            /// DocumentAnalyse is loaded.
            /// </summary>
            public PageAnalysee()
            { }

            public PageAnalysee(int id, OCRPage page, Facture fact)
            {
                this.idPage = id;
                this.ocrPage = page;
                this.facture = fact;
            }
        }

        public class DocumentAnalyse
        {
            public List<PageAnalysee> pagesAnalysees { get; set; } // liste des pages analysée V2
            /// <summary>
            /// Starts with an empty list, so pages can be added at once and deserialisation has a
            /// list to fill.
            /// </summary>
            public DocumentAnalyse()
            {
                pagesAnalysees = new List<PageAnalysee>();
            }

            /// <summary>
            /// Keeps the caller's list itself, so later changes to that list show up in this
            /// document.
            /// </summary>
            public DocumentAnalyse(List<PageAnalysee> lesPagesAnalysee)
            {
                this.pagesAnalysees = lesPagesAnalysee;
            }

            /// <summary>
            /// Writes BRIDATODocumentAnalyse.xml into the given folder, replacing any existing
            /// file. Any failure gives false instead of an exception.
            /// </summary>
            public bool SauvegardeDocumentAnalyse(string dirPath)
            {
                // The file name is fixed, so several documents saved to one folder leave only the
                // last one on disk.
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DocumentAnalyse));
                    using (StreamWriter writer = new StreamWriter(Path.Combine(dirPath, "BRIDATODocumentAnalyse.xml")))
                    {
                        serializer.Serialize(writer, this);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Returns null when the file is missing, when it cannot be read or parsed, or when its
            /// root is not a DocumentAnalyse. Callers have to test the result for null.
            /// </summary>
            public static DocumentAnalyse ChargeDocumentAnalyse(FileInfo filesXml)
            {
                try
                {
                    if (filesXml.Exists)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(DocumentAnalyse));
                        using (StreamReader reader = new StreamReader(filesXml.FullName))
                        {
                            return serializer.Deserialize(reader) as DocumentAnalyse;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// Page ids come back in the list's order, not sorted.
            /// </summary>
            public int[] GetIdPages()
            {
                return pagesAnalysees.Select(T => T.idPage).ToArray();
            }


            public bool isRegroupe { get; set; }
        }


        public class DocumentTraite
        {
            public OCRDocument ocrDocument { get; set; }
            public Facture facture { get; set; } // Resultat de l'analyse    
            public DocumentTraite()
            {
                this.ocrDocument = new OCRDocument();
                this.facture = new Facture();
            }

            /// <summary>
            /// Rebuilds this object's OCR pages from the analysed pages in list order, replacing
            /// what it held, then runs a full analysis on the given instance and keeps its invoice.
            /// That run also overwrites the instance's previous results. Any failure is rethrown as
            /// BRIDATOException carrying only the original message.
            /// </summary>
            public void ChargeDocumentTraitee(BRIDATOMirf mirf, DocumentAnalyse documentAnalyse)
            {
                try
                {
                    List<OCRPage> lesPages = new List<OCRPage>();
                    foreach (PageAnalysee D in documentAnalyse.pagesAnalysees)
                    {
                        lesPages.Add(D.ocrPage);
                    }

                    ocrDocument.pages = lesPages.ToArray();
                    mirf.AnalyseMir(this.ocrDocument);
                    this.facture = mirf.getInfoFacture();
                }
                catch (Exception ex)
                {
                    throw new BRIDATO.Util.BRIDATOException(ex.Message);
                }
            }
        }


        public class FactureTraitee
        {
            public OCRDocument ocrDocument { get; set; }
            public Facture facture { get; set; } // Resultat de l'analyse  
            public bool isFactureX { get; set; }
            public bool isComplete { get; set; }

            public FactureTraitee() { }
            /// <summary>
            /// isComplete is true only when the invoice, its date and its Emails array exist and
            /// the date text is non-empty. Amounts and the piece number are not checked, and an
            /// empty Emails array still counts.
            /// </summary>
            public FactureTraitee(OCRDocument ocrDoc, Facture fact, bool factureX = false)
            {
                this.ocrDocument = ocrDoc;
                this.facture = fact;
                this.isFactureX = factureX;

                if (fact != null && fact.date != null && fact.Emails != null && !string.IsNullOrEmpty(fact.date.text))
                {
                    isComplete = true;
                }
                else
                {
                    isComplete = false;
                }
            }

            /// <summary>
            /// Uses the same fixed-name, overwrite-and-return-false scheme as DocumentAnalyse, with
            /// its own file name.
            /// </summary>
            public bool SauvegardeFactureTraitee(string dirPath)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(FactureTraitee));
                    using (StreamWriter writer = new StreamWriter(Path.Combine(dirPath, "BRIDATOFactureTraitee.xml")))
                    {
                        serializer.Serialize(writer, this);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Returns null on a missing file, a read or parse error, or a wrong root type.
            /// </summary>
            public static FactureTraitee ChargeFactureTraitee(FileInfo filesXml)
            {
                try
                {
                    if (filesXml.Exists)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(FactureTraitee));
                        using (StreamReader reader = new StreamReader(filesXml.FullName))
                        {
                            return serializer.Deserialize(reader) as FactureTraitee;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
        }
        public class InfoStats
        {
            public string Siren { get; set; }
            public zoneRelative PositionTTC { get; set; }
            public List<zoneRelative> PositionHT { get; set; }
            public List<zoneRelative> PositionTVA { get; set; }
            public zoneRelative PositionDate { get; set; }
            public zoneRelative PositionPiece { get; set; }
            public int ValeurTTC { get; set; }
            public string ValeurPiece { get; set; }

            public string RegexPiece { get; set; }

            public string clefTTC { get; set; }
            public positionMot clefTTCpos { get; set; }
            public List<string> clefHT { get; set; }
            public List<positionMot> clefHTpos { get; set; }
            public List<string> clefTVA { get; set; }
            public List<positionMot> clefTVApos { get; set; }
            public string clefPiece { get; set; }
            public positionMot clefPiecepos { get; set; }

            public string[] SurroundTTC { get; set; }

            public string[] SurroundTTCRegex { get; set; }
            public string[] SurroundDate { get; set; }

            public string[] SurroundDateRegex { get; set; }
            public string[] SurroundPiece { get; set; }

            public string[] SurroundPieceRegex { get; set; }

            /// <summary>
            /// The lists are created up front so that getInfoStats can add to them directly.
            /// Scalar, position and array members stay null until set.
            /// </summary>
            public InfoStats()
            {
                this.PositionHT = new List<zoneRelative>();
                this.PositionTVA = new List<zoneRelative>();
                this.clefHT = new List<string>();
                this.clefHTpos = new List<positionMot>();
                this.clefTVA = new List<string>();
                this.clefTVApos = new List<positionMot>();
            }
        }
        public class TauxTVA : IComparable<TauxTVA>
        {
            public DateTime datefinvalidité;
            public DateTime datedebutvalidité;
            public int taux;

            public TauxTVA() { }
            public TauxTVA(DateTime debut, DateTime fin, int taux)
            {
                this.datefinvalidité = fin;
                this.datedebutvalidité = debut;
                this.taux = taux;
            }

            /// <summary>
            /// Sorts higher rates first, then later start dates, then later end dates. Example: 20
            /// comes before 10, and of two entries at 20, the one starting later comes first. The
            /// result is 0 only when all three fields match, so a SortedSet keeps just one of two
            /// identical entries.
            /// </summary>
            public int CompareTo(TauxTVA other)
            {// trie par taux puis par date decroissants
                if (taux < other.taux) return 1;
                if (taux > other.taux) return -1;
                if (datedebutvalidité < other.datedebutvalidité) return 1;
                if (datedebutvalidité > other.datedebutvalidité) return -1;
                if (datefinvalidité < other.datefinvalidité) return 1;
                if (datefinvalidité > other.datefinvalidité) return -1;
                return 0;
            }

            /// <summary>
            /// Shows only the rate, so entries that differ only by their validity period print the
            /// same.
            /// </summary>
            public override string ToString() { return taux.ToString(); }
        }

        /// <summary>
        /// Compares words by their text alone and ignores position and page, so Distinct with this
        /// comparer keeps one word per distinct text.
        /// </summary>
        public class PositionMotComparer : IEqualityComparer<positionMot>
        {
            public bool Equals(positionMot x, positionMot y)
            {
                return x.text == y.text;
            }

            public int GetHashCode(positionMot obj)
            {
                return obj.text.GetHashCode();
            }
        }
        public class positionMotDate : positionMot
        {
            /// <summary>
            /// The parsed date. DefiniDate(DateTime) matches on its Ticks, so the time part counts.
            /// </summary>
            public DateTime value;
            public positionMot motClef;

            public positionMotDate(DateTime value)
            {
                this.value = value;
            }
            public positionMotDate()
            {
            }
        }
        public class PositionMotPage : positionMot
        {
            /// <summary>
            /// Both fields stay 0 in the parameterless form, which is what GetMotPageInfo returns
            /// when no page-number word was found.
            /// </summary>
            public int noPage;
            public int nbPagesMax;

            public PositionMotPage(int noPage, int nbPagesMax)
            {
                this.noPage = noPage;
                this.nbPagesMax = nbPagesMax;
            }
            public PositionMotPage()
            {
            }

        }
        /// <summary>
        /// XmlInclude lets XmlSerializer write and read these two subclasses wherever a positionMot
        /// field is declared, such as Jointer.leMot.
        /// </summary>
        [XmlInclude(typeof(PositionMotPage))]
        [XmlInclude(typeof(positionMotPiece))]
        public class positionMot : IEquatable<positionMot>
        {
            /// <summary>
            /// Inclusive start and end indexes into the analyser's character array, as
            /// GetMotComplet sets them. Montant sorts on nbocrdebut, and DefiniTTC by value on
            /// nbocrfin.
            /// </summary>
            public int nbocrdebut;
            public int nbocrfin;
            public List<OCRCaractere> caracteres;
            public int left;
            public int right;
            public int top;
            public int bottom;
            public string text;
            /// <summary>
            /// Numbered from 1. positionApprentissage maps 0 to the first page.
            /// </summary>
            public int idPage;
            public positionMot()
            {
                caracteres = new List<OCRCaractere>();
            }
            /// <summary>
            /// This constructor leaves caracteres null, unlike the parameterless one.
            /// </summary>
            public positionMot(int nbOcrDeb, int nbOcrFin, int idPg)
            {
                this.nbocrdebut = nbOcrDeb;
                this.nbocrfin = nbOcrFin;
                this.idPage = idPg;
            }
            public positionMot(int nbOcrDeb, int nbOcrFin, int lft, int rgt, int bot, int tp, string txt, int idPg, List<OCRCaractere> caracts)
            {
                this.nbocrdebut = nbOcrDeb;
                this.nbocrfin = nbOcrFin;
                this.left = lft;
                this.top = tp;
                this.right = rgt;
                this.bottom = bot;
                this.text = txt;
                this.idPage = idPg;
                this.caracteres = caracts;
            }

            /// <summary>
            /// A null or non-positionMot object goes through the typed Equals below and gives
            /// false.
            /// </summary>
            public override bool Equals(object obj)
            {
                var item = obj as positionMot;

                return Equals(item);
            }


            /// <summary>
            /// Equality uses the OCR indexes and the box only. Text, page and characters are
            /// ignored, so identical indexes and boxes on two pages compare equal.
            /// </summary>
            public bool Equals(positionMot other)
            {
                if (other != null && (this.nbocrdebut == other.nbocrdebut) && (this.nbocrfin == other.nbocrfin) && (this.left == other.left) && (this.top == other.top) && (this.right == other.right) && (this.bottom == other.bottom))
                {
                    return true;
                }
                return false;
            }


            /// <summary>
            /// Hashes the same six fields that Equals compares, so hash-based sets and dictionaries
            /// stay consistent with equality.
            /// </summary>
            public override int GetHashCode()
            {

                return (this.nbocrdebut, this.nbocrfin, this.left, this.top, this.right, this.bottom).GetHashCode();

            }
            /// <summary>
            /// Overloaded so that == on positionMot uses the field equality above instead of
            /// reference identity. The null checks keep null == null true.
            /// </summary>
            public static Boolean operator ==(positionMot lhs, positionMot rhs)
            {
                // Check for null on left side.
                if (Object.ReferenceEquals(lhs, null))
                {
                    if (Object.ReferenceEquals(rhs, null))
                    {
                        // null == null = true.
                        return true;
                    }

                    // Only the left side is null.
                    return false;
                }
                // Equals handles case of null on right side.
                return lhs.Equals(rhs);
            }

            public static bool operator !=(positionMot lhs, positionMot rhs)
            {
                return !(lhs == rhs);
            }

        }

        public class positionMotClef : positionMot
        {
            public positionMotClef()
            {
            }

            public directionRecherche direction { get; set; }

            /// <summary>
            /// The parameter order is left, right, bottom, top, passed to the base unchanged. This
            /// differs from the usual left, top, right, bottom order.
            /// </summary>
            public positionMotClef(directionRecherche direction, int nbOcrDeb, int nbOcrFin, int lft, int rgt, int bot, int tp, string txt, int idPg, List<OCRCaractere> caracts)
                : base(nbOcrDeb, nbOcrFin, lft, rgt, bot, tp, txt, idPg, caracts)
            {
                this.direction=direction;
            }

        }
        public class zoneRelative
        {
            public double left { get; set; }
            public double top { get; set; }
            public double right { get; set; }
            public double bot { get; set; }
            /// <summary>
            /// Converts a box in page units to percentages of the given width and height. Example:
            /// left 150 on a width of 600 gives 25.0. The arithmetic is done in double, so a zero
            /// size yields infinity or NaN rather than an exception.
            /// </summary>
            public zoneRelative(positionMot mot, int ilargeur, int ihauteur)
            {
                this.left = 100.0 * mot.left / ilargeur;
                this.top = 100.0 * mot.top / ihauteur; ;
                this.right = 100.0 * mot.right / ilargeur;
                this.bot = 100.0 * mot.bottom / ihauteur;
            }
        }

        /// <summary>
        /// Flat copy of a third party's learnt keywords and directions, plus its SIREN, filled by
        /// getLigneIntelligence.
        /// </summary>
        public class IntelligenceTiers
        {
            public string sirenTiers { get; set; }
            public string motClefTTC { get; set; }
            public directionRecherche directionTTC { get; set; }
            public string motClefHT { get; set; }
            public directionRecherche directionHT { get; set; }
            public string motClefPiece { get; set; }
            public directionRecherche directionPiece { get; set; }
            public string motClefDate { get; set; }
            public directionRecherche directionDate { get; set; }
            public string motClefTVA { get; set; }
            public directionRecherche directionTVA { get; set; }
            public string ModeleNumeroPiece { get; set; }

            public IntelligenceTiers()
            {
            }
        }

        public class Tiers
        {
            /// <summary>
            /// le proces utiliser pour la reconnaissance automatique de faux tiers (apprentissage du pourquoi des refus et le poid des positions).
            /// </summary>

            public intelligenceTiers intelligence;
            /// <summary>
            /// Neither this class nor its other code in this document reads or writes this value.
            /// </summary>
            public int diagnostic;

            /// <summary>
            /// la position ocr dans le document fournie par le tiers correspond au mot quand on doit forcer son utilisation 
            /// </summary>
            public positionMot position;


            /// <summary>
            /// Internal members such as this flag and tauxTVA are not serialized by XmlSerializer,
            /// which only handles public members.
            /// </summary>
            internal Boolean bfake = false;

            /// <summary>
            /// la lise des taux et leur date de validité potentiellement a partir d'une demande client ou de facture historique
            /// </summary>
            internal SortedSet<TauxTVA> tauxTVA;

            /// <summary>
            /// The string fields start empty rather than null, so setTiers can call ToUpper on
            /// compte for a third party built here.
            /// </summary>
            public string compte = "";
            public string libelle = "";
            public string siren = "";
            public string siret = "";
            public string tvaIntracomm = "";
            /// <summary>
            /// Filled by AjouteTiers from telephone, without separators.
            /// </summary>
            public string telephoneCorrige = "";
            public string telephone = "";

            public string libre = "";
            public string email = "";
            public string AdressePostal = "";
            public string CodePostal = "";
            public string Ville = "";

            public List<positionApprentissageHTTVA> HT;
            public List<positionApprentissageHTTVA> TVA;
            public positionApprentissage Date;
            public positionApprentissage Piece;
            public positionApprentissage TTC;
            /// <summary>
            /// intelligence always starts as an empty object, so it can be read without a null
            /// check.
            /// </summary>
            public Tiers()
            {
                this.intelligence = new intelligenceTiers();

            }
            public override string ToString()
            {
                return this.compte;
            }

            /// <summary>
            /// The set is created on first use. Since TauxTVA.CompareTo returns 0 for the same rate
            /// and dates, repeated entries are dropped.
            /// </summary>
            public void AjouteTauxTVA(DateTime debut, DateTime fin, int taux)
            {
                if (tauxTVA == null) tauxTVA = new SortedSet<TauxTVA>();

                tauxTVA.Add(new TauxTVA(debut, fin, taux));
            }
            /// <summary>
            /// Replaces any earlier date zone. Values are stored as given, in the same fields where
            /// the positionMot constructor stores page percentages.
            /// </summary>
            public void ajouteRecoDate(double left, double top, double right, double bottom, int page = 1)
            {
                this.Date = new positionApprentissage(left, top, right, bottom, page);
            }
            public void ajouteRecoPiece(double left, double top, double right, double bottom, int page = 1)
            {
                this.Piece = new positionApprentissage(left, top, right, bottom, page);
            }
            public void ajouteRecoTTC(double left, double top, double right, double bottom, int page = 1)
            {
                this.TTC = new positionApprentissage(left, top, right, bottom, page);
            }
            /// <summary>
            /// Each call adds one zone for its rate rather than replacing earlier zones, so one
            /// third party can learn several VAT lines.
            /// </summary>
            public void ajouteRecoHT(int taux, double left, double top, double right, double bottom, int page = 1)
            {
                if (this.HT == null)
                    this.HT = new List<positionApprentissageHTTVA>();
                this.HT.Add(new positionApprentissageHTTVA(new positionApprentissage(left, top, right, bottom, page), taux));
            }
            public void ajouteRecoTVA(int taux, double left, double top, double right, double bottom, int page = 1)
            {
                if (this.TVA == null)
                    this.TVA = new List<positionApprentissageHTTVA>();

                this.TVA.Add(new positionApprentissageHTTVA(new positionApprentissage(left, top, right, bottom, page), taux));
            }

            /// <summary>
            /// Position d'un label dans l'apprentissage
            /// </summary>
            public class positionApprentissage
            {
                public double left;
                public double right;
                public double top;
                public double bottom;
                public int idPage;
                /// <summary>
                /// Set by DefiniDate(DateTime) when the user fixes the date for the current third
                /// party.
                /// </summary>
                public bool bforce;
                public string regexMotCle;
                public positionApprentissage()
                {

                }
                public positionApprentissage(double left, double top, double right, double bottom, int idPage = 1)
                {
                    this.left = left;
                    this.top = top;
                    this.right = right;
                    this.bottom = bottom;
                    this.idPage = idPage;
                }

                /// <summary>
                /// Converts a found word into percentages of its own page, where idPage 0 maps to
                /// the first page. Example: left 300 on a page 1200 wide gives 25. idPage then
                /// takes the page's numeroPage. A null word leaves every field at its default.
                /// </summary>
                public positionApprentissage(positionMot mot, OCRDocument doc)
                {
                    if (mot != null)
                    {
                        OCRPage page = doc.pages[mot.idPage > 0 ? mot.idPage - 1 : 0];
                        this.left = 100.0 * mot.left / page.width;
                        this.top = 100.0 * mot.top / page.height;
                        this.right = 100.0 * mot.right / page.width;
                        this.bottom = 100.0 * mot.bottom / page.height;
                        this.idPage = page.numeroPage;
                        // Spaces and punctuation are dropped before ReverseRegex: "FA-12/3"
                        // becomes "FA123".
                        this.regexMotCle = Utils.ReverseRegex(new string(mot.caracteres.Select(T => T.text).Where(x => Char.IsLetterOrDigit(x)).ToArray()));
                    }

                }
            }

            public class positionApprentissageHTTVA
            {
                public positionApprentissage Zone;
                public int taux;

                public positionApprentissageHTTVA()
                {

                }

                public positionApprentissageHTTVA(positionApprentissage zone, int taux)
                {
                    this.Zone = zone;
                    this.taux = taux;
                }

                /// <summary>
                /// This overload rewrites the page of the zone object passed in, and the caller
                /// still holds a reference to that object.
                /// </summary>
                public positionApprentissageHTTVA(positionApprentissage zone, int taux, int page)
                {
                    this.Zone = zone;
                    this.Zone.idPage = page;
                    this.taux = taux;
                }

            }

            public class intelligenceTiers
            {
                public string ModeleNumeroPiece { get; set; }
                public directionRecherche directionTTC { get; set; }
                public string motClefTTC { get; set; }
                public directionRecherche directionPiece { get; set; }
                public string motClefPiece { get; set; }
                public directionRecherche directionHT { get; set; }
                public string motClefHT { get; set; }
                public directionRecherche directionTVA { get; set; }
                public string motClefTVA { get; set; }
                public directionRecherche directionDate { get; set; }
                public string motClefDate { get; set; }

                public intelligenceTiers()
                {

                }
            }


        }

        public class Montant : IComparable<Montant>
        {
            /// <summary>
            /// Amounts are integers, and the comparison code treats larger values as ranking first.
            /// </summary>
            public int value;
            public positionMot position;
            public positionMotClef motClef;

            /// <summary>
            /// option apprentissage force la comparaison lors de l'ajout
            /// </summary>

            public bool bForce;

            public Montant() { }
            /// <summary>
            /// A null position becomes an empty positionMot, so ComparePosition can read nbocrdebut
            /// without null checks. The keyword, however, may stay null.
            /// </summary>
            public Montant(int value, positionMot position = null, positionMotClef motClef = null, bool bForce = false)
            {
                this.value = value;
                this.position = position == null ? new positionMot() : position;
                this.motClef = motClef;
                this.bForce = bForce;
            }

            /// <summary>
            /// Forced amounts sort before unforced ones. Otherwise the order is set by
            /// ComparePosition. When two amounts tie there and one is forced, both become forced,
            /// so comparing changes the operands. Example: 1500 against 900 gives -1, so 1500 comes
            /// first in an ascending sort.
            /// </summary>
            public int CompareTo(Montant other)
            {

                var c = ComparePosition(other);
                if (c == 0)
                {
                    if (bForce || other.bForce)
                    {
                        bForce = true;// on force les deux si l'un des deux est force
                        other.bForce = true;
                        return 0;
                    }
                }
                if (bForce && !other.bForce)
                {
                    return -1;
                }
                if (!bForce && other.bForce)
                {
                    return 1;
                }

                return c;

            }

            /// <summary>
            /// The order is higher value first, then later OCR start, then an amount with a keyword
            /// before one without, then later keyword start. Example: two amounts of 900 starting
            /// at indexes 30 and 80 put the one at 80 first.
            /// </summary>
            int ComparePosition(Montant other)
            {
                if (this.value < other.value)
                    return 1;
                else if (this.value > other.value)
                    return -1;

                if (this.position.nbocrdebut < other.position.nbocrdebut)
                    return 1;
                else if (this.position.nbocrdebut > other.position.nbocrdebut)
                    return -1;
                if (this.motClef == null && other.motClef == null)
                    return 0;
                else if (this.motClef == null && other.motClef != null)
                    return 1;
                else if (this.motClef != null && other.motClef == null)
                    return -1;
                else if (this.motClef.nbocrdebut < other.motClef.nbocrdebut)
                    return 1;
                else if (this.motClef.nbocrdebut > other.motClef.nbocrdebut)
                    return -1;
                else
                    return 0;

            }

            public override string ToString()
            {
                return string.Format("Valeur : {0}", this.value);
            }

        }
        public class MontantHT
        {
            public int taux;
            public Montant HT;
            public Montant TVA;
            public MontantHT()
            {
            }
            public MontantHT(Montant HT, Montant TVA, int taux)
            {
                this.HT = HT;
                this.TVA = TVA;
                this.taux = taux;
            }
            /// <summary>
            /// Compares by value only: HT value, VAT value and rate. Positions and keywords are
            /// ignored, so the same line read in two places counts as equal, for example in
            /// Distinct.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is MontantHT autre && HT.value == autre.HT.value && TVA.value == autre.TVA.value && taux == autre.taux;
            }
            /// <summary>
            /// Hashes the same three values used by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return Tuple.Create(HT.value, TVA.value, taux).GetHashCode();
            }
            public override string ToString()
            {
                return String.Format("HT: {0} /TVA:{1} /TAUX:{2}", HT.value, TVA.value, taux);
            }
        }
        public class MontantFacture : IComparable<MontantFacture>
        {
            public Montant TTC;
            public MontantHT[] HT;

            /// <summary>
            /// Tiebreaker in CompareTo: a higher weighting ranks first when all forced counts and
            /// line counts are equal.
            /// </summary>
            public int ponderation;
            /// <summary>
            /// indique si la facture a un diagnostic ,si le montant TTC egale la somme des HT et des TVA
            /// </summary>
            public bool bdiagnostic
            {
                get
                {
                    int montant = 0;
                    foreach (MontantHT M in HT.Where(x => x != null))
                        montant += M.HT.value + M.TVA.value;

                    return TTC.value == montant;
                }
            }

            /// <summary>
            /// Earlier in sort order means: a forced TTC first, then more forced HT amounts, then
            /// more forced HT and VAT amounts together, then more VAT lines, then a higher
            /// weighting and, when weightings are equal, a higher TTC. Example: two unforced totals
            /// with two lines and one line put the two-line total first.
            /// </summary>
            public int CompareTo(MontantFacture other)
            {
                if (TTC.bForce && !other.TTC.bForce) return -1;
                if (!TTC.bForce && other.TTC.bForce) return 1;

                var count = HT.Select(T => T.HT).Where(T => T.bForce).Count();
                var o_count = other.HT.Select(T => T.HT).Where(T => T.bForce).Count();

                if (count > o_count)
                    return -1;
                else if (count < o_count)
                    return 1;

                // count already holds the forced HT amounts, so this step compares the combined
                // forced HT and VAT counts.
                count += HT.Select(T => T.TVA).Where(T => T.bForce).Count();
                o_count += other.HT.Select(T => T.TVA).Where(T => T.bForce).Count();


                if (count > o_count)
                    return -1;
                else if (count < o_count)
                    return 1;

                if (HT.Length > other.HT.Length)
                    return -1;
                else if (HT.Length < other.HT.Length)
                    return 1;
                else if (this.ponderation == other.ponderation)
                    return other.TTC.value - this.TTC.value;
                else
                    return other.ponderation - this.ponderation;
            }
        }

        public class positionMotPiece : positionMot
        {
            public int nberreur;
            /// <summary>
            /// Occurrence count, starting at 1 for a newly created candidate.
            /// </summary>
            public int nboccur = 1;
            public int nbsep;
            public string motcle = "";
            public positionMotClef motClef;
            public bool isSameAsUsual;
            public bool isFromApprentissage;
            public positionMotPiece()
            {
                this.nberreur = 0;
                this.nboccur = 1;
                this.nbsep = 0;
                this.motcle = "";
                this.motClef = null;
                this.isSameAsUsual = false;

            }

            /// <summary>
            /// Copies the base word fields. caracteres is shared with the source word, not copied.
            /// isSameAsUsual is reset, while the error, occurrence, separator and keyword fields
            /// keep their values.
            /// </summary>
            public void chargePositionMot(positionMot mot)
            {
                this.bottom = mot.bottom;
                this.left = mot.left;
                this.right = mot.right;
                this.top = mot.top;
                this.text = mot.text;
                this.nbocrdebut = mot.nbocrdebut;
                this.nbocrfin = mot.nbocrfin;
                this.caracteres = mot.caracteres;
                this.idPage = mot.idPage;
                this.isSameAsUsual = false;
            }
        }

        public class Article
        {
            public string LigneFact;
            public string LigneBC;
            public string Nom;
            public string Description;
            public double Prix;
            public double Quantite;
            public double TVA;
            public string DateDebut;
            public string DateFin;
            public string Unite;
            public string CategTva;
        }

        public class EcheanceFactureXML
        {
            public DateTime DateEcheance;
            public double Montant;
            public string CodeMethodePaiement;
            public string LibelleMethodePaiement;
        }
        /// <summary>
        /// The analysis result. Most references start null, so readers such as getLigneIntelligence
        /// and FactureTraitee test them before use.
        /// </summary>
        public class Facture
        {
            public BRIDATOMirf.Tiers tiers;
            public MontantFacture Montant;
            public positionMotDate date;
            public positionMot Piece;
            public positionMotPiece MetaPiece;
            public positionMot[] Sirens;
            public positionMot[] Emails;
            public positionMot[] Telephones;
            /// <summary>
            /// Indique si on a détecter que ,le document était de type avoir
            /// </summary>
            public bool bavoir;

            //debut nouvelles balises


            public List<string> NumerosFacturesLiees = new List<string>();
            public string DateEcheance;
            public List<Article> ListArticle;


            public positionMot[] Sirets;
            public positionMot[] TVAIntracomms;
            public string MethodePaiement;
            public string CodeDeviseSource;
            public string CodeDeviseCible;
            public double TauxConversion;
            public double MontantEcheance;
            /// <summary>
            /// Created with the object, like NumerosFacturesLiees, so items can be added at once.
            /// ListArticle and the position arrays start null.
            /// </summary>
            public List<EcheanceFactureXML> EcheancesXML = new List<EcheanceFactureXML>();
            public int PeriodeEscompte;
            public double MontantApplicationEscompte;
            public double PourcentageEscompte;
            public double MontantEscompte;
            public string typeFacture;
            public string NumeroBonCommande;
            public string CodeRegimeTVA;
            public bool AutoFacturation;
            public string CodeMethodePaiement;
            public string LibelleMethodePaiement;

            //fin nouvelles balises

        }

        /// <summary>
        /// Facture X sous forme cdar
        /// </summary>
        public class InfosBrutesCdar
        {
            public string NumeroFacture { get; set; }
            public DateTime DateEmission { get; set; }
            public string VendeurRaisonSociale { get; set; }
            public string AcheteurRaisonSociale { get; set; }
            public string SiretVendeur { get; set; }
            public string SiretAcheteur { get; set; }
            public decimal MontantTtc { get; set; }
            public decimal TotalTva { get; set; }
            public decimal TauxTva { get; set; }
            public string CodeTypeFacture { get; set; }

            public string RoutageVendeur { get; set; }
            public string SchemeRoutageVendeur { get; set; }

            public string RoutageAcheteur { get; set; }
            public string SchemeRoutageAcheteur { get; set; }
        }
        public enum directionRecherche
        {
            /// <summary>
            /// As the zero value, Unknow is what any new IntelligenceTiers or positionMotClef
            /// direction reads before it is set.
            /// </summary>
            Unknow = 0,
            Droite,
            Bas,
            Haut,
            Gauche
        }

        /// <summary>
        /// pour la recherche d'un montant par le OCR
        /// </summary>


        public enum typeMontantRecherche
        {
            /// <summary>
            /// Zero value, so an unset search type reads as Unknow.
            /// </summary>
            Unknow = 0,
            TTC,
            HT,
            TVA
        }

    }
}
