using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRF
{
    public class BRIDATOMirfFacture
    {
        public string Emails { get; set; }

        public Int32 Telephone { get; set; }

        public string Siren { get; set; }

        public string TVAIntracommunautaire { get; set; }

        public string Piece { get; set; }

        public DateTime Date { get; set; }

        public string Tiers { get; set; }

        public bool Bavoir { get; set; }

        public List<Int32> MontantHT { get; set; }

        public List<Int32> TVA { get; set; }

        public List<Int32> Taux { get; set; }

        public double MontantTTC { get; set; }

        public string DateEcheance { get; set; }



        public BRIDATOMirfFacture(BRIDATOMirf.Facture factureMirf)
        {
            int temp;
            // Only the first number is parsed. If it is empty or does not fit an Int32, Telephone
            // stays 0.
            if (factureMirf.Telephones != null && factureMirf.Telephones.Count() > 0 && Int32.TryParse(factureMirf.Telephones[0].text, out temp))
            {
                Telephone = temp;
            }
            Siren = factureMirf.Sirens?.FirstOrDefault()?.text ?? string.Empty;
            Emails = factureMirf.Emails?.FirstOrDefault()?.text ?? string.Empty;
            TVAIntracommunautaire = factureMirf.TVAIntracomms?.FirstOrDefault()?.text ?? string.Empty;
            Piece = factureMirf.Piece?.text ?? string.Empty;
            // A missing date gives DateTime.MinValue, not null.
            Date = factureMirf.date?.value ?? new DateTime();
            Tiers = factureMirf.tiers?.compte ?? string.Empty;
            DateEcheance = factureMirf.DateEcheance;
            // A missing total gives 0.
            MontantTTC = factureMirf.Montant?.TTC?.value ?? 0;
            Bavoir = factureMirf.bavoir;
            var lignesHT = factureMirf.Montant?.HT ?? Enumerable.Empty<BRIDATOMirf.MontantHT>();
            // Each list filters nulls on its own, so MontantHT, TVA and Taux can differ in length
            // and an index need not pair the same line. With a null HT on line 2 of 3, MontantHT
            // has 2 entries while Taux has 3.
            MontantHT = lignesHT.Where(ht => ht != null && ht.HT != null).Select(ht => ht.HT.value).ToList();
            TVA = lignesHT.Where(ht => ht != null && ht.TVA != null).Select(ht => ht.TVA.value).ToList();
            Taux = lignesHT.Where(ht => ht != null).Select(ht => ht.taux).ToList();
        }
    }
}
