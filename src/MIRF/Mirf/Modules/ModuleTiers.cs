/*
 * Picks the configured Tiers entry that best matches the page and stores it in
 * Analyseur.tiersencours. Each entry is scored in parallel from its SIREN, phone numbers, email,
 * free text and label. The scoring uses the lists filled by the SIREN, telephone and email
 * detections, along with keyword searches through Analyseur.RechMotCle. Every match adds a fixed
 * amount, plus a bonus for its page height zone and one for how few times it appears. Positive
 * totals go into a shared dictionary under a lock, and the highest total wins.
 */
using BRIDATO.Util;
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MIRF.Mirf.Modules
{
    internal class ModuleTiers : Module
    {
        public ModuleTiers(Analyseur analyseur) : base(analyseur)
        {

        }

        /// <summary>
        /// Points added per kind of match; the height bonuses are named after the page zone they
        /// reward.
        /// </summary>
        private enum NiveauConfianceTiers
        {
            /// <summary>
            /// Only returned by GetConfiancePosHauteur for an empty array, which no caller passes,
            /// since every call follows a Length &gt; 0 check.
            /// </summary>
            Impossible = -1000,
            MotTresBas = 20,
            MotBas = 10,
            MotCentre = 0,
            MotHaut = 30,
            MotTresHaut = 40,
            ZoneLibre = 40,
            NoTelephone = 100,
            NoTelephoneCorrige = 100,
            AdresseEmail = 100,
            NoSiren = 150,
            TiersLibelle = 70,
        }

        public void Analyser()
        {
            // Free text and labels whose uppercase form is in this set are not searched; the set
            // compares case-sensitively, so only uppercase configured words can match.
            SortedSet<string> motsAExclure = new SortedSet<string>(Configuration.MotsTTC);
            motsAExclure.UnionWith(Configuration.MotsHT);
            motsAExclure.UnionWith(Configuration.MotsTVA);
            motsAExclure.UnionWith(Configuration.MotsDate);
            motsAExclure.UnionWith(Configuration.MotsPiece);
            motsAExclure.UnionWith(Configuration.MotsAvoir);
            motsAExclure.Add("TOTAL");
            motsAExclure.Add("SIRET");
            motsAExclure.Add("LEGAL");
            motsAExclure.Add("RESTAURANT");
            motsAExclure.Add("PAGE");
            motsAExclure.Add("PAGES");
            motsAExclure.Add("FOLIO");
            motsAExclure.Add("PARIS");
            Dictionary<Tiers, int> tiersReconnus = new Dictionary<Tiers, int>();
            // Guards tiersReconnus, a plain Dictionary written from several Parallel.ForEach
            // threads.
            object lockSync = new object();

            Parallel.ForEach(Configuration.tiers, (Tiers tier) =>
            {
                int confianceTiersEnCours = 0;
                positionMot[] motsTrouves;
			//Siren peut etre utilisé beaucoup à cause du siret.
                if (!string.IsNullOrEmpty(tier.siren) && Data.sirens.Count > 0)
                {
                    // Prefers the SIRENs already detected, and falls back to a keyword search when
                    // none of them equals this entry's SIREN.
                    motsTrouves = Data.sirens.Where(x => x.text.Equals(tier.siren)).ToArray();
                    if (motsTrouves.Length < 1)
                        motsTrouves = Analyseur.RechMotCle(tier.siren, false);

                    if (motsTrouves.Length > 0)
                    {
                        confianceTiersEnCours += (int)NiveauConfianceTiers.NoSiren + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                        // Adds more for a SIREN found earlier in the confidence-sorted list, and
                        // nothing when the SIREN came only from RechMotCle.
                        int rangSiren = Data.sirens.FindIndex(x => x.text == tier.siren);
                        // With three detected SIRENs, a match at index 0 adds 2 and a match at
                        // index 2 adds 0.
                        confianceTiersEnCours += rangSiren < 0 ? 0 : Data.sirens.Count - 1 - rangSiren;
                        // The VAT number and the SIRET only add points once the SIREN has matched.
                        if (!string.IsNullOrEmpty(tier.tvaIntracomm) && Data.tvaIntracomms.Count > 0 &&
                            Data.tvaIntracomms.Any(x => x.text.Equals(tier.tvaIntracomm)))
                        {
                            confianceTiersEnCours += 10;
                        }

                        if (!string.IsNullOrEmpty(tier.siret) && Data.sirets.Count > 0 &&
                            Data.sirets.Any(x => x.text.Equals(tier.siret)))
                        {
                            confianceTiersEnCours += 10;
                        }
                    }
                }

                bool isTelephoneCorrige = false;
                if (!string.IsNullOrEmpty(tier.telephoneCorrige) && Data.telephones.Count > 0)
                {
                    // The corrected phone number is matched against detected phones first, then by
                    // keyword search.
                    motsTrouves = Data.telephones.Where(T => T.text.Equals(tier.telephoneCorrige)).ToArray();
                    if (motsTrouves.Length < 1)
                        motsTrouves = Analyseur.RechMotCle(tier.telephoneCorrige, false);

                    if (motsTrouves.Length > 0)
                    {
                        confianceTiersEnCours += (int)NiveauConfianceTiers.NoTelephoneCorrige + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                        isTelephoneCorrige = true;
                    }
                }
                // The plain phone number is only scored when the corrected one did not match, so
                // the same number is not counted twice.
                if (!string.IsNullOrEmpty(tier.telephone) && !isTelephoneCorrige)
                {
                    motsTrouves = Analyseur.RechMotCle(tier.telephone, false);

                    if (motsTrouves.Length > 0)
                    {
                        confianceTiersEnCours += (int)NiveauConfianceTiers.NoTelephone + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                    }
                }

                if (!string.IsNullOrEmpty(tier.libre) && tier.libre.Length > 3 && !motsAExclure.Contains(tier.libre.ToUpper()))
                {
                    // Matches that are emails are dropped, unless they are the only matches, in
                    // which case all of them are kept.
                    motsTrouves = Analyseur.RechMotCle(tier.libre, false).Where(x => !Analyseur.MotIsEmail(x)).ToArray();
                    if (motsTrouves.Length < 1)
                        motsTrouves = Analyseur.RechMotCle(tier.libre, false);

                    if (motsTrouves.Length > 0)
                    {
                        // Longer free text scores more: 6 characters give 6 + 40 before the height
                        // and count bonuses.
                        confianceTiersEnCours += tier.libre.Length + (int)NiveauConfianceTiers.ZoneLibre + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                    }
                }
                if (!string.IsNullOrEmpty(tier.libelle) && tier.libelle.Length > 3 && !motsAExclure.Contains(tier.libelle.ToUpper()))
                {
                    motsTrouves = Analyseur.RechMotCle(tier.libelle, false).Where(x => !Analyseur.MotIsEmail(x)).ToArray();
                    if (motsTrouves.Length < 1)
                        motsTrouves = Analyseur.RechMotCle(tier.libelle, false);

                    if (motsTrouves.Length > 0)
                    {
                        // Labels count their length twice: a 6-character label gives 12 + 70
                        // before the bonuses.
                        confianceTiersEnCours += (tier.libelle.Length * 2) + (int)NiveauConfianceTiers.TiersLibelle + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                    }
                }

                if (!string.IsNullOrEmpty(tier.email) && Data.emails.Count > 0)
                {
                    // Emails are matched only against detected emails, with exact, case-sensitive
                    // equality.
                    motsTrouves = Data.emails.Where(T => T.text.Equals(tier.email)).ToArray();
                    if (motsTrouves.Length > 0)
                    {
                        confianceTiersEnCours += (int)NiveauConfianceTiers.AdresseEmail + GetConfiancePosHauteur(motsTrouves) + GetConfianceCount(motsTrouves);
                    }
                }

                if (confianceTiersEnCours > 0)
                {
                    // An account starting with 'F' gets 50 more, but only when something has
                    // already matched.
                    if (tier.compte.IndexOf("F") == 0)
                        confianceTiersEnCours += 50;

                    lock (lockSync)
                    {
                        // Dictionary.Add throws on a key already present, so Configuration.tiers
                        // must not hold equal Tiers twice.
                        tiersReconnus.Add(tier, confianceTiersEnCours);
                    }
                }
            });
            // The highest score wins; with no scored entries, FirstOrDefault yields a default
            // pair, and that pair's Key is stored.
            Analyseur.tiersencours = tiersReconnus.OrderByDescending(x => x.Value).FirstOrDefault().Key;
        }

        /// <summary>
        /// Gives points for the best page zone that holds a match, with zones defined as fractions
        /// of Analyseur.iHauteur.
        /// </summary>
        private int GetConfiancePosHauteur(positionMot[] motsTrouves)
        {
            int confiancePosHauteur = 0;

            if (motsTrouves.Length < 1)
                return (int)NiveauConfianceTiers.Impossible;

            // With iHauteur 1000: very top is bottom < 150, top is top > 150 and bottom < 330,
            // bottom is top > 670 and bottom < 850, and very bottom is top > 850. Words that cross
            // a limit count as centre.
            int nbVeryTopPos = motsTrouves.Where(x => x.bottom < Analyseur.iHauteur * 0.15).Count();
            int nbTopPos = motsTrouves.Where(x => x.top > Analyseur.iHauteur * 0.15 && x.bottom < Analyseur.iHauteur * 0.33).Count();
            int nbBottomPos = motsTrouves.Where(x => x.top > Analyseur.iHauteur - Analyseur.iHauteur * 0.33 && x.bottom < Analyseur.iHauteur - Analyseur.iHauteur * 0.15).Count();
            int nbVeryBottomPos = motsTrouves.Where(x => x.top > Analyseur.iHauteur - Analyseur.iHauteur * 0.15).Count();
            int restantPos = motsTrouves.Length - nbTopPos - nbBottomPos - nbVeryTopPos - nbVeryBottomPos;

            // Only the first zone present in this order scores, even when a later one is worth
            // more: matches in both the very bottom and top zones give 20, not 30.
            if (nbVeryTopPos > 0)
            {
                confiancePosHauteur += (int)NiveauConfianceTiers.MotTresHaut;
            }
            else if (nbVeryBottomPos > 0)
            {
                confiancePosHauteur += (int)NiveauConfianceTiers.MotTresBas;
            }
            else if (nbTopPos > 0)
            {
                confiancePosHauteur += (int)NiveauConfianceTiers.MotHaut;
            }
            else if (nbBottomPos > 0)
            {
                confiancePosHauteur += (int)NiveauConfianceTiers.MotBas;
            }
            else if (restantPos > 0)
            {
                // The centre adds nothing, the same as no zone at all.
                confiancePosHauteur += (int)NiveauConfianceTiers.MotCentre;
            }

            return confiancePosHauteur;
        }

        /// <summary>
        /// Fewer matches give more points: 1 to 4 matches give 20, 5 give 12 and 10 give 2, while 0
        /// or more than 10 give nothing.
        /// </summary>
        private int GetConfianceCount(positionMot[] motsTrouves)
        {
            if (motsTrouves.Length < 1 || motsTrouves.Length > 10)
                return 0;

            if (motsTrouves.Length < 5)
                return 20;

            return (11 - motsTrouves.Length) * 2;
        }
    }
}
