/*
 * Collects the results of one analysis: dates, phone numbers, e-mails, company identifiers, tax
 * numbers, recognised document-number keywords, amounts by category, document-number candidates
 * and the isTierRecoML flag. Vider resets every collection and the flag so the same instance can
 * serve the next document.
 */
using System.Collections.Generic;
using static MIRF.BRIDATOMirf;

namespace MIRF.Mirf
{
    class AnalyseurData
    {
        public bool isTierRecoML = false;
        public List<positionMotDate> fulldates = new List<positionMotDate>();
        public List<positionMot> telephones = new List<positionMot>();
        public List<PositionMotPage> motsPages = new List<PositionMotPage>();
        public List<positionMot> emails = new List<positionMot>();
        public List<positionMotDate> dates = new List<positionMotDate>();
        public List<positionMot> sirens = new List<positionMot>();
        public List<positionMot> sirets = new List<positionMot>();
        public List<positionMot> tvaIntracomms = new List<positionMot>();
        public List<positionMot> motPieceReconnus = new List<positionMot>();
        public List<positionMot> _tauxDetecte = new List<positionMot>();
        public List<MontantFacture> montantsFacture = new List<MontantFacture>();
        /// <summary>
        /// These amount sets are ordered by Montant's own comparison, and an amount that compares
        /// equal to one already stored is not added a second time.
        /// </summary>
        public SortedSet<Montant> TTC = new SortedSet<Montant>();
        public SortedSet<Montant> HT = new SortedSet<Montant>();
        public SortedSet<Montant> TVA = new SortedSet<Montant>();
        public SortedSet<Montant> Chiffres = new SortedSet<Montant>();
        public List<positionMotPiece> Pieces = new List<positionMotPiece>();
        public List<positionMotPiece> PiecesSave = new List<positionMotPiece>();
        public AnalyseurData()
        {
        }

        /// <summary>
        /// Clears every list and set and sets isTierRecoML back to false; the settings held in
        /// AnalyseurConfiguration are left untouched.
        /// </summary>
        public void Vider()
        {
            fulldates.Clear();
            telephones.Clear();
            motsPages.Clear();
            emails.Clear();
            dates.Clear();
            sirens.Clear();
            sirets.Clear();
            tvaIntracomms.Clear();
            motPieceReconnus.Clear();
            _tauxDetecte.Clear();
            montantsFacture.Clear();
            TTC.Clear();
            HT.Clear();
            TVA.Clear();
            Chiffres.Clear();
            Pieces.Clear();
            PiecesSave.Clear();
            isTierRecoML = false;
        }
    }
}
