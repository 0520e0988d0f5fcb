/*
 * xUnit tests of the OCR invoice analyser, run on text pages built with PageOcr. Most tests
 * configure a BRIDATOMirf with the default configuration, VAT rates, TTC keywords or registered
 * suppliers with learned zones, and then run AnalyseMir. They check the extracted fields, values
 * forced afterwards by the Defini methods, statistics, and the splitting of multi-page documents.
 * Amounts and rates are compared in hundredths: 1 200,00 is 120000 and 20 % is 2000.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using static BRIDATO.Util.ACDOCR;

namespace MIRF.Tests
{
    public class AnalyseOcrTests
    {
        /// <summary>
        /// A complete supplier page: identity, phone, e-mail, SIRET and VAT number at the top, then
        /// number, invoice date and due date, one article and the three totals.
        /// </summary>
        static readonly string[] factureDupont =
        {
            "DUPONT MATERIAUX",
            "12 rue des Lilas 75011 Paris",
            "Tel : 01 43 55 66 77",
            "contact@dupont-materiaux.fr",
            "SIRET 732 829 320 00074",
            "TVA FR44 732829320",
            "",
            "                                   FACTURE N° F-2024-0153",
            "                                   Date : 15/03/2024",
            "                                   Echéance : 14/04/2024",
            "",
            "Désignation                                   Montant",
            "Sable 0/4 (10 t)                              1 000,00",
            "",
            "                              Total HT        1 000,00",
            "                              TVA 20%           200,00",
            "                              Total TTC       1 200,00",
            "",
            "Page 1/1"
        };

        /// <summary>
        /// A page with no SIREN, e-mail or phone, only the number, the date and totals that fit a
        /// 20 % rate: 1 000,00 + 200,00 = 1 200,00.
        /// </summary>
        static readonly string[] totauxSeuls = { "DUPONT", "FACTURE N° F-2024-0153", "Date : 15/03/2024", "Total HT        1 000,00", "TVA 20%           200,00", "Total TTC       1 200,00" };

        static BRIDATOMirf Analyse(string[] lignes, bool autoriserDateInvalide = false)
        {
            // Uses the default configuration with no supplier; autoriserDateInvalide set to true
            // keeps future dates among the candidates.
            var mirf = new BRIDATOMirf(autoriserDateInvalide);
            mirf.ChargerConfigurationDefaut();
            mirf.AnalyseMir(PageOcr.Document(lignes));
            return mirf;
        }

        static string EcritMir(OCRDocument document)
        {
            // Each call writes into a new temporary directory, so tests never share a file. The
            // document is serialised with XmlSerializer, the format that pathMirToOCRDocument
            // reads back.
            string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, "facture.mir");
            using (var writer = new StreamWriter(chemin))
                new XmlSerializer(typeof(OCRDocument)).Serialize(writer, document);
            return chemin;
        }

        [Fact]
        public void AnalyseMir_lit_un_fichier_mir_et_trouve_les_informations_de_la_facture()
        {
            OCRDocument document = PageOcr.Document(factureDupont);
            string chemin = EcritMir(document);

            // The round trip must keep the path in file and every character with its nbocr and its
            // box.
            OCRDocument relu = pathMirToOCRDocument(chemin);
            Assert.Equal(chemin, relu.file);
            Assert.Equal(document.pages[0].caracteres.Select(c => (c.text, c.nbocr, c.left, c.top, c.right, c.bottom)),
                         relu.pages[0].caracteres.Select(c => (c.text, c.nbocr, c.left, c.top, c.right, c.bottom)));

            var mirf = new BRIDATOMirf();
            mirf.ChargerConfigurationDefaut();
            // With this supplier registered, Tiers is expected to be its account rather than a
            // label.
            mirf.AjouteTiers(new BRIDATOMirf.Tiers { compte = "FDUPONT", libelle = "DUPONT MATERIAUX", siren = "732829320" });
            mirf.AnalyseMir(chemin);
            var facture = new BRIDATOMirfFacture(mirf.getInfoFacture());

            Assert.Equal("732829320", facture.Siren);
            // The VAT number is expected without the space printed between FR44 and the SIREN.
            Assert.Equal("FR44732829320", facture.TVAIntracommunautaire);
            Assert.Equal("F-2024-0153", facture.Piece);
            Assert.Equal(new DateTime(2024, 3, 15), facture.Date);
            Assert.Equal("FDUPONT", facture.Tiers);
            Assert.False(facture.Bavoir);
            // 1 200,00 becomes 120000 hundredths, and the single 20 % rate becomes 2000.
            Assert.Equal(120000, facture.MontantTTC);
            Assert.Equal(new[] { 100000 }, facture.MontantHT);
            Assert.Equal(new[] { 20000 }, facture.TVA);
            Assert.Equal(new[] { 2000 }, facture.Taux);
            Assert.Equal("contact@dupont-materiaux.fr", facture.Emails);
            // The phone printed as 01 43 55 66 77 is expected without its spaces.
            Assert.Equal(new[] { "0143556677" }, mirf.getInfoFacture().Telephones.Select(t => t.text));
            Assert.Equal("0143556677", facture.Telephone);

            // A missing path makes AnalyseMir throw; the test accepts any exception type.
            Assert.ThrowsAny<Exception>(() => mirf.AnalyseMir(chemin + ".absent"));
        }

        [Fact]
        public void Un_SIREN_a_cle_fausse_n_est_pas_retenu()
        {
            // 732829321 has a Luhn sum of 41 and is dropped. 552100554 sums to 20 and is kept,
            // with its spaces removed.
            var facture = Analyse(new[] { "SIREN 732 829 321", "SIREN 552 100 554", "Total TTC 10,00" }).getInfoFacture();

            Assert.Equal(new[] { "552100554" }, facture.Sirens.Select(s => s.text));
        }

        [Fact]
        public void Un_mot_cle_TTC_ajoute_en_minuscules_accentuees_trouve_le_total()
        {
            var mirf = new BRIDATOMirf();
            // No default configuration here: there is one 20 % rate over a wide period and one TTC
            // keyword in lower case with an accent. The page prints it in upper case without the
            // accent, and the advance of 300,00 must not be taken as the total.
            mirf.AjouteTauxTVA(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), 2000);
            mirf.AjouteRecoTTC("net à payer");
            mirf.AnalyseMir(PageOcr.Document("Acompte verse 300,00", "NET A PAYER 120,00"));

            Assert.Equal(12000, mirf.getInfoFacture().Montant.TTC.value);
        }

        [Fact]
        public void Le_modele_de_numero_appris_du_fournisseur_trouve_le_numero_de_la_facture_suivante()
        {
            var mirf = new BRIDATOMirf();
            mirf.ChargerConfigurationDefaut();
            var tiers = new BRIDATOMirf.Tiers { compte = "FDUPONT", siren = "732829320" };
            // The learned pattern F-2024-0153 should pick F-2024-0160, which has the same shape,
            // over the order number 45678912 that follows N°.
            tiers.intelligence.ModeleNumeroPiece = "F-2024-0153";
            mirf.AjouteTiers(tiers);
            mirf.AnalyseMir(PageOcr.Document("DUPONT MATERIAUX  SIREN 732 829 320", "FACTURE", "N° commande 45678912", "Votre ref F-2024-0160", "Total TTC 120,00"));

            Assert.Equal("F-2024-0160", mirf.getInfoFacture().Piece.text);
        }

        [Fact]
        public void Les_chiffres_d_une_adresse_e_mail_ne_sont_ni_un_telephone_ni_un_SIREN()
        {
            // A 14-digit run and a 10-digit run inside e-mail addresses must be kept only as
            // e-mails.
            var facture = Analyse(new[] { "Ecrire a 73282932000074@dupont.fr ou 0143556677@sms-dupont.fr", "Total TTC 10,00" }).getInfoFacture();

            Assert.Equal(new[] { "73282932000074@dupont.fr", "0143556677@sms-dupont.fr" }, facture.Emails.Select(e => e.text));
            Assert.Empty(facture.Telephones);
            Assert.Empty(facture.Sirens);
        }

        [Fact]
        public void La_date_de_facture_n_est_pas_l_echeance_et_peut_etre_changee()
        {
            // The due date comes first on the page, yet the invoice date is 15/03/2024. DefiniDate
            // with a DateTime then replaces it.
            var mirf = Analyse(new[] { "contact@dupont-materiaux.fr", "Echéance : 14/04/2024", "Date : 15/03/2024", "Total TTC 120,00" });
            Assert.Equal(new DateTime(2024, 3, 15), mirf.getInfoFacture().date.value);

            mirf.DefiniDate(new DateTime(2024, 4, 14));
            Assert.Equal(new DateTime(2024, 4, 14), mirf.getInfoFacture().date.value);

            // Une zone sans date (la ligne du total) ne change rien.
            mirf.DefiniDate(90, 215, 500, 245);
            Assert.Equal(new DateTime(2024, 4, 14), mirf.getInfoFacture().date.value);
        }

        [Fact]
        public void Les_dates_impossibles_ou_futures_ne_sont_pas_la_date_de_facture()
        {
            // 31/02/2024 is impossible, so the first valid date is 1 January 2024, read from the
            // month name with er.
            Assert.Equal(new DateTime(2024, 1, 1), Analyse(new[] { "Du 31/02/2024", "Le 1er janvier 2024" }).getInfoFacture().date.value);

            // A 2099 date is in the future and is dropped, which leaves no date at all; with
            // autoriserDateInvalide it is kept.
            Assert.Null(Analyse(new[] { "Date : 15/03/2099" }).getInfoFacture().date);
            Assert.Equal(new DateTime(2099, 3, 15), Analyse(new[] { "Date : 15/03/2099" }, true).getInfoFacture().date.value);
        }

        [Fact]
        public void La_date_lue_dans_la_zone_apprise_du_fournisseur_passe_en_premier()
        {
            var mirf = new BRIDATOMirf();
            mirf.ChargerConfigurationDefaut();
            var tiers = new BRIDATOMirf.Tiers { compte = "FDUPONT", siren = "732829320" };
            // La ligne 2 : de y = 180 à 210, x de 100 à 600, en pourcentage de la page A4.
            tiers.ajouteRecoDate(100 * 100.0 / 2480, 180 * 100.0 / 3508, 600 * 100.0 / 2480, 210 * 100.0 / 3508);
            mirf.AjouteTiers(tiers);
            // The print date 20/03/2024 comes first on the page, but the date read in the learned
            // zone is ranked ahead of it.
            mirf.AnalyseMir(PageOcr.Document("Imprime le 20/03/2024", "SIREN 732 829 320", "Date facture 15/03/2024"));

            Assert.Equal(new DateTime(2024, 3, 15), mirf.getInfoFacture().date.value);
        }

        [Fact]
        public void Une_page_qui_finit_par_un_chiffre_est_analysee_et_un_taux_sans_pourcent_est_lu()
        {
            // The rate line has no % and ends with a space, and the page ends with the last digit
            // of 105,50. 10000 HT plus 550 VAT at 5.5 % gives the 10550 TTC.
            var facture = Analyse(new[] { "CAFE DE LA GARE", "Taux 5,50 ", "Total TTC 105,50" }).getInfoFacture();

            Assert.Equal(10550, facture.Montant.TTC.value);
            Assert.Equal(550, facture.Montant.HT[0].taux);
            Assert.Equal(10000, facture.Montant.HT[0].HT.value);
        }

        [Fact]
        public void Une_analyse_decoupee_est_sauvegardee_et_relue()
        {
            // The page adds the marker Page 1/2, while the invoice fields come from a separate
            // analysis of totauxSeuls combined with this document.
            var page = PageOcr.Page(totauxSeuls.Append("Page 1/2").ToArray());
            var document = new OCRDocument();
            document.ajoutePage(page);
            var analyse = BRIDATOMirf.getDocumentAnalye(Analyse(totauxSeuls), document);
            string dossier = Directory.CreateTempSubdirectory().FullName;

            // Saving writes BRIDATODocumentAnalyse.xml into the folder. Reloading must keep the
            // page marker's PositionMotPage subtype with its nbPagesMax of 2.
            Assert.True(analyse.SauvegardeDocumentAnalyse(dossier));
            var relue = BRIDATOMirf.DocumentAnalyse.ChargeDocumentAnalyse(new FileInfo(Path.Combine(dossier, "BRIDATODocumentAnalyse.xml")));

            Assert.Equal("F-2024-0153", relue.pagesAnalysees[0].facture.Piece.text);
            var motPage = Assert.IsType<BRIDATOMirf.PositionMotPage>(relue.pagesAnalysees[0].motInformationNumeroPage);
            Assert.Equal(2, motPage.nbPagesMax);
        }

        [Fact]
        public void Un_HT_ou_une_TVA_definis_a_la_main_gardent_les_totaux_et_sont_forces()
        {
            var mirf = Analyse(totauxSeuls);
            // DefiniHT takes the rate, then the amount, both in hundredths. The TTC stays at
            // 120000 and the set value is flagged with bForce.
            mirf.DefiniHT(2000, 100000);
            var montant = mirf.getInfoFacture().Montant;
            Assert.Equal(120000, montant.TTC.value);
            Assert.Equal(100000, montant.HT[0].HT.value);
            Assert.True(montant.HT[0].HT.bForce);

            mirf = Analyse(totauxSeuls);
            // DefiniTVA likewise keeps the TTC and forces the VAT of the 20 % line.
            mirf.DefiniTVA(2000, 20000);
            montant = mirf.getInfoFacture().Montant;
            Assert.Equal(120000, montant.TTC.value);
            Assert.Equal(20000, montant.HT[0].TVA.value);
            Assert.True(montant.HT[0].TVA.bForce);
        }

        [Fact]
        public void Un_HT_nul_defini_a_la_main_ne_fait_pas_echouer_l_analyse()
        {
            var mirf = Analyse(totauxSeuls);
            // A zero HT must still leave a Montant to read.
            mirf.DefiniHT(2000, 0);

            Assert.NotNull(mirf.getInfoFacture().Montant);
        }

        /// <summary>
        /// Analyse une page où le tiers DUPONT a appris une zone du numéro (en pixels).
        /// </summary>
        static BRIDATOMirf.positionMot PieceDeLaZone(int left, int top, int right, int bottom, params string[] lignes)
        {
            var mirf = new BRIDATOMirf();
            mirf.ChargerConfigurationDefaut();
            var tiers = new BRIDATOMirf.Tiers { compte = "FDUPONT", siren = "732829320" };
            // Pixel coordinates are turned into percentages of a 2480 by 3508 page, as in the
            // date-zone test.
            tiers.ajouteRecoPiece(left * 100.0 / 2480, top * 100.0 / 3508, right * 100.0 / 2480, bottom * 100.0 / 3508);
            mirf.AjouteTiers(tiers);
            mirf.AnalyseMir(PageOcr.Document(lignes));
            return mirf.getInfoFacture().Piece;
        }

        [Fact]
        public void La_zone_apprise_du_numero_est_completee_autour_de_son_texte()
        {
            // La zone ne couvre que "2024-0153" : le numéro est complété à gauche et commence au F (nbocr 22).
            var piece = PieceDeLaZone(215, 135, 400, 175, "SIREN 732 829 320", "Ref F-2024-0153", "Total TTC 120,00");
            Assert.Equal("F-2024-0153", piece.text);
            // nbocr 22 and left 180 show that the result starts at the F, left of the zone's edge
            // at 215.
            Assert.Equal((22, 180), (piece.nbocrdebut, piece.left));

            // La zone ne couvre que l'étiquette "N°" : le numéro qui la suit est pris.
            Assert.Equal("F-2024-0153", PieceDeLaZone(175, 135, 220, 175, "SIREN 732 829 320", "Ref N° F-2024-0153", "Total TTC 120,00").text);

            // La zone commence au premier caractère de la page : le numéro vient du mot clé.
            Assert.Equal("45678912", PieceDeLaZone(95, 95, 330, 135, "F-2024-0153", "SIREN 732 829 320", "FACTURE 45678912", "Total TTC 120,00").text);
        }

        [Fact]
        public void Les_textes_autour_d_un_champ_comprennent_le_dessous_et_le_dessus()
        {
            // On the sample page, entry 2 around the TTC is the VAT amount on the line above, and
            // entry 0 around the number is the date on the line below. The date's pattern has its
            // digits replaced by \d classes.
            var stats = Analyse(factureDupont).getInfoStats();

            Assert.Equal("200,00", stats.SurroundTTC[2]);
            Assert.Equal("15/03/2024", stats.SurroundPiece[0]);
            Assert.Equal(@"\d{2}/\d{2}/\d{4}", stats.SurroundPieceRegex[0]);
        }

        [Fact]
        public void Les_statistiques_d_un_ticket_sans_taux_se_calculent()
        {
            // A ticket with a total and no rate line must still give statistics: 50,00 gives a
            // ValeurTTC of 5000.
            var stats = Analyse(new[] { "CAFE DE LA GARE", "Total TTC 50,00" }).getInfoStats();

            Assert.Equal(5000, stats.ValeurTTC);
        }

        [Fact]
        public void Un_TTC_defini_a_la_main_absent_de_la_page_est_force_sans_position()
        {
            // Each keyword is tried separately, and the page has Total TTC but not Net a payer. In
            // both cases DefiniTTC forces 77700, a value not printed on the page.
            foreach (string motTTC in new[] { "Total TTC", "Net a payer" })
            {
                var mirf = new BRIDATOMirf();
                mirf.AjouteTauxTVA(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), 2000);
                mirf.AjouteRecoTTC(motTTC);
                mirf.AnalyseMir(PageOcr.Document(totauxSeuls));

                mirf.DefiniTTC(77700);

                Assert.Equal(77700, mirf.getInfoFacture().Montant.TTC.value);
            }
        }

        [Fact]
        public void Le_numero_defini_a_la_main_garde_sa_page()
        {
            var mirf = Analyse(factureDupont);
            // Forcing a number keeps the page it was found on, here page 1.
            mirf.DefiniPiece("F-2024-0153");

            Assert.Equal(1, mirf.getInfoFacture().Piece.idPage);
        }

        [Fact]
        public void Decoupe_separe_les_factures_de_fournisseurs_differents()
        {
            // Pages are numbered 1 to 4. Only pages 1 and 4 carry a classification with a SIREN,
            // and the two SIRENs differ.
            var document = new OCRDocument();
            int numero = 1;
            // Une page sans SIREN dont le repère "Page 2/2" est celui de la page 1 la rejoint ; un long
            // nombre suivi de "/2" n'est pas un repère.
            foreach (var (siren, lignes) in new[] { ("732829320", new[] { "FACTURE", "Page 1/2" }), (null, new[] { "SUITE", "Page 2/2" }),
                                                   (null, new[] { "Commande 12345678901/2 ", "Total" }), ("552100554", new[] { "FACTURE", "Total TTC 10,00" }) })
            {
                var page = PageOcr.Page(lignes);
                page.numeroPage = numero++;
                if (siren != null)
                    page.informationsFacture = new Classfication { siren = siren, confidenceSiren = 95, page = 1 };
                document.ajoutePage(page);
            }

            // Page 2 is expected to join page 1 through its marker. Page 3 stays alone, since
            // 12345678901/2 is not a marker and the page has no SIREN. Page 4 starts a new invoice
            // for another supplier.
            var factures = BRIDATOMirf.Decoupe(document);

            Assert.Equal(new[] { "1,2", "3", "4" }, factures.Select(f => string.Join(",", f.pages.Select(p => p.numeroPage))));
        }

        /// <summary>
        /// Une page analysée : son numéro imprimé est son rang, son repère de page est en bas à droite.
        /// </summary>
        static BRIDATOMirf.PageAnalysee PageAnalysee(int id, string piece, string repere, int pageMax = 2)
        {
            // A null piece leaves the page without an invoice. The marker box sits at the same
            // bottom-right place on every page, and the page number equals the id.
            var facture = piece == null ? null : new BRIDATOMirf.Facture { Piece = new BRIDATOMirf.positionMot { text = piece } };
            return new BRIDATOMirf.PageAnalysee(id, new OCRPage { numeroPage = id }, facture)
            {
                pageMax = pageMax,
                motInformationNumeroPage = repere == null ? null : new BRIDATOMirf.positionMot { text = repere, left = 2000, top = 3300, right = 2160, bottom = 3330 }
            };
        }

        /// <summary>
        /// Renders each resulting document as its page ids joined by commas, for example 1,2.
        /// </summary>
        static string[] Documents(BRIDATOMirf.DocumentAnalyse[] documents) =>
            documents.Select(d => string.Join(",", d.pagesAnalysees.Select(p => p.idPage))).ToArray();

        static BRIDATOMirf.DocumentAnalyse Analysees(params BRIDATOMirf.PageAnalysee[] pages) =>
            new BRIDATOMirf.DocumentAnalyse { pagesAnalysees = pages.ToList() };

        /// <summary>
        /// With the second argument true, pages 1, 2, 3 and 6 of 6 form one document: F1 appears on
        /// pages 2 and 6, and the numbered markers tie pages 1 and 3 to it.
        /// </summary>
        [Fact]
        public void Le_decoupage_d_une_analyse_regroupe_les_pages_voisines_et_les_memes_reperes()
        {
            // Agressif : la page 1 rejoint la facture F1 par l'arrière, la page 3 par l'avant.
            Assert.Equal(new[] { "1,2,3,6" }, Documents(BRIDATOMirf.DecoupeDocumentAnalyse(Analysees(
                PageAnalysee(1, null, "Page 1/6", 6), PageAnalysee(2, "F1", "Page 2/6", 6), PageAnalysee(3, null, "Page 3/6", 6), PageAnalysee(6, "F1", "Page 6/6", 6)), true)));
            // Agressif : les deux dernières pages se suivent.
            Assert.Equal(new[] { "1,2" }, Documents(BRIDATOMirf.DecoupeDocumentAnalyse(Analysees(PageAnalysee(1, null, "Page 1/2"), PageAnalysee(2, null, "Page 2/2")), true)));

            // Très agressif : deux paires de pages, chacune avec son repère.
            var paires = new[] { PageAnalysee(1, null, "Page 1/2"), PageAnalysee(2, null, "Page 2/2"), PageAnalysee(3, null, "Page 1 sur 2"), PageAnalysee(4, null, "Page 2 sur 2") };
            // With the third argument true, the four pages have no invoice, and the expected split
            // falls where the markers restart at 1.
            Assert.Equal(new[] { "1,2", "3,4" }, Documents(BRIDATOMirf.DecoupeDocumentAnalyse(Analysees(paires), false, true)));

            // Pondéré très agressif : deux paires par numéro, et une page sans facture ni repère reste seule.
            Assert.Equal(new[] { "1,2", "3,4", "5" }, Documents(BRIDATOMirf.DecoupeDocumentAnalysePonderation(Analysees(
                PageAnalysee(1, "FA", "Page 1/2"), PageAnalysee(2, "FA", "Page 2/2"), PageAnalysee(3, "FB", "Page 1/2"), PageAnalysee(4, "FB", "Page 2/2"), PageAnalysee(5, null, null)), false, true)));
        }
    }
}
