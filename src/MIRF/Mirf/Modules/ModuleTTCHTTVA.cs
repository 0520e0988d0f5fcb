/*
 * Recognises an invoice's total (TTC), pretax amounts (HT) and tax amounts (TVA) among OCR-read
 * numbers. It checks which HT and TVA amounts add up to a TTC at a configured tax rate that is
 * valid on the document date. Analyser first tries amounts at positions learned for the current
 * supplier. It then builds a map from each possible total to its HT/TVA candidate pairs and looks
 * for one to four differently-rated pairs summing to a TTC, first among amounts tagged as totals
 * and then among all numbers. Each hit goes into Data.montantsFacture through AddMontantFacture,
 * and most steps stop once ForcePresent reports every forced amount covered;
 * RecoTTCHTTVARattrapage is a separate fallback that splits one total with a detected rate.
 */
using BRIDATO.Util;
using static MIRF.BRIDATOMirf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRF.Mirf.Modules
{
    /// <summary>
    /// Rates are integers scaled so that TVA = HT × taux / 10000, so a taux of 2000 makes TVA a
    /// fifth of HT. Amounts are integers too, and every tolerance below is in these units.
    /// </summary>
    class ModuleTTCHTTVA : Module
    {
        public ModuleTTCHTTVA(Analyseur analyseur):base(analyseur)
        {
        }

        /// <summary>
        /// Stages run in a fixed order: learned positions (weight 10), then the search over
        /// TTC-tagged amounts, then the search over all numbers, then leftover single pairs with
        /// lower weights. Each stage ends the method once forced amounts are covered, so reordering
        /// changes which candidates can still add weight.
        /// </summary>
        public void Analyser()
        {
            var tauxvalide = GetTaux();

            // Without a valid rate no pair can be checked. GetTaux gives an empty array when the
            // supplier has rates but none is valid on the document date, and null when no rate
            // list exists.
            if (tauxvalide == null || tauxvalide.Length < 1)
            {
                return;
            }
            // Runs before the guard below because learned positions carry the heaviest weight and
            // may already cover every forced amount.
            RecoParApprentissage(tauxvalide.Length);
            // The Count check is needed because ForcePresent is true on an empty list when no read
            // number is forced.
            if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
            {
                return;
            }
            // Key is a possible TTC (HT + TVA) and value the HT/TVA pairs producing it, with the
            // largest total inserted first.
            var mtsHTParTTC = RecoTTCHTTVAGetMontants(tauxvalide);
            // Passed as null. Each search method builds its pair-sum map on first need, and
            // because the reference is passed by value, a map built in one method is not seen here
            // or by the next method.
            Dictionary<int, List<int[]>> mtsHTParTTC2V = null; // key ttc / int array for 2 montants ht 
            // The two searches put their zero-rate (HT = TTC − TVA) single pairs here. They are
            // replayed below with weight 1 only if neither search finished.
            var mtsHTParTTCTauxZeroParTTC = new Dictionary<Montant, HashSet<MontantHT>>();
            var mtsHTParTTCTauxZeroParChiffres = new Dictionary<Montant, HashSet<MontantHT>>();
            // True means forced amounts were covered, so the remaining stages are skipped.
            if (RecoTTCHTTVAParTTC(tauxvalide.Length, mtsHTParTTC, mtsHTParTTC2V, ref mtsHTParTTCTauxZeroParTTC))
            {
                return;
            }

            if (RecoTTCHTTVAParChiffres(tauxvalide.Length, mtsHTParTTC, mtsHTParTTC2V, ref mtsHTParTTCTauxZeroParChiffres))
            {
                return;
            }

            // Zero-rate pairs held back by the searches are now added, each set as one entry with
            // weight 1.
            foreach (var mt in mtsHTParTTCTauxZeroParTTC)
            {
                AddMontantFacture(mt.Key, mt.Value, 1);
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                {
                    return;
                }
            }
            foreach (var mt in mtsHTParTTCTauxZeroParChiffres)
            {
                AddMontantFacture(mt.Key, mt.Value, 1);
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                {
                    return;
                }
            }
            // For each candidate total that is also a read number, this pass adds its first
            // nonzero-rate pair with weight 2. AddMontantFacture adds 1 more for a nonzero HT.
            foreach (var ttcMontants in mtsHTParTTC)
            {
                // Candidate keys are sums and may match no read number. Such totals are skipped,
                // but the forced-amount check below still runs.
                var ttc = Data.Chiffres.Where(T => T.value == ttcMontants.Key).FirstOrDefault();

                if (ttc!=null) {
                    // HashSet enumeration order is not defined by contract, so "first" is
                    // whichever pair the set yields first.
                    var ht = ttcMontants.Value.Where(T => T.taux != 0).FirstOrDefault();
                    if (ht==null)
                    {
                        continue;
                    }
                    AddMontantFacture(ttc, ht.HT, ht.TVA, 2);
                }
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                {
                    return;
                }
            }

            // Same pass for zero-rate pairs, run only after every nonzero-rate pair has had its
            // chance.
            foreach (var ttcMontants in mtsHTParTTC)
            {
                var ttc = Data.Chiffres.Where(T => T.value == ttcMontants.Key).FirstOrDefault();

                if (ttc!=null) {
                    var ht = ttcMontants.Value.Where(T=>T.taux==0).FirstOrDefault();
                    if (ht==null)
                    {
                        continue;
                    }
                    AddMontantFacture(ttc, ht.HT, ht.TVA, 2);
                }
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                {
                    return;
                }
            }          
        }

        #region RecoTTCHTTVA

        /// <summary>
        /// Same search as RecoTTCHTTVAParTTC, but every nonzero read number is tried as the total
        /// instead of only the amounts tagged as TTC. With a single valid rate and fewer than two
        /// candidate totals it returns false without searching. With one rate and two or more
        /// totals, only the single-rate pass runs for each number. Returns true once forced amounts
        /// are covered, which makes Analyser stop.
        /// </summary>
        bool RecoTTCHTTVAParChiffres(int nbTaux, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC, Dictionary<int, List<int[]>> mtsHTParTTC2V, ref Dictionary<Montant, HashSet<MontantHT>> mtsHTParTTCTauxZero)
        {
            if (nbTaux == 1 && mtsHTParTTC.Count < 2)
            {
                return false;
            }
            
            // Sets containing a zero-rate line, kept per total and by number of lines. They are
            // replayed at a lower weight after the four-rate attempt.
            var mtsHTParTTC2Taux = new Dictionary<Montant, HashSet<MontantHT>>();
            var mtsHTParTTC3Taux = new Dictionary<Montant, HashSet<MontantHT>>();
            var mtsHTParTTC4Taux = new Dictionary<Montant, HashSet<MontantHT>>();
            foreach (var ttc in Data.Chiffres.Where(T=>T.value!=0)) {
                var montantsht = RecoTTCHTTVA1taux(ttc, mtsHTParTTC);
                // Only the first zero-rate set per total is kept; Dictionary.Add would throw on a
                // repeated key.
                if (montantsht.Count > 0 && !mtsHTParTTCTauxZero.ContainsKey(ttc))
                {
                    mtsHTParTTCTauxZero.Add(ttc, montantsht);
                }
                // Stopping here is allowed only if the document shows at most one detected rate.
                // Otherwise a split over more rates is still searched.
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 1)
                {
                    return true;
                }
                // Multi-line combinations need at least two valid rates and at least two distinct
                // candidate totals to combine.
                if (nbTaux != 1 && mtsHTParTTC.Count >= 2)
                {
                    // Built once per call, on the first total that needs it.
                    if (mtsHTParTTC2V == null)
                    {
                        mtsHTParTTC2V = RecoTTCHTTVAGetMontants2V(mtsHTParTTC);
                    }
                    montantsht = RecoTTCHTTVA2taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                    if (montantsht.Count > 0 && !mtsHTParTTC2Taux.ContainsKey(ttc))
                    {
                        mtsHTParTTC2Taux.Add(ttc, montantsht);
                    }
                    if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 2)
                    {
                        return true;
                    }
                    // nbTaux counts valid rates. Three-line combinations are skipped when it is 2,
                    // and four-line ones also when it is 3.
                    if (nbTaux != 2)
                    {
                        montantsht = RecoTTCHTTVA3taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                        if (montantsht.Count > 0 && !mtsHTParTTC3Taux.ContainsKey(ttc))
                        {
                            mtsHTParTTC3Taux.Add(ttc, montantsht);
                        }
                        if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 3)
                        {
                            return true;
                        }
                        if (nbTaux != 3)
                        {
                            montantsht = RecoTTCHTTVA4taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                            if (montantsht.Count > 0 && !mtsHTParTTC4Taux.ContainsKey(ttc))
                            {
                                mtsHTParTTC4Taux.Add(ttc, montantsht);
                            }
                            if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                            {
                                return true;
                            }
                            // Reached only when four or more rates are valid. Held zero-rate sets
                            // are added with weight 2, or 4 when a set has as many lines as rates
                            // detected on the document (e.g. a 3-line set with three detected
                            // rates gets 4). The dictionaries grow across totals, so a set is
                            // added again on later iterations and raises the weight of its
                            // existing entry.
                            foreach (var mt in mtsHTParTTC2Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 2)
                                {
                                    return true;
                                }
                            }
                            foreach (var mt in mtsHTParTTC3Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 3)
                                {
                                    return true;
                                }
                            }
                            foreach (var mt in mtsHTParTTC4Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For each amount tagged as a total, tries in turn one, two, three and four HT/TVA pairs
        /// with distinct rates whose own totals add up to it. After the n-line step it stops only
        /// if forced amounts are covered and the document shows no more than n detected rates.
        /// Returns true to tell Analyser to stop.
        /// </summary>
        bool RecoTTCHTTVAParTTC(int nbTaux, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC, Dictionary<int, List<int[]>> mtsHTParTTC2V,  ref Dictionary<Montant, HashSet<MontantHT>> mtsHTParTTCTauxZero)
        {
            var mtsHTParTTC2Taux = new Dictionary<Montant, HashSet<MontantHT>>();
            var mtsHTParTTC3Taux = new Dictionary<Montant, HashSet<MontantHT>>();
            var mtsHTParTTC4Taux = new Dictionary<Montant, HashSet<MontantHT>>();

            // Unlike RecoTTCHTTVAParChiffres, zero totals are not filtered and there is no
            // precondition on the number of candidate totals.
            foreach (var ttc in Data.TTC)
            {
                //gestion des montants HT + TVA identiques
                var montantsht = RecoTTCHTTVA1taux(ttc, mtsHTParTTC);
                if (montantsht.Count > 0 && !mtsHTParTTCTauxZero.ContainsKey(ttc))
                {
                    mtsHTParTTCTauxZero.Add(ttc, montantsht);
                }
                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 1)
                {
                    return true;
                }
                if (nbTaux != 1 && mtsHTParTTC.Count >= 2)
                {
                    if (mtsHTParTTC2V == null)
                    {
                        mtsHTParTTC2V = RecoTTCHTTVAGetMontants2V(mtsHTParTTC);
                    }
                    montantsht = RecoTTCHTTVA2taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                    if (montantsht.Count > 0 && !mtsHTParTTC2Taux.ContainsKey(ttc))
                    {
                        mtsHTParTTC2Taux.Add(ttc, montantsht);
                    }
                    if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 2)
                    {
                        return true;
                    }
                    if (nbTaux != 2)
                    {

                        montantsht =  RecoTTCHTTVA3taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                        if (montantsht.Count > 0 && !mtsHTParTTC3Taux.ContainsKey(ttc))
                        {
                            mtsHTParTTC3Taux.Add(ttc, montantsht);
                        }
                        if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 3)
                        {
                            return true;
                        }
                        if (nbTaux != 3)
                        {
                            montantsht =  RecoTTCHTTVA4taux(ttc, mtsHTParTTC, mtsHTParTTC2V);
                            if (montantsht.Count > 0 && !mtsHTParTTC4Taux.ContainsKey(ttc))
                            {
                                mtsHTParTTC4Taux.Add(ttc, montantsht);
                            }
                            if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                            {
                                return true;
                            }
                            // Same replay of held zero-rate sets as in RecoTTCHTTVAParChiffres,
                            // also reached only with four or more valid rates.
                            foreach (var mt in mtsHTParTTC2Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 2)
                                {
                                    return true;
                                }
                            }
                            foreach (var mt in mtsHTParTTC3Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture) && Data._tauxDetecte.Count <= 3)
                                {
                                    return true;
                                }
                            }
                            foreach (var mt in mtsHTParTTC4Taux)
                            {
                                AddMontantFacture(mt.Key, mt.Value, 2 + (mt.Value.Count == Data._tauxDetecte.Count ? 2 : 0));
                                if (Data.montantsFacture.Count > 0 && ForcePresent(Data.montantsFacture))
                                {
                                    return true;
                                }
                            }
                        }

                    }

                }

            }
            return false;
        }

        /// <summary>
        /// Indexes every unordered pair of distinct candidate totals by their sum, so a total can
        /// be split into two candidate totals with one lookup. ttcTested holds keys already used as
        /// first member, so each pair appears once. Example: keys 300, 200, 100 give 500:[300,200],
        /// 400:[300,100] and 300:[200,100]. Several pairs can share one sum, hence the list.
        /// </summary>
        Dictionary<int, List<int[]>> RecoTTCHTTVAGetMontants2V(Dictionary<int, HashSet<MontantHT>> mtsHTParTTC)
        {
            var mtsHTParTTC2V = new Dictionary<int, List<int[]>>(); // key ttc / int array for 2 montants ht 
            var ttcTested = new HashSet<int>();
            // montant ttc
            foreach (var mtsTTC0 in mtsHTParTTC)
            {
                ttcTested.Add(mtsTTC0.Key);

               
                // The query is lazy, but it is fully enumerated before ttcTested changes at the
                // next outer iteration.
                var mtsTTC1S = mtsHTParTTC.Where(T => !ttcTested.Contains(T.Key));
                // second montant ttc
                foreach (var mtsTTC1 in mtsTTC1S)
                {
                    var somme = mtsTTC0.Key + mtsTTC1.Key;
                    if (mtsHTParTTC2V.ContainsKey(somme))
                    {
                        mtsHTParTTC2V[somme].Add(new int[] { mtsTTC0.Key, mtsTTC1.Key });
                    }
                    else
                    {
                        var paires = new List<int[]>();
                        paires.Add(new int[] { mtsTTC0.Key, mtsTTC1.Key });
                        mtsHTParTTC2V.Add(somme, paires);
                    }
                }
            }
            // Descending by sum, which the bound in RecoTTCHTTVA4taux reads as largest first.
            return mtsHTParTTC2V.OrderByDescending(T => T.Key).ToDictionary(T => T.Key, T => T.Value);
        }

        /// <summary>
        /// For every HT candidate (nonzero or forced) and every valid rate, looks for a TVA amount
        /// close to HT × rate and files the pair under TTC = HT + TVA. Example: HT 10000 at rate
        /// 2000 expects 2000; a read 2001 lies within the window, passes the recheck (|2000 − 2001|
        /// = 1 ≤ 10) and is filed under 12001. A TVA must come from another OCR position than its
        /// HT unless forced, so one number cannot be both.
        /// </summary>
        Dictionary<int, HashSet<MontantHT>> RecoTTCHTTVAGetMontants(TauxTVA[] tauxvalide)
        {
            var mtsHTParTTC = new Dictionary<int, HashSet<MontantHT>>();

            // Union merges the typed lists with all read numbers, so HT and TVA may come from any
            // number, not only those already typed.
            var iht = Data.HT.Union(Data.Chiffres).ToArray();
            var itva = Data.TVA.Union(Data.Chiffres).ToArray();


            var htw = iht.Where(T => T.value != 0 || T.bForce);
            foreach (var iHt in htw)
            {
               

                foreach (var taux in tauxvalide)
                {
                    int mttva = 0;

                    Montant[] montantsTVA;
                    if (taux.taux == 0)
                    {
                        // A zero rate pairs the HT with any zero-valued amount from another
                        // position.
                        montantsTVA = itva.Where(T => T.value == 0 && (T.position.nbocrdebut != iHt.position.nbocrdebut || T.bForce)).ToArray();
                    }
                    else
                    {
                        // The int cast truncates toward zero: HT 999 at 550 gives 54.945, so 54.
                        mttva = (int)(iHt.value * ((decimal)taux.taux / 10000));
                        // Strict bounds keep values from mttva − 4 to mttva + 4.
                        montantsTVA = itva.Where(T => T.value > mttva - 5 && T.value < mttva + 5 && (T.position.nbocrdebut != iHt.position.nbocrdebut || T.bForce)).ToArray(); // on cherche le montant TVA
                    }
                    if (montantsTVA.Length >= 1) // on prend le premier 
                    {
                        // With several candidates the window shrinks from ±3 (ecart 4) down to
                        // exact matches (ecart 1); ecart 0 is an empty window. A narrower window
                        // is applied only if it keeps at least one candidate, and the loop stops
                        // once one remains.
                        if (montantsTVA.Length > 1 && taux.taux != 0)
                        {
                            for (int ecart = 4; ecart >= 0; ecart--)
                            {
                                if (montantsTVA.Any(T => T.value > mttva - ecart && T.value < mttva + ecart))
                                {
                                    montantsTVA = montantsTVA.Where(T => T.value > mttva - ecart && T.value < mttva + ecart).ToArray();
                                }
                                if (montantsTVA.Length == 1)
                                {
                                    break;
                                }
                            }
                        }

                        // If several candidates survive, the first in itva order is used.
                        Montant montantTVA = montantsTVA[0];

                        // This re-checks the chosen tax against the rate with a tolerance of 10
                        // (inclusive here). The integer cut above can put the nearest candidate
                        // just outside it on small HT amounts. A zero HT only pairs with a zero tax.
                        if (iHt.value == 0 ? montantTVA.value == 0 : Math.Abs(taux.taux - Math.Abs(montantTVA.value / ((decimal)iHt.value / 10000))) <= 10)
                        {


                            int ttc = montantTVA.value + iHt.value;

                            // Reusing the existing set lets pairs from different HT amounts or
                            // rates accumulate under one total.
                            var l = mtsHTParTTC.ContainsKey(ttc) ? mtsHTParTTC[ttc] : new HashSet<MontantHT>();

                            l.Add(new MontantHT(iHt, montantTVA, taux.taux));

                            mtsHTParTTC[ttc] = l;

                        }

                    }
                }
            }

            // Largest total first. The bounds in RecoTTCHTTVA3taux take the first keys as the
            // largest.
            return mtsHTParTTC.OrderByDescending(T => T.Key).ToDictionary(T => T.Key, T => T.Value);
        }

        /// <summary>
        /// Reads the TTC and the HT/TVA zones learned for the current supplier. It then tries the
        /// 4-, 3-, 2- and 1-rate readings in that order, and every applicable reading runs. Each
        /// reading adds its result with weight 10 only when the read amounts add up exactly to the
        /// TTC. The HT and TVA lists must have the same count because both are indexed with the
        /// same positions.
        /// </summary>
        void RecoParApprentissage(int nbTauxMax)
        {
            if (Analyseur.tiersencours == null || Analyseur.tiersencours.HT == null || Analyseur.tiersencours.TTC == null || Analyseur.tiersencours.TVA==null || Analyseur.tiersencours.TVA.Count != Analyseur.tiersencours.HT.Count)
            {
                return;
            }
            Montant ttc = null;
            var charttc = Analyseur.GetTexte(Analyseur.tiersencours.TTC);
            if (charttc != null)
            {
                ttc = RecoMontantFirst(charttc.caracteres);
            }
            
            // Capped by the number of valid rates. With 3 learned HT zones and 2 valid rates, only
            // the 2- and 1-rate readings are tried.
            var nbTaux = Math.Min(Analyseur.tiersencours.HT.Count,nbTauxMax);
            // With no amount in the learned TTC zone, no reading is attempted.
            if (ttc != null)
            {
                if (nbTaux >= 4)
                {
                    Reco4tauxApprentissage(ttc, 
                    Analyseur.tiersencours.HT[0].Zone, Analyseur.tiersencours.HT[1].Zone, Analyseur.tiersencours.HT[2].Zone, Analyseur.tiersencours.HT[3].Zone,
                    Analyseur.tiersencours.TVA[0].Zone, Analyseur.tiersencours.TVA[1].Zone, Analyseur.tiersencours.TVA[2].Zone, Analyseur.tiersencours.TVA[3].Zone);
                }
                if (nbTaux>=3)
                {
                    Reco3tauxApprentissage(ttc, Analyseur.tiersencours.HT[0].Zone, Analyseur.tiersencours.HT[1].Zone, Analyseur.tiersencours.HT[2].Zone, Analyseur.tiersencours.TVA[0].Zone, Analyseur.tiersencours.TVA[1].Zone, Analyseur.tiersencours.TVA[2].Zone);
                }
                if (nbTaux >= 2)
                {
                    Reco2tauxApprentissage(ttc, Analyseur.tiersencours.HT[0].Zone, Analyseur.tiersencours.HT[1].Zone, Analyseur.tiersencours.TVA[0].Zone, Analyseur.tiersencours.TVA[1].Zone);
                }
                if (nbTaux >= 1)
                {
                    Reco1tauxApprentissage(ttc, Analyseur.tiersencours.HT[0].Zone, Analyseur.tiersencours.TVA[0].Zone);
                }
            }
        }
        #endregion

        /// <summary>
        /// Takes rates valid on the document date from the supplier's own list when it has one,
        /// otherwise from the global configuration. A supplier list with no rate valid on that date
        /// gives an empty array, not null, so the global list is not consulted.
        /// </summary>
        TauxTVA[] GetTaux()
        {
            TauxTVA[] tauxvalide = null;
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.tauxTVA != null && Analyseur.tiersencours.tauxTVA.Count > 0) //taux défini pour le fournisseur + date de validité
            {
                tauxvalide = Analyseur.tiersencours.tauxTVA.Where(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité).ToArray();
            }
            if (tauxvalide == null && Configuration.tauxTVA != null)
            {
                tauxvalide = Configuration.tauxTVA.Where(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité).ToArray();
            }
            return tauxvalide;

        }

        /// <summary>
        /// Adds HT/TVA as one line when the rate they imply matches a valid rate, recording the
        /// configured rate. A zero HT is ignored, and a zero TVA is accepted only when
        /// tauxZeroValide is set. If the direct rate fails and TVA is at most 100, it retries with
        /// TVA shifted by 0.1 to 0.5 units, trying + then − at each step. Example: HT 100, TVA 5,
        /// configured 550: direct 500 fails; the + shifts give 510 up to 550, which passes.
        /// </summary>
        void AjouteCouple(ICollection<MontantHT> montantsht, Montant ht, Montant tva, bool tauxZeroValide = false)
        {
            if (ht.value == 0)
            {
                return;
            }
            // HT 10000 and TVA 2000 give 2000.
            double tauxCalcule = (double)(tva.value / ((decimal)ht.value / 10000));
            if (tauxCalcule == 0)
            {
                if (tauxZeroValide)
                {
                    montantsht.Add(new MontantHT { HT = ht, TVA = tva, taux = GetTauxValide(tauxCalcule) });
                }
                return;
            }
            if (IsTauxValide(tauxCalcule))
            {
                montantsht.Add(new MontantHT { HT = ht, TVA = tva, taux = GetTauxValide(tauxCalcule) });
                return;
            }
            if (tva.value > 100)
            {
                return;
            }
            for (int i = 1; i < 6; i++)
            {
                // (1000 × (10 × TVA + i)) / HT equals (TVA + i/10) × 10000 / HT.
                tauxCalcule = (double)(1000 * (10 * tva.value + i)) / ht.value; //test tva+0.5
                if (IsTauxValide(tauxCalcule))
                {
                    montantsht.Add(new MontantHT { HT = ht, TVA = tva, taux = GetTauxValide(tauxCalcule) });
                    return;
                }
                tauxCalcule = (double)(1000 * (10 * tva.value - i)) / ht.value; //test tva-0.5
                if (IsTauxValide(tauxCalcule))
                {
                    montantsht.Add(new MontantHT { HT = ht, TVA = tva, taux = GetTauxValide(tauxCalcule) });
                    return;
                }
            }
        }

        #region RecoTTCHTTVAApprentissage
        /// <summary>
        /// Single-rate reading from learned zones. It is accepted only if HT + TVA equals the TTC
        /// exactly and their rate is a valid nonzero rate. TVA is read with includeZero false here,
        /// unlike the multi-rate readings.
        /// </summary>
        void Reco1tauxApprentissage(Montant rttc, Tiers.positionApprentissage HT0, Tiers.positionApprentissage TVA0)
        {
            Montant rht1 = null;
            Montant rtva1 = null;

            positionMot textereconnu = Analyseur.GetTexte(HT0);
            if (textereconnu != null)
            {
                rht1 = RecoMontantFirst(textereconnu.caracteres);
            }


            textereconnu = Analyseur.GetTexte(TVA0);
            if (textereconnu != null)
            {
                rtva1 = RecoMontantFirst(textereconnu.caracteres);
            }

            if (rht1 != null && rtva1 != null && rht1.value + rtva1.value == rttc.value)
            {
                var montantsht = new List<MontantHT>();
                AjouteCouple(montantsht, rht1, rtva1);

                if (montantsht.Count == 1)
                {
                    AddMontantFacture(rttc, montantsht, 10);
                }
            }

        }

        /// <summary>
        /// Two-rate reading. The four read amounts must add up exactly to the TTC, and every HT is
        /// tried with every TVA, keeping pairings whose rate is valid and nonzero.
        /// </summary>
        void Reco2tauxApprentissage(Montant rttc, Tiers.positionApprentissage HT0, Tiers.positionApprentissage HT1, Tiers.positionApprentissage TVA0, Tiers.positionApprentissage TVA1)
        {
            Montant rht1 = null;
            Montant rht2 = null;
            Montant rtva1 = null;
            Montant rtva2 = null;

            positionMot textereconnu = Analyseur.GetTexte(HT0);
            if (textereconnu != null)
            {
                rht1 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT1);
            if (textereconnu != null)
            {
                rht2 = RecoMontantFirst(textereconnu.caracteres);
            }

            textereconnu = Analyseur.GetTexte(TVA0);
            if (textereconnu != null)
            {
                rtva1 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA1);
            if (textereconnu != null)
            {
                rtva2 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            if (rht1 != null && rht2 != null && rtva1 != null && rtva2 != null && rht1.value + rht2.value + rtva1.value + rtva2.value == rttc.value)
            {
                var montantsht = new List<MontantHT>();
                AjouteCouple(montantsht, rht1, rtva1);
                AjouteCouple(montantsht, rht2, rtva1);

                AjouteCouple(montantsht, rht1, rtva2);
                AjouteCouple(montantsht, rht2, rtva2);
                // When only one pairing worked and a zero TVA was read, the TVA not yet used is
                // paired with the first HT not yet used, accepting a zero rate. Example with rates
                // 2000 and 0 valid: HT 10000 and 5000, TVA 2000 and 0, TTC 17000. Only (10000,
                // 2000) passes, so 0 goes with 5000 and the result has two lines.
                if (montantsht.Count == 1)
                {
                    if (rtva1.value == 0 || rtva2.value == 0)
                    {
                        if (IsTauxZeroAutorise())
                        {
                            if (!montantsht.Any(T => T.TVA == rtva1))
                            {
                                if (!montantsht.Any(T => T.HT == rht1))
                                {
                                    AjouteCouple(montantsht, rht1, rtva1, true);
                                }
                                else if (!montantsht.Any(T => T.HT == rht2))
                                {
                                    AjouteCouple(montantsht, rht2, rtva1, true);
                                }
                            }
                            else if (!montantsht.Any(T => T.TVA == rtva2))
                            {
                                if (!montantsht.Any(T => T.HT == rht1))
                                {
                                    AjouteCouple(montantsht, rht1, rtva2, true);
                                }
                                else if (!montantsht.Any(T => T.HT == rht2))
                                {
                                    AjouteCouple(montantsht, rht2, rtva2, true);
                                }
                            }
                        }
                    }
                }
                // Three or more pairings, or two at the same rate, are rejected.
                if (montantsht.Count == 2 && montantsht[0].taux != montantsht[1].taux)
                {
                    AddMontantFacture(rttc, montantsht, 10);
                }
            }

        }

        /// <summary>
        /// Three-rate version of Reco2tauxApprentissage: nine pairings, a zero-rate completion when
        /// exactly two worked, and acceptance only as three lines with pairwise different rates.
        /// Unlike the two-rate version, the completion step is not gated by IsTauxZeroAutorise.
        /// </summary>
        void Reco3tauxApprentissage(Montant rttc, Tiers.positionApprentissage HT0, Tiers.positionApprentissage HT1, Tiers.positionApprentissage HT2, Tiers.positionApprentissage TVA0, Tiers.positionApprentissage TVA1, Tiers.positionApprentissage TVA2)
        {
            Montant rht1 = null;
            Montant rht2 = null;
            Montant rht3 = null;
            Montant rtva1 = null;
            Montant rtva2 = null;
            Montant rtva3 = null;
            positionMot textereconnu = Analyseur.GetTexte(HT0);
            if (textereconnu != null)
            {
                rht1 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT1);
            if (textereconnu != null)
            {
                rht2 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT2);
            if (textereconnu != null)
            {
                rht3 = RecoMontantFirst(textereconnu.caracteres);
            }

            textereconnu = Analyseur.GetTexte(TVA0);
            if (textereconnu != null)
            {
                rtva1 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA1);
            if (textereconnu != null)
            {
                rtva2 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA2);
            if (textereconnu != null)
            {
                rtva3 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            if (rht1 != null && rht2 != null && rht3 != null && rtva1 != null && rtva2 != null && rtva3 != null && rht1.value + rht2.value + rht3.value + rtva1.value + rtva2.value + rtva3.value == rttc.value)
            {
                var montantsht = new List<MontantHT>();
                AjouteCouple(montantsht, rht1, rtva1);
                AjouteCouple(montantsht, rht2, rtva1);
                AjouteCouple(montantsht, rht3, rtva1);

                AjouteCouple(montantsht, rht1, rtva2);
                AjouteCouple(montantsht, rht2, rtva2);
                AjouteCouple(montantsht, rht3, rtva2);

                AjouteCouple(montantsht, rht1, rtva3);
                AjouteCouple(montantsht, rht2, rtva3);
                AjouteCouple(montantsht, rht3, rtva3);
                // Only the first TVA without a line, checked in order rtva1, rtva2, rtva3, is
                // completed, and it is paired with the first HT without one.
                if (montantsht.Count == 2)
                {
                    if (rtva1.value == 0 || rtva2.value == 0 || rtva3.value == 0)
                    {
                        if (!montantsht.Any(T => T.TVA == rtva1))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva1, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva1, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva1, true);
                            }
                        }
                        else if (!montantsht.Any(T => T.TVA == rtva2))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva2, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva2, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva2, true);
                            }
                        }
                        else if (!montantsht.Any(T => T.TVA == rtva3))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva3, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva3, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva3, true);
                            }
                        }
                    }
                }

                if (montantsht.Count == 3 && montantsht[0].taux != montantsht[1].taux && montantsht[0].taux != montantsht[2].taux && montantsht[2].taux != montantsht[1].taux)
                {
                    AddMontantFacture(rttc, montantsht, 10);
                }

            }

        }
        /// <summary>
        /// Four-rate version: sixteen pairings, a zero-rate completion when exactly three worked,
        /// and acceptance only as four lines with pairwise different rates.
        /// </summary>
        void Reco4tauxApprentissage(Montant rttc, Tiers.positionApprentissage HT0, Tiers.positionApprentissage HT1, Tiers.positionApprentissage HT2, Tiers.positionApprentissage HT3, Tiers.positionApprentissage TVA0, Tiers.positionApprentissage TVA1, Tiers.positionApprentissage TVA2, Tiers.positionApprentissage TVA3)
        {
            Montant rht1 = null;
            Montant rht2 = null;
            Montant rht3 = null;
            Montant rht4 = null;
            Montant rtva1 = null;
            Montant rtva2 = null;
            Montant rtva3 = null;
            Montant rtva4 = null;
            positionMot textereconnu = Analyseur.GetTexte(HT0);
            if (textereconnu != null)
            {
                rht1 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT1);
            if (textereconnu != null)
            {
                rht2 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT2);
            if (textereconnu != null)
            {
                rht3 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(HT3);
            if (textereconnu != null)
            {
                rht4 = RecoMontantFirst(textereconnu.caracteres);
            }
            textereconnu = Analyseur.GetTexte(TVA0);
            if (textereconnu != null)
            {
                rtva1 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA1);
            if (textereconnu != null)
            {
                rtva2 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA2);
            if (textereconnu != null)
            {
                rtva3 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            textereconnu = Analyseur.GetTexte(TVA3);
            if (textereconnu != null)
            {
                rtva4 = RecoMontantFirst(textereconnu.caracteres, IsTauxZeroAutorise());
            }
            if (rht1 != null && rht2 != null && rht3 != null && rht4 != null && rtva1 != null && rtva2 != null && rtva3 != null && rtva4 != null && (rht1.value + rht2.value + rht3.value + rht4.value + rtva1.value + rtva2.value + rtva3.value + rtva4.value) == rttc.value)
            {
                var montantsht = new List<MontantHT>();
                AjouteCouple(montantsht, rht1, rtva1);
                AjouteCouple(montantsht, rht2, rtva1);
                AjouteCouple(montantsht, rht3, rtva1);
                AjouteCouple(montantsht, rht4, rtva1);

                AjouteCouple(montantsht, rht1, rtva2);
                AjouteCouple(montantsht, rht2, rtva2);
                AjouteCouple(montantsht, rht3, rtva2);
                AjouteCouple(montantsht, rht4, rtva2);

                AjouteCouple(montantsht, rht1, rtva3);
                AjouteCouple(montantsht, rht2, rtva3);
                AjouteCouple(montantsht, rht3, rtva3);
                AjouteCouple(montantsht, rht4, rtva3);

                AjouteCouple(montantsht, rht1, rtva4);
                AjouteCouple(montantsht, rht2, rtva4);
                AjouteCouple(montantsht, rht3, rtva4);
                AjouteCouple(montantsht, rht4, rtva4);
                if (montantsht.Count == 3)
                {
                    if (rtva1.value == 0 || rtva2.value == 0 || rtva3.value == 0 || rtva4.value == 0)
                    {
                        if (!montantsht.Any(T => T.TVA == rtva1))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva1, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva1, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva1, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht4))
                            {
                                AjouteCouple(montantsht, rht4, rtva1, true);
                            }
                        }
                        else if (!montantsht.Any(T => T.TVA == rtva2))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva2, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva2, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva2, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht4))
                            {
                                AjouteCouple(montantsht, rht4, rtva2, true);
                            }
                        }
                        else if (!montantsht.Any(T => T.TVA == rtva3))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva3, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva3, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva3, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht4))
                            {
                                AjouteCouple(montantsht, rht4, rtva3, true);
                            }
                        }
                        else if (!montantsht.Any(T => T.TVA == rtva4))
                        {
                            if (!montantsht.Any(T => T.HT == rht1))
                            {
                                AjouteCouple(montantsht, rht1, rtva4, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht2))
                            {
                                AjouteCouple(montantsht, rht2, rtva4, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht3))
                            {
                                AjouteCouple(montantsht, rht3, rtva4, true);
                            }
                            else if (!montantsht.Any(T => T.HT == rht4))
                            {
                                AjouteCouple(montantsht, rht4, rtva4, true);
                            }
                        }
                    }
                }

                // All six pairs of rates among the four lines must differ.
                if (montantsht.Count == 4 && montantsht[0].taux != montantsht[1].taux && montantsht[0].taux != montantsht[2].taux && montantsht[0].taux != montantsht[3].taux && montantsht[2].taux != montantsht[1].taux && montantsht[2].taux != montantsht[3].taux && montantsht[1].taux != montantsht[3].taux)
                {
                    AddMontantFacture(rttc, montantsht, 10);
                }
            }
        }
        #endregion

        /// <summary>
        /// Checks whether the rate implied by a TTC and an HT matches a valid rate, on the same
        /// ×10000 scale. For totals of 1000 or less it also tries HT ± 0.5, because half a unit
        /// moves the rate noticeably on small amounts. Example: TTC 12 and HT 10 give 2000
        /// directly, while HT taken as 9.5 gives about 2632.
        /// </summary>
        bool IsTauxArrondiValid(Montant ttc, Montant ht)
        {
            var taux = (double)(ttc.value - ht.value) / ht.value * 100;
            if (IsTauxValide(taux * 100))
            {
                return true;
            }
            if (ttc.value <= 1000)
            {
                taux = ((ttc.value - (ht.value - 0.5)) / (ht.value - 0.5) * 100);
                if (IsTauxValide(taux * 100))
                {
                    return true;
                }

                taux = ((ttc.value - (ht.value + 0.5)) / (ht.value + 0.5) * 100);
                if (IsTauxValide(taux * 100))
                {
                    return true;
                }
            }

            return false;
        }

        #region RecoTTCHTTVA

        /// <summary>
        /// Finds single-pair matches for one total. First, every HT at another OCR position whose
        /// nonzero implied rate is valid is added with weight 3. Its TVA is a read number equal to
        /// TTC − HT or, if none exists, a new Montant with that value and an empty position. Then
        /// pairs filed under this total in the candidate map are added with weight 5 (7 with
        /// exactly one detected rate). Zero-rate pairs are returned instead of added.
        /// </summary>
        HashSet<MontantHT> RecoTTCHTTVA1taux(Montant ttc, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC)
        {
            foreach (var ht in Data.HT.Where(T => T.position.nbocrdebut != ttc.position.nbocrdebut))
            {
                if ((double)(ttc.value - ht.value) / ht.value * 100 != 0 && IsTauxArrondiValid(ttc, ht))
                {
                    // With integer amounts, these strict bounds match only TTC − HT exactly.
                    var tva = Data.Chiffres.Where(T => T.value > ttc.value - ht.value - 1 && T.value < ttc.value - ht.value + 1).FirstOrDefault();
                    if (tva == null)
                    {
                        tva = new Montant();
                        tva.value = ttc.value - ht.value;
                        tva.position = new positionMot();
                    }

                    AddMontantFacture(ttc, ht, tva, 3);

                }
            }
            var montantsht = new HashSet<MontantHT>();
            if (mtsHTParTTC.ContainsKey(ttc.value))
            {
                foreach (var mtht in mtsHTParTTC[ttc.value])
                {
                    if (mtht.taux == 0)// ht=ttc-tva
                    {
                        montantsht.Add(mtht);
                        continue;
                    }

                    // The loop stops as soon as forced amounts are covered.
                    AddMontantFacture(ttc, mtht.HT, mtht.TVA, 5 + (1 == Data._tauxDetecte.Count ? 2 : 0));

                    if (ForcePresent(Data.montantsFacture))
                    {
                        break;

                    }

                }
            }

            return montantsht;
        }

        /// <summary>
        /// Finds two-line matches. For each pair of candidate totals summing to this total, it
        /// combines one candidate from each with different rates and rechecks both with
        /// AjouteCouple. Sets with two nonzero rates are added with weight 5, or 7 when two rates
        /// are detected on the document. A set with a zero rate is only held, and the last one
        /// found is returned. Example: 17275 = 12000 (10000 + 2000 at 2000) + 5275 (5000 + 275 at
        /// 550).
        /// </summary>
        HashSet<MontantHT> RecoTTCHTTVA2taux(Montant ttc, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC, Dictionary<int, List<int[]>> mtsHTParTTC2V)
        {
            HashSet<MontantHT> montantsht = new HashSet<MontantHT>();
            // This total is not a sum of two candidate totals.
            if (!mtsHTParTTC2V.ContainsKey(ttc.value))
            {
                return montantsht;
            }
            foreach (var mtsPositions in mtsHTParTTC2V[ttc.value])
            {
                foreach (var mtht0 in mtsHTParTTC[mtsPositions[0]])
                {
                    
                    foreach (var mtht1 in mtsHTParTTC[mtsPositions[1]].Where(T => T.taux != mtht0.taux))
                    {
                        var mb = new HashSet<MontantHT>();
                        AjouteCouple(mb, mtht0.HT, mtht0.TVA, true);
                        AjouteCouple(mb, mtht1.HT, mtht1.TVA, true);

                        if (mb.Count == 2)
                        {
                            if (mtht0.taux == 0 || mtht1.taux==0)
                            {
                                montantsht = mb;
                            }
                            else
                            {
                                AddMontantFacture(ttc, mb, 5 + (mb.Count == Data._tauxDetecte.Count ? 2 : 0));
                                // Returns early with whatever zero-rate set is held so far.
                                if (ForcePresent(Data.montantsFacture))
                                    return montantsht;

                            }

                            
                        }
                    }
                }
            }
            return montantsht;
        }

        /// <summary>
        /// Finds three-line matches: one candidate total plus a pair from the pair-sum map covering
        /// the rest, with three distinct rates. Weighting and zero-rate handling follow
        /// RecoTTCHTTVA2taux.
        /// </summary>
        HashSet<MontantHT> RecoTTCHTTVA3taux(Montant ttc, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC, Dictionary<int, List<int[]>> mtsHTParTTC2V)
        {
            HashSet<MontantHT> montantsht = new HashSet<MontantHT>();
            if (ttc.value > 0)
            {
                // Skips the search when even the three largest other positive totals fall short.
                // Example: total 1000 with largest others 300, 250 and 200 sums to 750, leaving
                // 250 > 0. This relies on the map being ordered largest first.
                if (ttc.value - mtsHTParTTC.Where(T => T.Key > 0 && T.Key != ttc.value).Select(T => T.Key).Take(3).Sum() > 0) //seuil max col de plus de 4 et test successif pour gain de temps
                {
                    return montantsht;
                }
            }
            else if (ttc.value < 0)
            {
                // Mirror for negative totals: Reverse yields the most negative keys first.
                if (ttc.value - mtsHTParTTC.Where(T => T.Key < 0 && T.Key != ttc.value).Reverse().Select(T => T.Key).Take(3).Sum() < 0) //seuil max col de plus de 4 et test successif pour gain de temps
                {
                    return montantsht;
                }
            }
            // Each other candidate total whose remainder ttc − key is itself a sum of two
            // candidate totals.
            foreach (var mtht0S in mtsHTParTTC.Where(T=>T.Key!=ttc.value && mtsHTParTTC2V.ContainsKey(ttc.value - T.Key)))
            {
                foreach (var mtht0 in mtht0S.Value)
                {
                    foreach (var mtsPositions in mtsHTParTTC2V[ttc.value - mtht0S.Key])
                    {
                        foreach (var mtht1 in mtsHTParTTC[mtsPositions[0]].Where(T => T.taux != mtht0.taux))
                        {
                            foreach (var mtht2 in mtsHTParTTC[mtsPositions[1]].Where(T=> T.taux!= mtht0.taux && T.taux != mtht1.taux))
                            {
                                var mb = new HashSet<MontantHT>();
                                AjouteCouple(mb, mtht0.HT, mtht0.TVA, true);
                                AjouteCouple(mb, mtht1.HT, mtht1.TVA, true);
                                AjouteCouple(mb, mtht2.HT, mtht2.TVA, true);
                                if (mb.Count == 3)
                                {
                                    if (mtht0.taux == 0 || mtht1.taux == 0 || mtht2.taux == 0) // ht = ttc-tva
                                    {
                                        montantsht = mb;

                                    }
                                    else
                                    {
                                        AddMontantFacture(ttc, mb, 5 + (mb.Count == Data._tauxDetecte.Count ? 2 : 0));
                                        if (ForcePresent(Data.montantsFacture))
                                            return montantsht;

                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
            return montantsht;
        }

        /// <summary>
        /// Finds four-line matches by splitting the total into two pair sums from the pair-sum map,
        /// each pair giving two lines, with four distinct rates. Weighting and zero-rate handling
        /// follow RecoTTCHTTVA2taux.
        /// </summary>
        HashSet<MontantHT> RecoTTCHTTVA4taux(Montant ttc, Dictionary<int, HashSet<MontantHT>> mtsHTParTTC, Dictionary<int, List<int[]>> mtsHTParTTC2V)
        {
            var montantsht = new HashSet<MontantHT>();
            if (ttc.value > 0)
            {
                // Same kind of bound, on pair sums: the search is skipped when the two largest
                // positive pair sums other than the total fall short of it.
                if (ttc.value - mtsHTParTTC2V.Where(T => T.Key > 0 && T.Key != ttc.value).Select(T => T.Key).Take(2).Sum() > 0) //seuil max col de plus de 4 et test successif pour gain de temps
                {
                    return montantsht;
                }
            }
            else if (ttc.value < 0)
            {
                if (ttc.value - mtsHTParTTC2V.Where(T => T.Key < 0 && T.Key != ttc.value).Reverse().Select(T => T.Key).Take(2).Sum() < 0) //seuil max col de plus de 4 et test successif pour gain de temps
                {
                    return montantsht;
                }
            }

            // Each pair sum s such that ttc − s is also a pair sum. Both s and ttc − s are visited
            // as the first half.
            foreach (var mtht2S in mtsHTParTTC2V.Where(T => mtsHTParTTC2V.ContainsKey(ttc.value - T.Key)))
            {
                foreach (var mtsPositions in mtht2S.Value)
                {
                    foreach (var mtht0 in mtsHTParTTC[mtsPositions[0]])
                    {
                        
                        foreach (var mtht1 in mtsHTParTTC[mtsPositions[1]].Where(T => T.taux != mtht0.taux))
                        {
                            foreach (var mtsPositions2 in mtsHTParTTC2V[ttc.value - mtht2S.Key])
                            {
                                
                                foreach (var mtht2 in mtsHTParTTC[mtsPositions2[0]].Where(T => T.taux != mtht0.taux && T.taux != mtht1.taux))
                                {
                                    foreach (var mtht3 in mtsHTParTTC[mtsPositions2[1]].Where(T => T.taux != mtht1.taux && T.taux != mtht0.taux && T.taux != mtht2.taux))
                                    {
                                        var mb = new HashSet<MontantHT>();
                                        AjouteCouple(mb, mtht0.HT, mtht0.TVA, true);
                                        AjouteCouple(mb, mtht1.HT, mtht1.TVA, true);
                                        AjouteCouple(mb, mtht2.HT, mtht2.TVA, true);
                                        AjouteCouple(mb, mtht3.HT, mtht3.TVA, true);
                                        if (mb.Count == 4)
                                        {
                                            if (mtht0.taux == 0 || mtht1.taux == 0 || mtht2.taux == 0 || mtht3.taux == 0)
                                            {
                                                // 1 montant est ht= ttc - tva
                                                montantsht = mb;
                                                
                                            }
                                            else
                                            {
                                                
                                                AddMontantFacture(ttc, mb, 5 + (mb.Count == Data._tauxDetecte.Count ? 2 : 0));
                                                if (ForcePresent(Data.montantsFacture))
                                                    return montantsht;

                                            }
                                                
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return montantsht;
        }

        #endregion
        public void AddMontantFactureAvecCalculeHTTVA(Montant ttc)
        {

            if (Data._tauxDetecte.Count < 1 || ttc.value == 0)
            {
                // Weight 1; AddMontantFacture adds 1 more when this HT, equal to the total, is
                // nonzero.
                AddMontantFacture(ttc, ttc, new Montant(0), 1);
            }
            else
            {

                var montantsht = new List<MontantHT>();
                var taux = 0;
                if (Data._tauxDetecte.Count == 1)  //si qu'un taux utilisé
                {
                    taux = GetTauxValide(Convert.ToDouble(Data._tauxDetecte[0].text));
                }
                // Used when no single detected rate gave a match, provided exactly one rate is
                // valid on the date.
                if (taux == 0 && GetTaux()?.Length == 1)
                {
                    taux = GetTauxValide(GetTaux()[0].taux);
                }
                if (taux == 0)
                {
                    var mtht = new MontantHT();
                    mtht.HT = new Montant(ttc.value, null);
                    mtht.TVA = new Montant(0, null);
                    mtht.taux = taux;
                    montantsht.Add(mtht);
                }
                else
                {
                    // Converts the scaled rate to a percentage; rate 2000 gives 20, so TTC 12000
                    // yields HT 12000 / 120 × 100 = 10000 and TVA 2000. HT and TVA are rounded
                    // separately.
                    var tauxcalc = taux * 0.01;
                    var mtht = new MontantHT();
                    mtht.HT = new Montant((int)Math.Round(ttc.value / (100 + tauxcalc) * 100), null);
                    mtht.TVA = new Montant((int)Math.Round(ttc.value / (100 + tauxcalc) * tauxcalc), null);
                    mtht.taux = taux;
                    montantsht.Add(mtht);
                }
                AddMontantFacture(ttc, montantsht, montantsht.Count);
            }
        }
        /// <summary>
        /// Fallback chain: largest TTC value (ignoring value 1), then topmost TTC, then first TTC,
        /// then the same three choices over all read numbers. Each later step runs only while
        /// Data.montantsFacture is empty or ForcePresent is false; the first step always runs.
        /// </summary>
        public void RecoTTCHTTVARattrapage()
        {
            // Grouped by value, so the first element of the group with the largest value is used.
            var montantttc = Data.TTC.Where(T=>T.value!=1).GroupBy(T=>T.value).OrderByDescending(T=>T.Key); // TTC du plus fort montant
            if (montantttc != null)
            {
                var grpttc = montantttc.FirstOrDefault();

                if (grpttc != null)
                {
                    AddMontantFactureAvecCalculeHTTVA(grpttc.ToArray()[0]);

                }
            }
            if (Data.montantsFacture.Count == 0 || !ForcePresent(Data.montantsFacture))
            {
                // en dernier recours :
                // on reconstruit le HT et la TVA avec le taux détecté
                var ttc = Data.TTC.OrderBy(T => T.position.top).FirstOrDefault(); // TTC du plus haut montant

                if (ttc != null)
                {
                    AddMontantFactureAvecCalculeHTTVA(ttc);

                }


            }
            if (Data.montantsFacture.Count == 0 || !ForcePresent(Data.montantsFacture))
            {
                var ttc = Data.TTC.FirstOrDefault();

                if (ttc != null)
                {
                    AddMontantFactureAvecCalculeHTTVA(ttc);
                    
                }
            }

            // Repeats the choices over all read numbers instead of tagged totals.
            if (Data.montantsFacture.Count == 0 || !ForcePresent(Data.montantsFacture))
            {
                montantttc = Data.Chiffres.Where(T => T.value != 1).GroupBy(T => T.value).OrderByDescending(T => T.Key); // TTC du plus fort montant
                if (montantttc != null)
                {
                    var grpttc = montantttc.FirstOrDefault();

                    if (grpttc != null)
                    {
                        AddMontantFactureAvecCalculeHTTVA(grpttc.ToArray()[0]);

                    }
                }

            }
            if (Data.montantsFacture.Count == 0 || !ForcePresent(Data.montantsFacture))
            {
                // prendre le plus haut TTC
                var ttc = Data.Chiffres.OrderBy(T => T.position.top).FirstOrDefault(); // TTC du plus haut montant
            
                if (ttc != null)
                {
                    AddMontantFactureAvecCalculeHTTVA(ttc);
                    
                }


            }
            if (Data.montantsFacture.Count == 0 || !ForcePresent(Data.montantsFacture))
            {
                var ttc = Data.Chiffres.FirstOrDefault();

                if (ttc != null)
                {
                    AddMontantFactureAvecCalculeHTTVA(ttc);

                }
             
            }
        }

        /// <summary>
        /// True when a zero rate is valid on the document date, from the supplier list when it has
        /// rates, else from the global configuration. False when neither list exists.
        /// </summary>
        bool IsTauxZeroAutorise()
        {
            var autorise = false;
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.tauxTVA != null && Analyseur.tiersencours.tauxTVA.Count > 0)
            {
                autorise = Analyseur.tiersencours.tauxTVA.Any(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux == 0);
            }
            else if (Configuration.tauxTVA != null)
            {
                autorise = Configuration.tauxTVA.Any(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux == 0);
            }
            return autorise;
        }
        
        /// <summary>
        /// A calculated rate is valid when a rate valid on the date lies strictly within 10 of it:
        /// 1995 matches 2000 but 1990 does not. Zero is checked only against a configured zero
        /// rate.
        /// </summary>
        bool IsTauxValide(double taux)
        {
            if (taux == 0)
            {
                return IsTauxZeroAutorise();
            }
            var tauxvalide = false;
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.tauxTVA != null && Analyseur.tiersencours.tauxTVA.Count > 0)
            {
                tauxvalide = Analyseur.tiersencours.tauxTVA.Any(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux > taux - 10 && T.taux < taux + 10);
            }
            else if (Configuration.tauxTVA != null)
            {
                tauxvalide = Configuration.tauxTVA.Any(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux > taux - 10 && T.taux < taux + 10);
            }
            return tauxvalide;
        }

        /// <summary>
        /// Returns the configured rate matching the rate implied by TTC and HT, trying HT as read,
        /// then HT − 0.5, then HT + 0.5, for any amount size. Returns 0 when nothing matches, which
        /// is also the value of a zero rate.
        /// </summary>
        int GetTauxValide(Montant ttc, Montant ht)
        {

            //on vérifie que le taux * le HT = TTC
            var taux = (double)(ttc.value - ht.value) / ht.value * 10000;
            if (IsTauxValide(taux))
            {
                return GetTauxValide(taux);
            }

            //si les nombres reconnus vont être arrondis, variations possibles par demi nb ?
            taux = (ttc.value - (ht.value - 0.5)) / (ht.value - 0.5) * 10000;
            if (IsTauxValide(taux))
            {
                return GetTauxValide(taux);
            }

            taux = (ttc.value - (ht.value + 0.5)) / (ht.value + 0.5) * 10000;
            if (IsTauxValide(taux))
            {
                return GetTauxValide(taux);
            }

            return 0;
        }

        /// <summary>
        /// Gives the first date-valid configured rate within 10 of taux, in list order, or 0 if
        /// none.
        /// </summary>
        int GetTauxValide(double taux)
        {
            int? taux2 = null;
            if (Analyseur.tiersencours != null && Analyseur.tiersencours.tauxTVA != null && Analyseur.tiersencours.tauxTVA.Count > 0)
            {

                taux2 = Analyseur.tiersencours.tauxTVA.Where(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux > taux - 10 && T.taux < taux + 10).Select(T => T.taux).FirstOrDefault();

            }
            else if (Configuration.tauxTVA != null)
            {
                taux2 = Configuration.tauxTVA.Where(T => Analyseur.dateencours >= T.datedebutvalidité && Analyseur.dateencours <= T.datefinvalidité && T.taux > taux - 10 && T.taux < taux + 10).Select(T => T.taux).FirstOrDefault();
            }
            if(taux2.HasValue)
            {
                return taux2.Value;
            }
            return 0;
        }


        /// <summary>
        /// Rejects a candidate when the supplier has a forced HT zone whose rate appears in none of
        /// the candidate's lines. Without a supplier or an HT list, every candidate passes.
        /// </summary>
        bool ZonesForceesPresentes(MontantFacture montant)
        {
            if (Analyseur.tiersencours == null || Analyseur.tiersencours.HT == null)
            {
                return true;
            }
            foreach (var tauxforce in Analyseur.tiersencours.HT.Where(T => T.Zone.bforce).Select(T => T.taux))
            {
                if (!montant.HT.Any(T => T.taux == tauxforce))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Records a one-line entry for a total, and a nonzero HT earns 1 extra weight. If an entry
        /// with the same total value exists, only its weight grows, whatever its lines. Otherwise
        /// the rate is recomputed from TTC and HT with GetTauxValide, and the entry is added if it
        /// passes ZonesForceesPresentes.
        /// </summary>
        void AddMontantFacture(Montant TTC, Montant HT, Montant TVA, int ponderation = 0)
        {
            if (HT.value != 0)
            {
                ponderation = ponderation + 1;
            }
            var existantfacturettc = Data.montantsFacture.Where(T => T.TTC.value == TTC.value).FirstOrDefault();
            if (existantfacturettc != null)
            {
                    existantfacturettc.ponderation = existantfacturettc.ponderation + ponderation;

                return;
            }
            var mtht = new MontantHT() { TVA = TVA, HT = HT, taux = GetTauxValide(TTC, HT)};
            MontantFacture montant = new MontantFacture() { HT = new MontantHT[] { mtht } }; 
            if (ZonesForceesPresentes(montant))
            {
                montant.TTC = TTC;
                montant.ponderation = ponderation;
                Data.montantsFacture.Add(montant);
            }
        }
        /// <summary>
        /// Multi-line version: the entry is dropped when its bdiagnostic is false. An existing
        /// entry with the same total and the same number of lines gets the weight added. One with a
        /// different line count does not block a new entry. The weight is used as given, without
        /// the nonzero-HT bonus.
        /// </summary>
        void AddMontantFacture(Montant TTC, ICollection<MontantHT> HT, int ponderation = 0)
        {
            var montant = new MontantFacture();
            montant.TTC = TTC;
            montant.HT = HT.ToArray();
            if (montant.bdiagnostic == false)
            {
                return;
            }
            var existantfacturettc = Data.montantsFacture.Where(T => T.TTC.value == TTC.value).FirstOrDefault();
            if (existantfacturettc != null && existantfacturettc.HT.Length == HT.Count)
            {                
                    existantfacturettc.ponderation = existantfacturettc.ponderation + ponderation;
                
                return;
            }

            if (ZonesForceesPresentes(montant))
            {
                montant.ponderation = ponderation;
                Data.montantsFacture.Add(montant);
            }
        }

        /// <summary>
        /// Gives the first amount read from the characters, or null when there is none.
        /// </summary>
        Montant RecoMontantFirst(IList<ACDOCR.OCRCaractere> charToAnalyse, bool includeZero = false)
        {
            var montants = Analyseur.RecoMontant(charToAnalyse, includeZero, true, false);
            if (montants.Count < 1)
            {
                return null;
            }
            return montants[0];
        }
        /// <summary>
        /// Compares the number of forced read numbers with the forced amounts used across all
        /// entries' HT, TVA and TTC. Equality is required, so an amount used in two entries counts
        /// twice. With no forced numbers it is true for any list, even an empty one, which is why
        /// callers also check Count &gt; 0.
        /// </summary>
        public bool ForcePresent(List<MontantFacture> montants)
        {
            var nbzoneforce = Data.Chiffres.Where(T => T.bForce).Count();
            int nbzoneforcetrouve = 0;
            foreach (var mtf in montants)
            {
                nbzoneforcetrouve += mtf.HT.Select(T => T.HT).Where(T => T.bForce).Count();
                nbzoneforcetrouve += mtf.HT.Select(T => T.TVA).Where(T => T.bForce).Count();
                if (mtf.TTC.bForce)
                {
                    nbzoneforcetrouve++;
                }
            }
            return nbzoneforcetrouve == nbzoneforce;
        }
    }
}
