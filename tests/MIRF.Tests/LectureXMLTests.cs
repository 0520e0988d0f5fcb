using System;
using System.IO;
using System.Linq;
using BRIDATO.FacturX;
using BRIDATO.LecutreXML;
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
            string texte = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Donnees", nom));
            foreach (var (avant, apres) in changements)
            {
                Assert.Contains(avant, texte);
                texte = texte.Replace(avant, apres);
            }
            string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, nom);
            File.WriteAllText(chemin, texte);
            return chemin;
        }

        [Fact]
        public void Une_facture_CII_donne_son_numero_ses_dates_ses_montants_et_son_fournisseur()
        {
            string chemin = Facture("cii_2rates.xml");
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat));
            var facture = new BRIDATOMirfFacture(lecture.infosFactureXML());

            Assert.Equal("FA-2024-001", facture.Piece);
            Assert.Equal(new DateTime(2024, 3, 15), facture.Date);
            Assert.Equal("20240415", facture.DateEcheance);
            Assert.Equal("123456789", facture.Siren);
            Assert.Equal("FVendeur SARL", facture.Tiers);
            Assert.Equal(33100, facture.MontantTTC);
            Assert.Equal(new[] { 10000, 20000 }, facture.MontantHT);
            Assert.Equal(new[] { 2000, 1100 }, facture.TVA);
            Assert.Equal(new[] { 2000, 550 }, facture.Taux);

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
            Assert.Equal("UBL-2024-042", lecture.InfoFactureXMLCDAR().NumeroFacture);
        }

        [Fact]
        public void Les_numeros_de_TVA_UBL_sont_ceux_des_parties()
        {
            var lecture = new BRIDATOLectureXML();
            Assert.True(lecture.AnalyserFactureXML(Facture("ubl.xml"), BRIDATONatureFactureXML.Achat));
            var achat = lecture.infosFactureXML();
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

            Assert.Equal("20240331", lecture.infosFactureXML().DateEcheance);
        }

        [Fact]
        public void Un_numero_de_TVA_court_sans_identifiant_legal_donne_un_SIREN_court()
        {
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

        [Fact]
        public void Un_fichier_absent_ou_qui_n_est_pas_du_XML_n_est_pas_lu()
        {
            string pasXml = Path.Combine(Directory.CreateTempSubdirectory().FullName, "facture.xml");
            File.WriteAllText(pasXml, "pas du XML");

            Assert.False(new BRIDATOLectureXML().AnalyserFactureXML(pasXml + ".absent", BRIDATONatureFactureXML.Achat));
            Assert.False(new BRIDATOLectureXML().AnalyserFactureXML(pasXml, BRIDATONatureFactureXML.Achat));
            Assert.False(new BRIDATOFacturX().AnalyseFacturX(pasXml, BRIDATONatureFacturX.Achat));
        }
    }
}
