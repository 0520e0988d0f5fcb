/*
 * Extracts invoice data from an OCRDocument by running detection modules page by page, while this
 * object holds the state they share. Setting pageEnCours switches pages and clears the cached text
 * views, which are then rebuilt lazily. Analyser runs email, telephone, SIREN and rate detection
 * on every page and settles tiersencours, then usually continues into AnalyserSansRechercheTiers
 * for dates, piece and amounts. Results build up in Data. ConstruitRetour turns them into a
 * Facture and records learned positions on the tiers, and the Change* methods apply user
 * corrections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using MIRF.Mirf.Modules;
using positionMotDate = MIRF.BRIDATOMirf.positionMotDate;

namespace MIRF.Mirf
{
    /// <summary>
    /// Each module is constructed with this instance, so pageEnCours must be set before any
    /// page-level helper or module call is used.
    /// </summary>
    internal class Analyseur
    {
        /// <summary>
        /// These three caches are derived from the current page's characters and are reset together
        /// by the pageEnCours setter.
        /// </summary>
        string _fullText;
        OCRCaractere[] _caractfiltre;
        char[] _car;
        OCRPage _pageEnCours;
        private readonly bool _autoriserDateInvalide;
        public string fullText
        {
            get
            {
                if (_fullText == null)
                {
                    // Built once per page. Each OCR character gives exactly one char, with '?'
                    // turned into a space, so an index in this string is the same index in
                    // caracts.
                    _fullText = new string(caracts.Select(T => (T.text == '?') ? ' ' : T.text).ToArray());
                }
                return _fullText;
            }
        }
        public OCRCaractere[] caractfiltre
        {
            get
            {
                if (_caractfiltre == null)
                {
                    // Keeps only letters and digits, so spaces and punctuation are dropped.
                    // Indexes into this array therefore differ from caracts indexes, and matches
                    // are mapped back through nbocr.
                    _caractfiltre = caracts.Where(T => char.IsLetterOrDigit(T.text)).ToArray();
                }
                return _caractfiltre;
            }
        }

        public char[] car
        {
            get
            {
                if (_car == null)
                {
                    // Parallel to caractfiltre, with the same length and order but each char
                    // passed through Utils.SansAccent, so an index found in car addresses the same
                    // character in caractfiltre.
                    _car = caractfiltre.Select(T => Utils.SansAccent(T.text)).ToArray();
                }
                return _car;
            }
        }

        public OCRPage pageEnCours
        {
            get { return _pageEnCours; }
            // Clearing the caches here keeps fullText, caractfiltre and car consistent with the
            // new page. Assigning the field directly would leave the previous page's text in them.
            set
            {
                _pageEnCours = value;
                _car = null;
                _caractfiltre = null;
                _fullText = null;
            }
        }
        /// <summary>
        /// Set by Analyser and read by AnalyserSansRechercheTiers, which returns null while it is
        /// unset. It is also passed to every learned-position constructor.
        /// </summary>
        public OCRDocument ocrDoc;

        /// <summary>
        /// Accumulates results across pages. Analyser does not reset it, so entries from an earlier
        /// call on the same instance remain.
        /// </summary>
        public AnalyseurData Data { get; set; } = new AnalyseurData();
        /// <summary>
        /// AnalyserSansRechercheTiers temporarily narrows the keyword sets held here and restores
        /// them before it returns.
        /// </summary>
        public AnalyseurConfiguration Configuration { get; set; } = new AnalyseurConfiguration();

        public Analyseur(bool autoriserDateInvalide)
        {
           
            _autoriserDateInvalide = autoriserDateInvalide;
        }
        public bool AutoriserDateInvalide => _autoriserDateInvalide;
        /// <summary>
        /// Null until a tiers is recognised. ChangeTTC, ChangeHT and ChangeTVA create one flagged
        /// bfake when it is null, and ConstruitRetour does not report such a tiers.
        /// </summary>
        public Tiers tiersencours = null;
  
        /// <summary>
        /// Reference date for choosing the VAT rates valid in IsTauxZeroAutorise and
        /// TauxTiersDiffTauxDossier. It is set for each page from the first detected date, or from
        /// the current time when there is none.
        /// </summary>
        public DateTime dateencours;

        /// <summary>
        /// These dereference pageEnCours, so they throw a NullReferenceException when called before
        /// a page is set.
        /// </summary>
        public int iHauteur { get { return pageEnCours.height; } }
        public int iLargeur { get { return pageEnCours.width; } }
        public int IdPageEnCour { get { return pageEnCours.numeroPage; } }
        public OCRCaractere[] caracts { get { return pageEnCours.caracteres; } }

        /// <summary>
        /// With analyserSansMontant true, the method returns right after tiers detection without
        /// extracting dates, piece or amounts.
        /// </summary>
        public Tiers Analyser(OCRDocument myOCRDoc, bool analyserSansMontant = false)
        {
            ocrDoc = myOCRDoc;
            tiersencours = null;
            // Modules are created once and their Analyser methods are called again for each page
            // after pageEnCours has been set.
            ModuleEmail moduleEmail = new ModuleEmail(this);
            ModuleTelephone moduleTelephone = new ModuleTelephone(this);
            ModuleSiren moduleSiren = new ModuleSiren(this);

          

            ModuleTaux moduleTaux = new ModuleTaux(this);
            // Pages are numbered from 1 here. IdPageEnCour, and every position built afterwards,
            // carries this number.
            for (int i = 0; i < myOCRDoc.pages.Length; i++)
            {
                // Assigns through the property, not the field, so the cached text views are
                // rebuilt for this page.
                pageEnCours = myOCRDoc.pages[i];
                pageEnCours.numeroPage = i + 1;
                // RecoMontant later skips positions found in Data.telephones and
                // Data._tauxDetecte, so telephone and rate results must exist before amounts are
                // read.
                moduleEmail.Analyser();
                moduleTelephone.Analyser();
                moduleSiren.Analyser();


                moduleTaux.Analyser();

                // A machine-learned SIREN is used only while no tiers is known, so the first
                // qualifying page wins. For example, confidence 95 on page 2 with tiersencours
                // null takes this branch, but confidence exactly 90 does not.
                if (tiersencours == null &&  pageEnCours.informationsFacture != null && pageEnCours.informationsFacture.confidenceSiren > 90)
                {
                    // Wraps the learned SIREN text as a position with no location. It is used to
                    // look up the configured tiers and, if needed, is added to Data.sirens.
                    positionMot sirenReconuML = new positionMot() {text = pageEnCours.informationsFacture.siren};
                    Data.isTierRecoML = true;
                    // Drops every SIREN found in the text that differs from the learned one, so
                    // only matches of it remain.
                    Data.sirens.RemoveAll(x => x.text != pageEnCours.informationsFacture.siren);
                    // When no text-found SIREN matched, the learned value is added with one blank
                    // character, so its caracteres list is not empty.
                    if (Data.sirens == null || (Data.sirens.Count == 0))
                    {
                        List<OCRCaractere> caractereBlanc = new List<OCRCaractere>();
                        caractereBlanc.Add(new OCRCaractere() {text = ' '});
                        Data.sirens.Add(sirenReconuML);
                        sirenReconuML.caracteres = caractereBlanc;
                    }

                        // This stays null when no configured tiers has this SIREN, and the check
                        // after the loop then falls back to ModuleTiers.
                        tiersencours = Configuration.tiers.Where(x => x.siren == sirenReconuML.text).FirstOrDefault();
             }

             

            }
           
            // ModuleTiers runs when no learned SIREN was used, or when the learned SIREN matched
            // no configured tiers.
            if (!Data.isTierRecoML || tiersencours == null)
            {
                ModuleTiers moduleTiers = new ModuleTiers(this);
                moduleTiers.Analyser();
            }

            if (analyserSansMontant)
            {
                return tiersencours;
            }

            return AnalyserSansRechercheTiers();
        }
        /// <summary>
        /// Needs ocrDoc to have been set by Analyser. It reuses the tiersencours and Data already
        /// present and returns the tiers, which may be null.
        /// </summary>
        public Tiers AnalyserSansRechercheTiers()
        {
            if (ocrDoc == null)
                return null;

            // Copies of the keyword sets are kept so they can be restored at the end, because the
            // overrides below change Configuration in place.
            SortedSet<string> motsPieceSav = new (Configuration.MotsPiece);
            SortedSet<string> motsTtcSav = new (Configuration.MotsTTC);
            SortedSet<string> motsHtSav = new (Configuration.MotsHT);
            SortedSet<string> motsDateSav = new (Configuration.MotsDate);
            SortedSet<string> motsTvaSav = new (Configuration.MotsTVA);
            // For each keyword the tiers has learned, the matching configured set is replaced by
            // that single word. For example, a set motClefTTC leaves MotsTTC holding only that
            // word, while MotsHT keeps its defaults when motClefHT is empty.
            if (tiersencours != null)
            {
                if (!string.IsNullOrEmpty(tiersencours.intelligence.motClefPiece))
                {
                    Configuration.MotsPiece.Clear();
                    Configuration.MotsPiece.Add(tiersencours.intelligence.motClefPiece);
                }
                if (!string.IsNullOrEmpty(tiersencours.intelligence.motClefTTC))
                {
                    Configuration.MotsTTC.Clear();
                    Configuration.MotsTTC.Add(tiersencours.intelligence.motClefTTC);
                }
                if (!string.IsNullOrEmpty(tiersencours.intelligence.motClefHT))
                {
                    Configuration.MotsHT.Clear();
                    Configuration.MotsHT.Add(tiersencours.intelligence.motClefHT);
                }
                if (!string.IsNullOrEmpty(tiersencours.intelligence.motClefDate))
                {
                    Configuration.MotsDate.Clear();
                    Configuration.MotsDate.Add(tiersencours.intelligence.motClefDate);
                }
                if (!string.IsNullOrEmpty(tiersencours.intelligence.motClefTVA))
                {
                    Configuration.MotsTVA.Clear();
                    Configuration.MotsTVA.Add(tiersencours.intelligence.motClefTVA);
                }
            }

            // Created once and reused for every page.
            ModuleMontant moduleMontant = new ModuleMontant(this);

            

            // Amount detection runs on every page, but date, piece and page detection run only on
            // the first page, in that order.
            for (int i = 0; i < ocrDoc.pages.Length; i++)
            {
                pageEnCours = ocrDoc.pages[i];

                if (i == 0)
                {
                    ModuleDate moduleDate = new ModuleDate(this);
              
                    moduleDate.Analyser();
                
                    ModulePiece modulePiece = new ModulePiece(this);   
                    modulePiece.Analyser();
                    ModulePage modulePage = new ModulePage(this);   

                    modulePage.Analyser();
                    
                    // The regex piece lookup runs only when the tiers has a ModeleNumeroPiece and
                    // at least one piece keyword was recognised.
                    if (tiersencours != null && Data.motPieceReconnus is { Count: > 0 } && !string.IsNullOrEmpty(tiersencours.intelligence.ModeleNumeroPiece))
                    {
                        modulePiece.RecoPieceRegex();
                    }
                }

                // The first entry of Data.dates sets the reference date used for rate validity.
                // With no date, the current time is used.
                positionMotDate date = Data.dates.FirstOrDefault();
                dateencours = date == null ? DateTime.Now : date.value;
                moduleMontant.Analyser(false);
                
            }
            // Keeps one detected rate per text, with the first occurrence winning, before the
            // totals are assembled.
            Data._tauxDetecte = Data._tauxDetecte.GroupBy(x => x.text).Select(y => y.First()).ToList();
            ModuleTTCHTTVA moduleTtchttva = new ModuleTTCHTTVA(this);
            moduleTtchttva.Analyser();
            // When no total was built and the tiers' rates differ from the configured ones (or
            // either list is missing), totals are rebuilt with tiersencours cleared, and the tiers
            // is then put back.
            if (Data.montantsFacture.Count == 0 && TauxTiersDiffTauxDossier())
            {
                Tiers tiers = tiersencours;
                tiersencours = null;
                moduleTtchttva.Analyser();
                tiersencours = tiers;
            }
            // With still no total, or when ForcePresent returns false, a user-forced TTC is used
            // to derive HT and TVA if one exists. Otherwise RecoTTCHTTVARattrapage runs.
            if (Data.montantsFacture.Count == 0 || !moduleTtchttva.ForcePresent(Data.montantsFacture))
            {
                Montant forcettc = Data.TTC.Where(T => T.bForce).FirstOrDefault();
                if (forcettc == null)
                    moduleTtchttva.RecoTTCHTTVARattrapage();
                else
                    moduleTtchttva.AddMontantFactureAvecCalculeHTTVA(forcettc);
            }

            if (Data.montantsFacture.Count > 0)
            {
                // Uses MontantFacture's own ordering. Element 0 afterwards is the total used by
                // the loop below and by ConstruitRetour.
                Data.montantsFacture.Sort();
                
                // For each HT/TVA pair of the retained total, the first Data.HT or Data.TVA entry
                // with the same value replaces it, but only if that entry has a motClef. The
                // result then points at the amount found beside a label.
                foreach (var MHT in Data.montantsFacture[0].HT)
                {
                    Montant memomontantht = Data.HT.Where(X => X.value == MHT.HT.value).FirstOrDefault();
                    if (memomontantht != null)
                    {
                        if (memomontantht.motClef!=null)
                          MHT.HT = memomontantht;
                    }
                    memomontantht = Data.TVA.Where(X => X.value == MHT.TVA.value).FirstOrDefault();
                    if (memomontantht != null)
                    {
                        if (memomontantht.motClef != null)
                            MHT.TVA = memomontantht;
                    }
                }
           
              }

            // Restores the keyword sets saved at the start, undoing the tiers-specific overrides.
            Configuration.MotsPiece = motsPieceSav;
            Configuration.MotsTTC = motsTtcSav;
            Configuration.MotsHT = motsHtSav;
            Configuration.MotsDate = motsDateSav;
            Configuration.MotsTVA = motsTvaSav;

            return tiersencours;
        }



        /// <summary>
        /// Returns two strings built around the first character of position, in caracts order.
        /// Element 0 holds the characters left of it on the same line, and element 1 the characters
        /// above it. position.caracteres must not be empty.
        /// </summary>
        public string[] ChaineAvantchaineDessus(positionMot position)
        {
            string texte = "";
            string texteAvant = "";
            foreach (OCRCaractere ocrCaracteres in caracts)
            {
                // Same line means the top and bottom stay within half a character height of the
                // first character, which must start after the candidate ends. Example: top 100 and
                // bottom 120 give the band 90 to 130.
                if (ocrCaracteres.top >= position.caracteres[0].top - ((position.caracteres[0].bottom - position.caracteres[0].top) / 2) && ocrCaracteres.bottom <= position.caracteres[0].bottom + ((position.caracteres[0].bottom - position.caracteres[0].top) / 2) && ocrCaracteres.right < position.caracteres[0].left)
                {
                    texte += ocrCaracteres.text.ToString();
                }
                // Above means within four character heights over the top, from ten widths left of
                // the character up to twenty widths past its left edge. Example: left 50, right
                // 60, top 100, bottom 120 accept left >= -50, right <= 250, bottom < 100, top >
                // 20.
                if (ocrCaracteres.left >= position.caracteres[0].left - (position.caracteres[0].right - position.caracteres[0].left) * 10 && ocrCaracteres.right <= (position.caracteres[0].right - position.caracteres[0].left) * 20 + position.caracteres[0].left && ocrCaracteres.bottom < position.caracteres[0].top && ocrCaracteres.top > position.caracteres[0].top - 4 * (position.caracteres[0].bottom - position.caracteres[0].top) ) 
                {
                    texteAvant += ocrCaracteres.text.ToString();
                }
            }
            return new[] { texte,texteAvant};
        }
        /// <summary>
        /// Learned positions are percentages of the page and are scaled to the current page.
        /// Example: left 10 on a page 2000 wide gives 200.
        /// </summary>
        public positionMot GetTexte(Tiers.positionApprentissage position)
        {
            return  GetTexte(position.left * iLargeur / 100d, position.top * iHauteur / 100d, position.right * iLargeur / 100d, position.bottom * iHauteur / 100d);
        }
        /// <summary>
        /// The rectangle is enlarged by elargissement on each side, and characters must lie
        /// strictly inside it. Example: left 200 with the default 10 accepts characters whose left
        /// exceeds 190.
        /// </summary>
        public positionMot GetTexte(double left, double top, double right, double bottom, int elargissement = 10)
        {
            int sizeleft = (int)left - elargissement;
            int sizetop = (int)top - elargissement;
            int sizeright = (int)right + elargissement;
            int sizebottom = (int)bottom + elargissement;
            positionMot retour = null;
            foreach (OCRCaractere ocrCaracteres in caracts)
            {
                if (ocrCaracteres.left > sizeleft &&
                    ocrCaracteres.top > sizetop &&
                    ocrCaracteres.right < sizeright &&
                    ocrCaracteres.bottom < sizebottom)
                {
                    // The span starts at the first character inside that is not a space or '?',
                    // and ends at the last character inside, in caracts order.
                    if (retour == null)
                    {
                        if (ocrCaracteres.text != ' ' && ocrCaracteres.text != '?')
                        {
                            retour = new positionMot() { idPage= IdPageEnCour, nbocrdebut = ocrCaracteres.nbocr, nbocrfin = ocrCaracteres.nbocr };
                        }
                    }
                    else
                    {
                        retour.nbocrfin = ocrCaracteres.nbocr;
                    }
                    
                }
            }
            if (retour == null)
                return null;
            // Trims trailing spaces and '?' from the span. caracts is indexed by nbocr here, so
            // nbocr is treated as the index into caracts.
            while (retour.nbocrfin >= retour.nbocrdebut && (caracts[retour.nbocrfin].text == ' ' || caracts[retour.nbocrfin].text == '?'))
            {
                retour.nbocrfin--;
            }

            // A span that trims down to one character also yields null, so a result needs at least
            // two characters.
            if (retour.nbocrfin == retour.nbocrdebut)
                return null;

            Utils.completePosition(retour, pageEnCours.caracteres);

            return retour;
        }
        /// <summary>
        /// Finds each occurrence of motCle on the current page, ignoring spaces and punctuation on
        /// both sides. With motEntier, only matches bounded by a character accepted by
        /// Utils.IsEspace, or by the page ends, are kept.
        /// </summary>
        public positionMot[] RechMotCle(string motCle, bool motEntier = false)
        {
            List<positionMot> retour = new List<positionMot>();


            if (string.IsNullOrWhiteSpace(motCle))
                return retour.ToArray();
            // The key keeps only letters and digits, just as car does. Example: 'TOTAL TTC'
            // becomes TOTALTTC, which can match across spaces or punctuation on the page.
            char[] carCleSsAccent = motCle.SansAccent().Where(T => char.IsLetterOrDigit(T)).ToArray();
            if (carCleSsAccent.Length == 0)
                return retour.ToArray();
            // The first key char is located by an exact comparison, and then every position
            // compares the upper-cased page character with the key char as it comes from
            // SansAccent.
            int index = Array.IndexOf(car, carCleSsAccent[0]);
            while (index != -1 && (index + carCleSsAccent.Length) <= car.Length)
            {
                bool bNOK = false;
                for (int i = 0; i < carCleSsAccent.Length; i++)
                {
                    if (Char.ToUpper(car[index + i]) != carCleSsAccent[i])
                    {
                        bNOK = true;
                        break;
                    }
                }
                if (bNOK)
                {
                    // On a mismatch the search resumes one place later, so overlapping starting
                    // points are still tried.
                    index = Array.IndexOf(car, carCleSsAccent[0], index + 1);
                }
                else
                {
                    // Match indexes are in car/caractfiltre space, and nbocr converts them back to
                    // positions in the full page.
                    positionMot pos = new positionMot()
                    {
                        nbocrdebut = caractfiltre[index].nbocr,
                        nbocrfin = caractfiltre[index + carCleSsAccent.Length - 1].nbocr,
                        idPage = IdPageEnCour
                    };
                    Utils.completePosition(pos, pageEnCours.caracteres);
                    if (motEntier)
                    {
                        // Word boundaries are checked on the unfiltered caracts, using nbocr as
                        // the index. The first and last characters of the page count as
                        // boundaries.
                        if ((pos.nbocrdebut == 0 || Utils.IsEspace(caracts[pos.nbocrdebut - 1])) && (pos.nbocrfin >= caracts.Length - 1 || Utils.IsEspace(caracts[pos.nbocrfin + 1])))
                        {
                            retour.Add(pos);
                        }
                    }
                    else
                    {
                        retour.Add(pos);
                    }
                    

                    // After a match the search jumps past it, so overlapping matches are not
                    // reported. Example: key AA in AAA yields one match.
                    index = Array.IndexOf(car, carCleSsAccent[0], index + carCleSsAccent.Length);
                }
            }


            return retour.ToArray();
        }

        /// <summary>
        /// True when mot lies within a detected email, contains one, or has the same text as one.
        /// False when Data.emails is null.
        /// </summary>
        public bool MotIsEmail(positionMot mot)
        {
            if (Data.emails != null && Data.emails.Any(T =>
                    (T.nbocrdebut <= mot.nbocrdebut && T.nbocrfin >= mot.nbocrfin) || T.text == mot.text ||
                    (T.nbocrdebut >= mot.nbocrdebut && T.nbocrfin <= mot.nbocrfin)))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// A candidate piece counts as a date when Data.fulldates contains it according to
        /// Utils.ListPositionMotContains, or when its text parses as a date that is in the past and
        /// less than 730 days old.
        /// </summary>
        public bool PieceIsDate(positionMot piece)
        {
           
            if (Utils.ListPositionMotContains(Data.fulldates.Select(x => (positionMot)x).ToList(), piece))
                return true;
            try
            {

                bool datevalide = false;
                DateTime dateres = new DateTime();
                // Formats by length: 4 is yyyy, 6 is yyyyMM, 7 with a non-digit fifth char is
                // yyyy, separator, MM, 8 is yyyyMMdd, and 10 is dd, MM and yyyy, reordered by
                // substring into yyyyMMdd. Other lengths never parse.
                switch (piece.text.Length)
                {
                    case 4:
                        datevalide = DateTime.TryParseExact(piece.text, "yyyy", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateres);
                        break;
                    case 7 when !char.IsDigit(piece.text[4]):
                        datevalide = DateTime.TryParseExact(piece.text.Substring(0,4) + piece.text.Substring(5,2), "yyyyMM", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateres);
                        break;
                    case 6:
                        datevalide = DateTime.TryParseExact(piece.text, "yyyyMM", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateres);
                        break;
                    case 8:
                        datevalide = DateTime.TryParseExact(piece.text, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateres);
                        break;
                    case 10:
                        datevalide = DateTime.TryParseExact(piece.text.Substring(6, 4) + piece.text.Substring(3, 2) + piece.text.Substring(0, 2), "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateres);
                        break;
                }
                // Future dates and dates 730 or more days old are excluded. A text that parses but
                // falls outside this window is kept as a piece.
                if (datevalide && (DateTime.Now- dateres).TotalDays < 730 && (DateTime.Now - dateres).TotalDays > 0)
                    return true;
            }
            catch { }

            return false;
        }
        /// <summary>
        /// Returns the characters to the right of position on the same line as one positionMot with
        /// their bounding box and text, or null when none qualify.
        /// </summary>
        public positionMot ChaineLigne(positionMot position, bool avecPointInterro = false, bool estPiece = false, bool agressif = false)
        {
            bool bBloque = false;
            positionMot retour = null;
            StringBuilder builder = null;
            foreach (OCRCaractere ocrCaracteres in caracts)
            {
                // Example: top 100, bottom 120, right 500 on a page 2000 wide with estPiece
                // accepts tops >= 90, bottoms <= 130, left > 500 and right < 1000. agressif drops
                // the width limit. With avecPointInterro, a '?' right after an accepted char is
                // taken regardless of geometry.
                if ((bBloque && avecPointInterro && ocrCaracteres.text == '?') ||
                    ((!estPiece || agressif || ocrCaracteres.right < position.right + iLargeur / 4) && ocrCaracteres.top >= position.top - (position.bottom - position.top) / 2 && ocrCaracteres.bottom <= position.bottom + (position.bottom - position.top) / 2 && ocrCaracteres.left > position.right))
                {
                    if (retour == null)
                    {
                        retour = new positionMot();
                        builder = new StringBuilder();
                        retour.idPage = IdPageEnCour;
                        retour.nbocrdebut = ocrCaracteres.nbocr;
                        
                    }
                    // A left or top of zero is treated as unset, so the first character fixes
                    // them. right and bottom only grow.
                    if(ocrCaracteres.left < retour.left || retour.left == 0)
                        retour.left = ocrCaracteres.left;
                    if(ocrCaracteres.top < retour.top || retour.top == 0)
                        retour.top = ocrCaracteres.top;
                    if(ocrCaracteres.right > retour.right)
                        retour.right = ocrCaracteres.right;
                    if(ocrCaracteres.bottom > retour.bottom)
                        retour.bottom= ocrCaracteres.bottom;
                    retour.nbocrfin = ocrCaracteres.nbocr;
                    retour.caracteres.Add(ocrCaracteres);
                    builder.Append(ocrCaracteres.text);
                    retour.idPage = IdPageEnCour;
                    bBloque = true;
                    }
                else
                {
                    bBloque = false;
                }
            }
            if (retour != null)
            {
                retour.text = builder.ToString();
            }
            return retour;
        }
        /// <summary>
        /// Collects the first line of characters below position into one positionMot. Once a
        /// character is accepted, later ones must stay within half the retained height of that
        /// line.
        /// </summary>
        public positionMot ChaineDessous(positionMot position, bool avecPointInterro = false, bool agressif = false)
        {
            bool bBloque = false;
            bool bPointInterro = false;
            positionMot retour = null;
            StringBuilder builder = null;
            foreach (OCRCaractere ocrCaracteres in caracts)
            {
                // Example: page 2000 by 3000, left 100, right 400, top 500, bottom 520, not
                // agressif, accepts left > 20, right < 480, top > 510 and bottom < 580. agressif
                // widens the limits to 16% of the width and 6% of the height.
                if (!((bBloque && avecPointInterro && ocrCaracteres.text == '?') ||
                    (ocrCaracteres.left > position.left - iLargeur * 4 / 100 &&
                    ocrCaracteres.right < position.right + iLargeur * (agressif ? 16 : 4) / 100 &&
                    ocrCaracteres.top > position.top + 10 &&
                    ocrCaracteres.bottom < position.bottom + iHauteur * (agressif ? 6 : 2) / 100 &&
                    (retour == null || bPointInterro || (ocrCaracteres.top >= retour.top - (retour.bottom - retour.top) / 2 && ocrCaracteres.bottom <= retour.bottom + (retour.bottom - retour.top) / 2)))))
                    bBloque = false;
                else
                {
                    if (retour == null)
                    {
                        retour = new positionMot();
                        // Starting at MaxValue lets the first accepted non-'?' character set left
                        // and top through the comparisons below.
                        retour.left = Int32.MaxValue;
                        retour.top = Int32.MaxValue;
                        builder = new StringBuilder();
                        retour.nbocrdebut = ocrCaracteres.nbocr;
                    }
                    retour.nbocrfin = ocrCaracteres.nbocr;
                    retour.caracteres.Add(ocrCaracteres);
                    builder.Append(ocrCaracteres.text);
                    bBloque = true;
                    bPointInterro = false;
                    // A '?' is added to the text but not to the bounding box, and the next
                    // character skips the same-line test.
                    if (ocrCaracteres.text == '?')
                    {
                        bPointInterro = true;
                        continue;
                    }
                    
                        if (retour.left > ocrCaracteres.left)
                            retour.left = ocrCaracteres.left;
                        if (retour.top > ocrCaracteres.top)
                            retour.top = ocrCaracteres.top;
                        if (retour.right < ocrCaracteres.right)
                            retour.right = ocrCaracteres.right;
                        if (retour.bottom < ocrCaracteres.bottom)
                            retour.bottom = ocrCaracteres.bottom;
                    

                }
            }
            if (retour != null)
            {
                retour.text = builder.ToString();
                
            }
            return retour;
        }
        /// <summary>
        /// Scans from the end toward the start and reads amounts as integers in hundredths: two
        /// decimal digits, a separator ('.', ',' or '€'), then the integer part. Results come out
        /// right to left.
        /// </summary>
        public List<Montant> RecoMontant(IList<OCRCaractere> charToAnalyse, bool includeZero = false, bool firstOnly = false, bool modeEuro = false)
        {
            List<Montant> retour = new List<Montant>();

            // offset is the rightmost character of the current candidate. Scanning stops once
            // fewer than three characters remain before it.
            int offset = charToAnalyse.Count - 1;
            while (offset > 1)
            {
                // In modeEuro the candidate must end just before a '€', which serves as the
                // separator with '00' as the decimals. Example: '12€' builds 1200.
                if (modeEuro)
                {
                    offset--;
                    if (charToAnalyse[offset + 1].text != '€')
                        continue;
                }
                else if (!char.IsDigit(charToAnalyse[offset].text))
                {
                    offset--;
                    continue;
                }
              



                char? separateur = null;
                char? separateurMillier = null;
                StringBuilder builder = new StringBuilder(16);
                if (modeEuro)
                {
                    separateur = '€';
                    builder.Append("00");
                }
                // countOcr caps how many characters one amount may span. Each space and each
                // accepted thousands separator raises the cap by one, so they do not count against
                // it.
                int countOcr = 10;
                int start = offset;
                int iZero = 0;
                int iEspace = 0;
                int iccCurrentOcr = 0;
                bool isNegatif = false;
                for ( int index = offset; index >= 0 && iccCurrentOcr < countOcr; index--, iccCurrentOcr++ )
                {
                    if (charToAnalyse[index].text == ' ')
                    {
                        countOcr++;
                        iEspace++;
                        // Three consecutive spaces end the amount. iEspace resets on every
                        // accepted character.
                        if (iEspace == 3)
                        {
                            break;
                        }
                        else
                        {
                            // A shorter gap also ends the amount once the decimals are read, if it
                            // is preceded by two digits after '.', ',' or '€'. Example: '12,50
                            // 3,00' yields 300, not a merged value.
                            if (separateur != null && index > 2 && (charToAnalyse[index - 3].text == '.' || charToAnalyse[index - 3].text == ',' || charToAnalyse[index - 3].text == '€') && char.IsDigit(charToAnalyse[index - 1].text) && char.IsDigit(charToAnalyse[index - 2].text))
                            {
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                    // Before the separator, exactly two digits are read as decimals. Anything else
                    // abandons the candidate.
                    if (separateur == null)
                    {
                        if (builder.Length < 2 && char.IsDigit(charToAnalyse[index].text))
                        {
                            builder.Insert(0, charToAnalyse[index].text);
                            iEspace = 0;
                        }
                        else if (builder.Length == 2 && (charToAnalyse[index].text == '.' || charToAnalyse[index].text == ',' || charToAnalyse[index].text == '€'))
                        {
                            separateur = charToAnalyse[index].text;
                            iEspace = 0;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Zeros are held in iZero and written only once a non-zero digit follows,
                        // which drops leading zeros. Example: '0,50' leaves the builder at '50'
                        // with iZero 1.
                        if (charToAnalyse[index].text == '0')
                        {
                            iZero++;
                            iEspace = 0;
                            continue;
                        }
                        if (char.IsDigit(charToAnalyse[index].text))
                        {
                            while (iZero > 0)
                            {
                                builder.Insert(0, '0');
                                iZero--;
                            }
                            builder.Insert(0, charToAnalyse[index].text);
                            // start tracks the leftmost digit kept and becomes the left end of the
                            // position. Held zeros to its left are not included.
                            start = index;
                            iEspace = 0;
                        }
                        else
                        {
                            // Another '.' or ',' is a thousands separator only when the integer
                            // digits so far, zeros included, form whole groups of three, and all
                            // such separators must match. Example: '1.234,56' gives 123456.
                            if (separateur != charToAnalyse[index].text && builder.Length > 0 && (builder.Length - 2 + iZero) % 3 == 0)
                            {
                                if (charToAnalyse[index].text == '.' || charToAnalyse[index].text == ',')
                                {
                                    if (separateurMillier == null)
                                    {
                                        separateurMillier = charToAnalyse[index].text;
                                    }
                                    else
                                    {
                                        if (separateurMillier != charToAnalyse[index].text)
                                        {
                                            break;
                                        }
                                    }

                                    countOcr++;
                                    iEspace = 0;
                                    continue;
                                }
                            }

                            // A '-' left of at least one integer digit marks the amount negative
                            // and is included in the position.
                            if (builder.Length > 2 && charToAnalyse[index].text == '-')
                            {
                                isNegatif = true;
                                start = index;
                                break;
                            }

                            break;
                        }
                    }
                }

                // When the cap was reached and a digit still follows on the left, the number is
                // too long. This end point is dropped and the scan moves one character left.
                if (iccCurrentOcr == countOcr && offset - iccCurrentOcr >= 0 && char.IsDigit(charToAnalyse[offset - iccCurrentOcr].text))
                {
                    offset--;
                    continue;
                }
                // Rejected without a separator, or when there is no integer part at all (no kept
                // digit and no pending zero). Example: ',50' alone is rejected.
                if (separateur == null || builder.Length < 2 || (builder.Length == 2 && iZero < 1))
                {
                    offset--;
                    continue;
                }
                // A zero-only integer part is restored as one '0', so '0,50' becomes '050' and
                // parses to 50.
                if (builder.Length == 2)
                {
                    builder.Insert(0, '0');
                }
                string montantstr = builder.ToString();
                // Values in hundredths must fit an int, so anything above int.MaxValue hundredths
                // fails TryParse and is skipped. Zero is skipped unless includeZero is set.
                if (!int.TryParse(montantstr, out int montant) || (montant == 0 && !includeZero))
                {
                    offset--;
                    continue;
                }
                positionMot position = new positionMot(charToAnalyse[start].nbocr, charToAnalyse[offset].nbocr, IdPageEnCour);
                Utils.completePosition(position, pageEnCours.caracteres);
                position.text = isNegatif ? "-" + montantstr : montantstr;
                // Numbers already recognised as telephones, dates or VAT rates are not taken as
                // amounts.
                if (Utils.ListPositionMotContains(Data.telephones, position) || Utils.ListPositionMotContains(Data.dates.Cast<positionMot>().ToList(), position) || Utils.ListPositionMotContains(Data._tauxDetecte, position))
                {
                    offset--;
                    continue;
                }

                // firstOnly keeps only the last amount found, which is the leftmost because the
                // scan runs right to left.
                if (firstOnly)
                {
                    retour.Clear();
                }
                retour.Add(new Montant(isNegatif ? -montant : montant, position, null));
                // Sets offset to start - 1, so the characters of this amount are not read again.
                offset -= offset - start + 1;
            }
            return retour;
        }
        /// <summary>
        /// True when a rate of 0 is valid at dateencours (bounds inclusive). The tiers' rates are
        /// used when it has any, otherwise the configured rates.
        /// </summary>
        public bool IsTauxZeroAutorise()
        {
            bool bok = false;
            if (tiersencours?.tauxTVA != null && tiersencours.tauxTVA.Count > 0)
            {

                bok = tiersencours.tauxTVA.Any(T => this.dateencours >= T.datedebutvalidité && this.dateencours <= T.datefinvalidité && T.taux == 0);
            }
            else if (Configuration.tauxTVA != null)
            {
                bok = Configuration.tauxTVA.Any(T => this.dateencours >= T.datedebutvalidité && this.dateencours <= T.datefinvalidité && T.taux == 0);
            }
            return bok;
        }
        /// <summary>
        /// Compares the rates valid at dateencours pairwise, in list order. No tiers, a missing
        /// list, a different count or any differing rate gives true. Example: tiers {20, 10} versus
        /// configuration {10, 20} counts as different.
        /// </summary>
        bool TauxTiersDiffTauxDossier()
        {
            if (tiersencours?.tauxTVA == null || Configuration.tauxTVA == null)
                return true;
            TauxTVA[] tauxTiers = tiersencours.tauxTVA.Where(T => this.dateencours >= T.datedebutvalidité && this.dateencours <= T.datefinvalidité).ToArray();
            TauxTVA[] tauxDossier = Configuration.tauxTVA.Where(T => this.dateencours >= T.datedebutvalidité && this.dateencours <= T.datefinvalidité).ToArray();
            if (tauxTiers.Length != tauxDossier.Length)
                return true;
            for (int i = 0; i < tauxTiers.Length; i++)
            {
                if (tauxTiers[i].taux != tauxDossier[i].taux)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces Data.Pieces with the chosen piece alone. When a tiers is known, its location is
        /// stored as forced, which ConstruitRetour leaves untouched.
        /// </summary>
        public void ChangePiece(positionMot pieceTrouve)
        {
            if (tiersencours != null)
                tiersencours.Piece = new Tiers.positionApprentissage(pieceTrouve, ocrDoc) {bforce = true};
            positionMotPiece pieceTrouvee = new positionMotPiece()
            {
                bottom = pieceTrouve.bottom,
                top = pieceTrouve.top,
                left = pieceTrouve.left,
                right = pieceTrouve.right,
                text = pieceTrouve.text,
                nbocrdebut = pieceTrouve.nbocrdebut,
                nbocrfin = pieceTrouve.nbocrfin,
                caracteres = pieceTrouve.caracteres,
                idPage = pieceTrouve.idPage
            };
            Data.Pieces = new List<positionMotPiece>() { pieceTrouvee };
        }
        /// <summary>
        /// Marks the chosen TTC as forced and records its location on the tiers. It then promotes
        /// the existing total with that TTC value, or, if there is none, makes it the only TTC
        /// candidate and reruns amount analysis.
        /// </summary>
        public void ChangeTTC(Montant TTCTrouve)
        {
            TTCTrouve.bForce = true;
            // The Data.Chiffres entry whose position is the same position object is removed,
            // flagged forced and added back.
            Montant memoTrouve = Data.Chiffres.Where(T => T.position == TTCTrouve.position).FirstOrDefault();
            if (memoTrouve != null)
            {
                Data.Chiffres.Remove(memoTrouve);
                memoTrouve.bForce = true;
                Data.Chiffres.Add(memoTrouve);
            }
            if (tiersencours == null)
            {
                tiersencours = new Tiers() { compte = "ACDFAKETIERS",bfake = true };
            }
            tiersencours.TTC = new Tiers.positionApprentissage(TTCTrouve.position, ocrDoc) {bforce = true};
            MontantFacture memomontant = null;
            if (Data.montantsFacture != null && Data.montantsFacture.Count > 0)
            { 
                memomontant = Data.montantsFacture.Where(T => T.TTC.value == TTCTrouve.value).FirstOrDefault();
                if (memomontant != null)
                {
                    // The very large weight puts this total first after the descending sort, so it
                    // becomes element 0 for ConstruitRetour.
                    memomontant.ponderation = 9999999;
                    Data.montantsFacture = Data.montantsFacture.OrderByDescending(T => T.ponderation).ToList();
                }
            }
            if (memomontant == null)
            {
                if (Data.TTC == null)
                    Data.TTC= new SortedSet<Montant>();
                Data.TTC.Clear();
                Data.TTC.Add(TTCTrouve);  
                ModuleMontant modulemontant = new ModuleMontant(this);
                modulemontant.Analyser(false);
            }
        }
        /// <summary>
        /// Stores a forced HT zone for this rate, replacing any previous one, and passes the rate
        /// to AjouteTauxTVA from DateTime.MinValue to one hour ahead. It promotes a matching total,
        /// or reruns amount analysis when none matches.
        /// </summary>
        public void ChangeHT(int taux,Montant HTTrouve)
        { 
            HTTrouve.bForce = true;
            Montant memoTrouve = Data.Chiffres.Where(T => T.position == HTTrouve.position).FirstOrDefault();
            if (memoTrouve != null)
            {
                Data.Chiffres.Remove(memoTrouve);
                memoTrouve.bForce = true;
                Data.Chiffres.Add(memoTrouve);
            }
            if (tiersencours == null)
            {
                tiersencours = new Tiers() { compte = "ACDFAKETIERS",bfake = true };
            }
            if(tiersencours.HT == null)
                tiersencours.HT = new List<Tiers.positionApprentissageHTTVA>();

            Tiers.positionApprentissageHTTVA memo = tiersencours.HT.Where(T=>T.taux==taux).FirstOrDefault();
            if(memo!=null)
                tiersencours.HT.Remove(memo);
            memo = new Tiers.positionApprentissageHTTVA(new Tiers.positionApprentissage(HTTrouve.position, ocrDoc), taux) {Zone = {bforce = true}};
            tiersencours.HT.Add(memo);
            tiersencours.AjouteTauxTVA(DateTime.MinValue, DateTime.Now.AddHours(1), taux);
            MontantHT memo2 = null;
            // Only totals that are already built are searched, and only when Data.HT has entries.
            // The first total holding an HT with the same value and rate is promoted.
            if (Data.HT != null && Data.HT.Count>0)
            {
                foreach (MontantFacture montantFacture in Data.montantsFacture)
                {
                    memo2 = montantFacture.HT.Where(T => T.HT.value == HTTrouve.value && T.taux == taux).FirstOrDefault();
                    if (memo2 != null)
                    {
                        memo2.HT.bForce = true;
                        montantFacture.ponderation = 9999999;
                        Data.montantsFacture = Data.montantsFacture.OrderByDescending(T => T.ponderation).ToList();
                        break;
                    }
                }
            }
            if (Data.HT == null)
                Data.HT = new SortedSet<Montant>();
            Data.HT.Add(HTTrouve);
            if (memo2 == null)
            {
                ModuleMontant modulemontant = new ModuleMontant(this);
                modulemontant.Analyser(false);
            }
        }
        /// <summary>
        /// Mirrors ChangeHT for TVA: forced zone per rate, rate registration, and promotion of the
        /// first total whose HT line has the same TVA value and rate.
        /// </summary>
        public void ChangeTVA(int taux, Montant TVATrouve)
        {
            TVATrouve.bForce = true;
            Montant memoTrouve = Data.Chiffres.Where(T => T.position == TVATrouve.position).FirstOrDefault();
            if (memoTrouve != null)
            {
                Data.Chiffres.Remove(memoTrouve);
                memoTrouve.bForce = true;
                Data.Chiffres.Add(memoTrouve);
            }
            if (tiersencours == null)
            {
                tiersencours = new Tiers() { compte = "ACDFAKETIERS",bfake = true };
            }
            if(tiersencours.TVA == null)
                tiersencours.TVA = new List<Tiers.positionApprentissageHTTVA>();

            Tiers.positionApprentissageHTTVA memo = tiersencours.TVA.Where(T => T.taux == taux).FirstOrDefault();
            if (memo != null)
                tiersencours.TVA.Remove(memo);
            memo = new Tiers.positionApprentissageHTTVA(new Tiers.positionApprentissage(TVATrouve.position, ocrDoc), taux) { Zone = { bforce = true } };
            tiersencours.TVA.Add(memo);
            tiersencours.AjouteTauxTVA(DateTime.MinValue, DateTime.Now.AddHours(1), taux);
            MontantHT memo2 = null;
            if (Data.TVA != null && Data.TVA.Count > 0)
            {
                foreach (MontantFacture montantFacture in Data.montantsFacture)
                {
                    memo2 = montantFacture.HT.Where(T => T.TVA.value == TVATrouve.value && T.taux == taux).FirstOrDefault();
                    if (memo2 != null)
                    {
                        memo2.TVA.bForce = true;
                        montantFacture.ponderation = 9999999;
                        Data.montantsFacture = Data.montantsFacture.OrderByDescending(T => T.ponderation).ToList();
                        break;
                    }

                }
            }
            if (Data.TVA == null)
                Data.TVA = new SortedSet<Montant>();
            Data.TVA.Add(TVATrouve);
            if (memo2 == null)
            {
                ModuleMontant modulemontant = new ModuleMontant(this);
                modulemontant.Analyser(false);
            }
        }
        /// <summary>
        /// Uses a fresh ModuleDate bound to this instance, so it sees the page currently set.
        /// </summary>
        public positionMotDate ExtraireDate(positionMot motDateAEpurer)
        {
            ModuleDate md = new ModuleDate(this);
            return md.ExtraireDate(motDateAEpurer);
        }
        public void AnalyserMontants()
        {
            ModuleMontant moduleMontant = new ModuleMontant(this);
            moduleMontant.Analyser(false);
        }
        /// <summary>
        /// Takes element 0 of each ordered list for the Facture. Unless desactiveApprenti is set,
        /// it stores the positions of the date, piece, TTC and each HT/TVA on the tiers, without
        /// overwriting forced ones.
        /// </summary>
        public Facture ConstruitRetour(bool desactiveApprenti = false)
        {
            Facture facture = new Facture();
            // A tiers flagged bfake by the Change* methods is not reported.
            if (tiersencours != null && tiersencours.bfake)
            {
                facture.tiers = null;
            }
            else
            {
                facture.tiers = tiersencours;
            }
            facture.Montant = Data.montantsFacture.Count > 0 ? Data.montantsFacture[0] : null;
            facture.date = Data.dates.Count > 0 ? Data.dates[0] : null;
            facture.Piece = Data.Pieces.Count > 0 ? Data.Pieces[0] : null;
            facture.MetaPiece = Data.Pieces.Count > 0 ? Data.Pieces[0] : null;
            // Duplicates are removed with PositionMotComparer.
            facture.Sirens = Data.sirens.Distinct(new PositionMotComparer()).ToArray();
            facture.Sirets = Data.sirets.Distinct(new PositionMotComparer()).ToArray();
            facture.TVAIntracomms = Data.tvaIntracomms.Distinct(new PositionMotComparer()).ToArray();
            facture.bavoir = IsAvoir(facture.Montant);
            facture.Emails = Data.emails.Distinct(new PositionMotComparer()).ToArray();
            facture.Telephones = Data.telephones.Distinct(new PositionMotComparer()).ToArray();
            if (!desactiveApprenti && tiersencours!=null )
            {
                if (Data.dates != null && Data.dates.Count > 0)
                {
                    if (tiersencours.Date == null || !tiersencours.Date.bforce)
                        tiersencours.Date = new Tiers.positionApprentissage(Data.dates[0], ocrDoc);
                }

                if (Data.Pieces != null && Data.Pieces.Count > 0)
                {
                    if (tiersencours.Piece == null || !tiersencours.Piece.bforce)
                        tiersencours.Piece = new Tiers.positionApprentissage(Data.Pieces[0], ocrDoc);
                }

                if (Data.montantsFacture != null && Data.montantsFacture.Count > 0)
                {
                    if (tiersencours.TTC == null || !tiersencours.TTC.bforce)
                        tiersencours.TTC = new Tiers.positionApprentissage(Data.montantsFacture[0].TTC.position, ocrDoc);
                    if(tiersencours.HT==null)
                        tiersencours.HT = new List<Tiers.positionApprentissageHTTVA>();
                    if(tiersencours.TVA==null)
                        tiersencours.TVA = new List<Tiers.positionApprentissageHTTVA>();
                    // For each rate of the retained total, the learned HT and TVA zones for that
                    // rate are replaced unless they were forced.
                    foreach (MontantHT mht in Data.montantsFacture[0].HT)
                    {
                        Tiers.positionApprentissageHTTVA memo = tiersencours.HT.Where(T => T.taux == mht.taux).FirstOrDefault();
                        if (memo == null || !memo.Zone.bforce)
                        {
                            if (memo != null)
                                tiersencours.HT.Remove(memo);
                            memo = new Tiers.positionApprentissageHTTVA(new Tiers.positionApprentissage(mht.HT.position, ocrDoc), mht.taux);
                            tiersencours.HT.Add(memo);
                        }
                        memo = tiersencours.TVA.Where(T => T.taux == mht.taux).FirstOrDefault();
                        if (memo == null || !memo.Zone.bforce)
                        {
                            if (memo != null)
                                tiersencours.TVA.Remove(memo);
                            memo = new Tiers.positionApprentissageHTTVA(new Tiers.positionApprentissage(mht.TVA.position, ocrDoc), mht.taux);
                            tiersencours.TVA.Add(memo);
                        }


                    }

                }
            }

            return facture;
        }
        /// <summary>
        /// True for a negative TTC, or when any MotsAvoir word appears as a whole word in the top
        /// third of the current page. Example: height 3000 requires top &lt; 1000. Height 0 and any
        /// exception give false.
        /// </summary>
        bool IsAvoir(MontantFacture montant)
        {
            if (iHauteur == 0)
                return false;
            try
            {
                if (montant != null && montant.TTC.value < 0)
                {
                    return true;
                }
                foreach (string mot in Configuration.MotsAvoir)
                {
                    positionMot[] ret = RechMotCle(mot,true);
                    if (ret.Length >= 1)
                    {
                        foreach (positionMot positionMot in ret)
                        {
                            if (positionMot.top < iHauteur / 3)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                
            }
            
            return false;
        }
    }
}
