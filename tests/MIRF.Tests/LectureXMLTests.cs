/*
 * xUnit tests of the two XML invoice readers: BRIDATOLectureXML on CII and UBL samples, and
 * BRIDATOFacturX on the CII sample. Samples are copied from Donnees with textual replacements. The
 * tests check the fields both readers extract and which party is read as the tier for a purchase
 * or a sale. They also check that a reader reused on another file keeps nothing from the previous
 * one, and that damaged amounts, dates or files give defined results instead of failing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BRIDATO.FacturX;
using BRIDATO.LecutreXML;
using MIRF;
using Xunit;

namespace MIRF.Tests
{
    public class LectureXMLTests
    {
        /// <summary>
        /// Copies a sample invoice of Donnees/ to a temporary file, changed by the given replacements.
        /// </summary>
        static string Facture(string nom, params (string avant, string apres)[] changements)
        {
            // The sample is read from the Donnees folder under the test's base directory.
            string texte = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Donnees", nom));
            foreach (var (avant, apres) in changements)
            {
                // Every replacement must match, so a changed sample fails here instead of leaving
                // the test on unchanged data; Replace changes every occurrence.
                Assert.Contains(avant, texte);
                texte = texte.Replace(avant, apres);
            }
            // Each copy goes into its own temporary directory and keeps its file name, so two
            // copies of one sample never collide.
            string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, nom);
            File.WriteAllText(chemin, texte);
            return chemin;
        }

        [Fact]
        public void Une_facture_CII_donne_son_numero_ses_dates_ses_montants_et_son_fournisseur()
        {
            // There are two VAT lines: 100.00 at 20 % and 200.00 at 5.5 %. They give 20.00 and
            // 11.00 of VAT, and 10000 + 20000 + 2000 + 1100 = 33100 TTC in hundredths.
            string chemin = Facture("cii_2rates.xml");
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat));
            var facture = new BRIDATOMirfFacture(lecture.infosFactureXML());

            Assert.Equal("FA-2024-001", facture.Piece);
            Assert.Equal(new DateTime(2024, 3, 15), facture.Date);
            // The due date stays as the file's yyyyMMdd text, while Date is a DateTime.
            Assert.Equal("20240415", facture.DateEcheance);
            Assert.Equal("123456789", facture.Siren);
            Assert.Equal("FVendeur SARL", facture.Tiers);
            Assert.Equal(33100, facture.MontantTTC);
            Assert.Equal(new[] { 10000, 20000 }, facture.MontantHT);
            Assert.Equal(new[] { 2000, 1100 }, facture.TVA);
            Assert.Equal(new[] { 2000, 550 }, facture.Taux);
            var tiers = lecture.infosFactureXML().tiers;
            Assert.Equal(("1 rue de la Paix", "75001", "Paris"), (tiers.AdressePostal, tiers.CodePostal, tiers.Ville));

            // The Factur-X reader must agree with the XML reader on the same file.
            var facturX = new BRIDATOFacturX();
            Assert.True(facturX.AnalyseFacturX(chemin, BRIDATONatureFacturX.Achat));
            var factureX = new BRIDATOMirfFacture(facturX.getInfosFacturX());
            Assert.Equal("FA-2024-001", factureX.Piece);
            Assert.Equal(new DateTime(2024, 3, 15), factureX.Date);
            Assert.Equal(33100, factureX.MontantTTC);
            Assert.Equal(new[] { 10000, 20000 }, factureX.MontantHT);
            Assert.Equal(new[] { 2000, 1100 }, factureX.TVA);
        }

        [Fact]
        public void Le_numero_d_une_facture_UBL_est_son_identifiant_et_non_la_commande()
        {
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(Facture("ubl.xml"), BRIDATONatureFactureXML.Achat));

            Assert.Equal("UBL-2024-042", lecture.infosFactureXML().Piece.text);
            // The CDAR view must give the same number, not the order reference.
            Assert.Equal("UBL-2024-042", lecture.InfoFactureXMLCDAR().NumeroFacture);
        }

        [Fact]
        public void Les_numeros_de_TVA_UBL_sont_ceux_des_parties()
        {
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(Facture("ubl.xml"), BRIDATONatureFactureXML.Achat));
            var achat = lecture.infosFactureXML();
            // As a purchase, FR21111222333 is both the first VAT number and the tier's; reading
            // the same file as a sale switches the tier to the other party's number.
            Assert.Equal("FR21111222333", achat.TVAIntracomms[0].text);
            Assert.Equal("FR21111222333", achat.tiers.tvaIntracomm);

            Assert.True(lecture.AnalyserFactureXML(Facture("ubl.xml"), BRIDATONatureFactureXML.Vente));
            Assert.Equal("FR55444555666", lecture.infosFactureXML().tiers.tvaIntracomm);
        }

        [Fact]
        public void L_echeance_UBL_est_lue_meme_par_un_lecteur_deja_servi()
        {
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(Facture("cii_2rates.xml"), BRIDATONatureFactureXML.Achat));
            Assert.True(lecture.AnalyserFactureXML(Facture("ubl.xml"), BRIDATONatureFactureXML.Achat));

            // The earlier file's due date 20240415 must not remain; the UBL due date 20240331
            // replaces it.
            Assert.Equal("20240331", lecture.infosFactureXML().DateEcheance);
        }

        [Fact]
        public void Un_numero_de_TVA_court_sans_identifiant_legal_donne_un_SIREN_court()
        {
            // Both legal identifiers are removed and the VAT numbers shortened to FR11456 and
            // FR99123. The SIREN can then only come from the VAT number minus its first four
            // characters: 456 for a purchase, 123 for a sale.
            string chemin = Facture("cii_2rates.xml",
                ("<ram:SpecifiedLegalOrganization><ram:ID schemeID=\"0002\">123456789</ram:ID><ram:TradingBusinessName>VendeurTB</ram:TradingBusinessName></ram:SpecifiedLegalOrganization>", ""),
                ("<ram:SpecifiedLegalOrganization><ram:ID schemeID=\"0002\">98765432100015</ram:ID></ram:SpecifiedLegalOrganization>", ""),
                ("FR32123456789", "FR11456"),
                ("FR45987654321", "FR99123"));
            var lecture = new BRIDATOLectureXML();

            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat));
            Assert.Equal("456", lecture.infosFactureXML().Sirens[0].text);
            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Vente));
            Assert.Equal("123", lecture.infosFactureXML().Sirens[0].text);
        }

        static (BRIDATOMirf.Facture lecture, BRIDATOMirf.Facture facturX) LitLesDeux(string chemin)
        {
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat));
            var facturX = new BRIDATOFacturX();
            Assert.True(facturX.AnalyseFacturX(chemin, BRIDATONatureFacturX.Achat));
            return (lecture.infosFactureXML(), facturX.getInfosFacturX());
        }

        [Fact]
        public void Les_montants_sans_detail_par_taux_ou_mal_lus_donnent_une_facture()
        {
            // Sans ligne de TVA et sans total HT : le taux est 0.
            string sansDetail = Facture("cii_2rates.xml",
                ("<ram:ApplicableTradeTax><ram:CalculatedAmount>20.00</ram:CalculatedAmount><ram:TypeCode>VAT</ram:TypeCode><ram:BasisAmount>100.00</ram:BasisAmount><ram:CategoryCode>S</ram:CategoryCode><ram:DueDateTypeCode>72</ram:DueDateTypeCode><ram:RateApplicablePercent>20.00</ram:RateApplicablePercent></ram:ApplicableTradeTax>", ""),
                ("<ram:ApplicableTradeTax><ram:CalculatedAmount>11.00</ram:CalculatedAmount><ram:TypeCode>VAT</ram:TypeCode><ram:BasisAmount>200.00</ram:BasisAmount><ram:CategoryCode>S</ram:CategoryCode><ram:DueDateTypeCode>72</ram:DueDateTypeCode><ram:RateApplicablePercent>5.50</ram:RateApplicablePercent></ram:ApplicableTradeTax>", ""),
                ("<ram:TaxBasisTotalAmount>300.00</ram:TaxBasisTotalAmount>", ""));
            // Each LitLesDeux call reads the file with both readers again, and both must give rate
            // 0 on the first line.
            foreach (var facture in new[] { LitLesDeux(sansDetail).lecture, LitLesDeux(sansDetail).facturX })
                Assert.Equal(0, facture.Montant.HT[0].taux);

            // Un HT illisible : les TVA et les taux restent sur leur ligne.
            string htIllisible = Facture("cii_2rates.xml", ("<ram:BasisAmount>200.00</ram:BasisAmount>", "<ram:BasisAmount>n/a</ram:BasisAmount>"));
            foreach (var facture in new[] { LitLesDeux(htIllisible).lecture, LitLesDeux(htIllisible).facturX })
            {
                // The second line keeps its VAT of 1100 and its rate of 550 even though its base
                // is unreadable, and MontantHT reports 0 for it.
                Assert.Equal((1100, 550), (facture.Montant.HT[1].TVA.value, facture.Montant.HT[1].taux));
                Assert.Equal(new[] { 30000, 0 }, new BRIDATOMirfFacture(facture).MontantHT);
            }

            // En réglages français, le HT en texte est en centimes entiers.
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched and restored in finally so other tests keep theirs. Under a
            // comma decimal separator, 100.10 in the file must still read as 10010 hundredths.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                var (lecture, facturX) = LitLesDeux(Facture("cii_2rates.xml", ("<ram:BasisAmount>100.00</ram:BasisAmount>", "<ram:BasisAmount>100.10</ram:BasisAmount>")));
                Assert.Equal("10010", lecture.Montant.HT[0].HT.position.text);
                Assert.Equal("10010", facturX.Montant.HT[0].HT.position.text);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Le_numero_de_TVA_est_l_enregistrement_VA_meme_apres_un_autre()
        {
            // A registration with scheme FC is inserted before the VA one, and both readers must
            // still return the VA value.
            string chemin = Facture("cii_2rates.xml",
                ("<ram:SpecifiedTaxRegistration><ram:ID schemeID=\"VA\">FR32123456789</ram:ID></ram:SpecifiedTaxRegistration>",
                 "<ram:SpecifiedTaxRegistration><ram:ID schemeID=\"FC\">1234567890123</ram:ID></ram:SpecifiedTaxRegistration><ram:SpecifiedTaxRegistration><ram:ID schemeID=\"VA\">FR32123456789</ram:ID></ram:SpecifiedTaxRegistration>"));
            var (lecture, facturX) = LitLesDeux(chemin);

            Assert.Equal("FR32123456789", lecture.TVAIntracomms[0].text);
            Assert.Equal("FR32123456789", facturX.TVAIntracomms[0].text);
        }

        [Fact]
        public void Une_date_illisible_ne_garde_pas_celle_du_fichier_precedent_ni_ne_perd_les_lignes()
        {
            // The issue date becomes a six-digit value with format 610, and another date gets
            // dashes under format 102, so neither can be read as written.
            string chemin = Facture("cii_2rates.xml",
                ("<udt:DateTimeString format=\"102\">20240315</udt:DateTimeString>", "<udt:DateTimeString format=\"610\">202403</udt:DateTimeString>"),
                ("<udt:DateTimeString format=\"102\">20240301</udt:DateTimeString>", "<udt:DateTimeString format=\"102\">2024-03-01</udt:DateTimeString>"));
            var lecture = new BRIDATOLectureXML();
            var facturX = new BRIDATOFacturX();
            // Both readers first read the intact sample, so a date left over from that file would
            // show in the checks below.
            Assert.True(lecture.AnalyserFactureXML(Facture("cii_2rates.xml"), BRIDATONatureFactureXML.Achat));
            Assert.True(facturX.AnalyseFacturX(Facture("cii_2rates.xml"), BRIDATONatureFacturX.Achat));

            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat));
            Assert.True(facturX.AnalyseFacturX(chemin, BRIDATONatureFacturX.Achat));

            // An unreadable issue date gives DateTime.MinValue rather than the previous
            // 15/03/2024.
            Assert.Equal(DateTime.MinValue, lecture.infosFactureXML().date.value);
            Assert.Equal(DateTime.MinValue, facturX.getInfosFacturX().date.value);
            var articles = lecture.infosFactureXML().ListArticle;
            // Both articles remain; the first loses its unreadable start date but keeps its end
            // date of 20240331.
            Assert.Equal(2, articles.Count);
            Assert.Equal((null, "20240331"), (articles[0].DateDebut, articles[0].DateFin));
        }

        [Fact]
        public void Un_fichier_absent_ou_qui_n_est_pas_du_XML_n_est_pas_lu()
        {
            string pasXml = Path.Combine(Directory.CreateTempSubdirectory().FullName, "facture.xml");
            File.WriteAllText(pasXml, "pas du XML");

            // A missing file and a non-XML file both return false instead of throwing, unlike
            // AnalyseMir on a missing .mir path.
            Assert.False(new BRIDATOLectureXML().AnalyserFactureXML(pasXml + ".absent", BRIDATONatureFactureXML.Achat));
            Assert.False(new BRIDATOLectureXML().AnalyserFactureXML(pasXml, BRIDATONatureFactureXML.Achat));
            Assert.False(new BRIDATOFacturX().AnalyseFacturX(pasXml, BRIDATONatureFacturX.Achat));
        }
    }
}
