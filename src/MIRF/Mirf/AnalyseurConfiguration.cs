/*
 * Holds the recognition settings for an analysis: sets of uppercase keywords for totals, pre-tax
 * amounts, tax, dates, document numbers and credit notes, plus number separators, dated tax rate
 * entries and the Tiers list. ChargerConfigurationDefaut merges built-in values into these sets.
 * The Vider methods clear the recognition settings, the Tiers list or both, while
 * ReinitialiserTiers resets only the per-Tiers match state.
 */
using System;
using System.Collections.Generic;
using static MIRF.BRIDATOMirf;

namespace MIRF.Mirf
{
    class AnalyseurConfiguration
    {
        /// <summary>
        /// Ordering and duplicate rejection come from how TauxTVA compares, so an entry equal to
        /// one already present is dropped without error.
        /// </summary>
        public SortedSet<TauxTVA> tauxTVA = new SortedSet<TauxTVA>();
        public SortedSet<string> MotsTTC = new SortedSet<string>();
        public SortedSet<string> MotsHT = new SortedSet<string>();
        public SortedSet<string> MotsTVA = new SortedSet<string>();
        public SortedSet<string> MotsDate = new SortedSet<string>();
        public SortedSet<string> MotsPiece = new SortedSet<string>();
        public SortedSet<string> MotsAvoir = new SortedSet<string>();
        public SortedSet<string> SeparateurFact = new SortedSet<string>();
        public List<Tiers> tiers = new List<Tiers>();
        public AnalyseurConfiguration()
        {
        }

        /// <summary>
        /// Keeps every Tiers in the list but clears its position and diagnostic, so match results
        /// from an earlier pass are not carried over.
        /// </summary>
        public void ReinitialiserTiers()
        {
            foreach (Tiers t in tiers)
            {
                t.position = null;
                t.diagnostic = 0;
            }
        }
        public void Vider()
        {
            ViderReconnaissance();
            ViderTiers();
        }
        public void ViderTiers()
        {
            tiers.Clear();
        }
        public void ViderReconnaissance()
        {
            tauxTVA.Clear();
            MotsTTC.Clear();
            MotsHT.Clear();
            MotsTVA.Clear();
            MotsDate.Clear();
            MotsPiece.Clear();
            MotsAvoir.Clear();
            SeparateurFact.Clear();
        }

        /// <summary>
        /// Merges rather than replaces, because nothing is cleared first; call ViderReconnaissance
        /// beforehand to end up with only these defaults, and repeated words are ignored because
        /// the collections are sets.
        /// </summary>
        public void ChargerConfigurationDefaut()
        {
            // "COMMANDE" is also in MotsDate, and "AVOIR" is in both MotsPiece and MotsAvoir, so
            // one word can belong to several categories.
            MotsTTC.UnionWith(new string[] { "TTCFACTURE", "TTCEUR", "TTC", "TOTALTTC", "TOTALFACTURE", "TOTALEUR", "TOTALDU", "TOTALAREGLER", "TOTALAPAYER", "NETEUR", "NETAPAYER", "MONTANTTTC", "MONTANTPRELEVE", "MONTANTAPAYER", "TOTALAPAYER(EUR)", "T.T.C.EURO", "TOTALENEUROS", "MONTANTDU", "COMMANDE"});
            MotsHT.UnionWith(new string[] { "HT"});
            MotsTVA.UnionWith(new string[] { "TVA", "WA"});
            MotsDate.UnionWith(new string[] { "REGLEMENT", "PRELEVEMENT", "PRELEVE", "PAIEMENT", "LOCATION", "LIVRAISON", "INTERVENTION", "EXIGIBILITE", "ENLEVEMENT", "ECHEANCE", "DISTRIBUTION", "DEVIS", "COMMANDE", "APARTIRDU", "ACOMPTE" });
            SeparateurFact.UnionWith(new string[] { "-", "/" });
            MotsPiece.UnionWith(new string[] { "PIECENUMERO", "PIECENO", "PIECEN°", "PIECEN", "NUMEROPIECE", "NUMEROFACTURE", "NUMERODEPIECE", "NUMERODEFACTURE", "HONORAIRES", "NUMERO", "NPIECE", "NOPIECE", "NOFACTURE", "NOFACT", "NFACTURE", "NFACT", "N°PIECE", "N°FACTURE", "N°FACT", "FACTURENUMERO", "FACTURENO", "FACTUREN°", "FACTUREN", "FACTURE", "FACTNO", "FACTN°", "FACTN", "AVOIR", "AVOIRNO", "AVOIRN°", "AVOIRN", "AVOIRNUMERO"});
            MotsAvoir.UnionWith(new string[] { "AVOIR" });
            // Each entry takes a start date, an end date and an integer rate value; the entry with
            // 1960 ends in 2015, while the others run to 2099.
            tauxTVA.Add(new TauxTVA(new DateTime(1900, 1, 1), new DateTime(2099, 12, 31), 2000));
            tauxTVA.Add(new TauxTVA(new DateTime(1900, 12, 31), new DateTime(2015, 12, 31), 1960));
            tauxTVA.Add(new TauxTVA(new DateTime(1900, 12, 31), new DateTime(2099, 12, 31), 1000));
            tauxTVA.Add(new TauxTVA(new DateTime(1900, 12, 31), new DateTime(2099, 12, 31), 700));
            tauxTVA.Add(new TauxTVA(new DateTime(1900, 12, 31), new DateTime(2099, 12, 31), 550));
            tauxTVA.Add(new TauxTVA(new DateTime(2000, 12, 31), new DateTime(2099, 12, 31), 210));
            tauxTVA.Add(new TauxTVA(new DateTime(2000, 12, 31), new DateTime(2099, 12, 31), 0));
        }
    }
}
