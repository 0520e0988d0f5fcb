/*
 * Flattens a parsed invoice into one record of text fields, a date, a flag, a TTC total and three
 * per-line amount lists. All the work happens in the constructor, which swaps each missing node
 * for an empty string, zero or the default date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRF
{
    public class BRIDATOMirfFacture
    {
        public string Emails { get; set; }

        public string Telephone { get; set; }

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
            // Only the first number is kept, as text, so its leading zero stays.
            Telephone = factureMirf.Telephones?.FirstOrDefault()?.text ?? string.Empty;
            // Only the first Siren, email and VAT number are kept; a null or empty collection
            // gives an empty string.
            Siren = factureMirf.Sirens?.FirstOrDefault()?.text ?? string.Empty;
            Emails = factureMirf.Emails?.FirstOrDefault()?.text ?? string.Empty;
            TVAIntracommunautaire = factureMirf.TVAIntracomms?.FirstOrDefault()?.text ?? string.Empty;
            Piece = factureMirf.Piece?.text ?? string.Empty;
            // A missing date gives DateTime's default, midnight on 1 January of year 1, not today.
            Date = factureMirf.date?.value ?? new DateTime();
            Tiers = factureMirf.tiers?.compte ?? string.Empty;
            // DateEcheance is copied without a fallback, so it can be null, unlike the other text
            // fields.
            DateEcheance = factureMirf.DateEcheance;
            MontantTTC = factureMirf.Montant?.TTC?.value ?? 0;
            Bavoir = factureMirf.bavoir;
            // With no HT collection all three lists come out empty; null lines are dropped from
            // each list alike.
            var lignesHT = factureMirf.Montant?.HT ?? Enumerable.Empty<BRIDATOMirf.MontantHT>();
            // The three lists keep one entry per line, so an index pairs the same line; a missing
            // HT or TVA on a line gives 0.
            MontantHT = lignesHT.Where(ht => ht != null).Select(ht => ht.HT?.value ?? 0).ToList();
            TVA = lignesHT.Where(ht => ht != null).Select(ht => ht.TVA?.value ?? 0).ToList();
            Taux = lignesHT.Where(ht => ht != null).Select(ht => ht.taux).ToList();
        }
    }
}
