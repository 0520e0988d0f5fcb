/*
 * Reads a Cross Industry Invoice XML file and turns its header data into a MIRF Facture for COM
 * clients. AnalyseFacturX loads the file, registers the namespace prefixes and copies each needed
 * value into private fields. It reads them through GetTexteXML, GetIntXml, GetDoubleXml and
 * GetArrayDoubleXML, which turn a missing or unparseable node into "", 0, 0.0 or null instead of
 * throwing. getInfosFacturX builds the Facture only from those fields, so it must run after a
 * successful AnalyseFacturX on the same instance. The chosen nature decides whether seller or
 * buyer data fill the third-party part; amounts become whole cents and rates hundredths of a
 * percent, in at most four per-rate slots.
 */
using System;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using BRIDATO.Util;

namespace BRIDATO.FacturX
{    

    /// <summary>
    /// Picks which party getInfosFacturX reports as the third party: Achat takes the seller, Vente
    /// the buyer.
    /// </summary>
    public enum BRIDATONatureFacturX
    {
        Achat,
        Vente
    }

    /// <summary>
    /// Each value except Inconnu matches one TypeCode case in AnalyseFacturX; any other code, or
    /// none, gives Inconnu.
    /// </summary>
    public enum BRIDATOTypeFacturX
    {
        FactureCommerciale,
        Avoir,
        FactureRectificative,
        FactureAutofacturation,
        AvoirAutofacturation,
        FactureAcompte,
        Inconnu
    }

    /// <summary>
    /// Exposed as a dispatch interface, so COM clients call these members by late binding.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IACDFacturX
    {
        MIRF.BRIDATOMirf.Facture getInfosFacturX(); // retourne les info factureX dans un objet MIRF.Facture
        /// <summary>
        /// The implementation reads this string as the path of an existing file, not as XML
        /// content.
        /// </summary>
        Boolean AnalyseFacturX(String texteXML, BRIDATONatureFacturX natureFacture); // analyse le fichier XML 
    }

    /// <summary>
    /// With no class interface generated, COM clients reach the members only through IACDFacturX.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class BRIDATOFacturX :  IACDFacturX
    {               			        
        // le document XML
        private XmlDocument fichierXML;
        // les nameSpace utilisés dans le XML
        private XmlNamespaceManager nameSpaceXml;
        // donnée récupéré dans le XML
        private BRIDATOTypeFacturX typeFacture;
        /// <summary>
        /// Stays DateTime.MinValue when the issue date is absent, has another format code or fails
        /// to parse.
        /// </summary>
        private DateTime dateEmission;
        private String acheteurRaisonSociale;
        private String numeroFacture;
        private String vendeurRaisonSociale;
        /// <summary>
        /// Empty unless the legal-organisation ID carries the expected scheme; getInfosFacturX then
        /// falls back to the VAT number.
        /// </summary>
        private String vendeurID;
        private String acheteurID;
        private String vendeurIDTva;
        private String acheteurIDTva;
        /// <summary>
        /// Totals are kept in currency units as parsed; getInfosFacturX converts them to cents.
        /// </summary>
        private double totalMontantTTC;
        private double totalMontantHT;
        private double totalMontantTVA;
        /// <summary>
        /// Filled from separate queries, so each list may be empty, or null after a parse error,
        /// independently of the others.
        /// </summary>
        private List<double> montantsHT;
        private List<double> montantsTVA;
        private List<double> tauxTVA;
        private BRIDATONatureFacturX natureFacture;

        // constantes pour les format XML
        private const int FORMAT_DATE_VALIDE = 102;
        /// <summary>
        /// Compared with the schemeID attribute of the SpecifiedLegalOrganization ID of both seller
        /// and buyer.
        /// </summary>
        private const String FORMAT_SCHEMA_ID_TIERS = "0002";
        /// <summary>
        /// Scheme that marks a SpecifiedTaxRegistration ID as the VAT number.
        /// </summary>
        private const String FORMAT_SCHEMA_ID_TVA = "VA";

        // --------------------------------------------------------------------------------------
        // Analyse le fichier XML 
        // Paramètre : cheminXMLFacturX : chemin complete du fichier XML de la factureX
        //             natureFacture natureAchat si facture achat vente si facture vente
        // return True si l'operation s'est bien passé                                         
        //    False si il y a eu une erreur                                                                    
        // --------------------------------------------------------------------------------------        
        public Boolean AnalyseFacturX(String cheminXMLFacturX, BRIDATONatureFacturX natureFacture)
        {
            // The helpers catch their own errors, so this catch mostly sees failures of Load on
            // unreadable or malformed XML and turns them into false.
            try
            {
                // Stored before any check, so the nature changes even when the call then returns
                // false.
                this.natureFacture = natureFacture;
                // on vérifie que le fichier existe
                if (File.Exists(cheminXMLFacturX) == false)
                {
                    // Returns before loading, so the document and fields from an earlier call stay
                    // as they were.
                    return false;
                }
                // on charge le fichier XML
                fichierXML = new XmlDocument();
                // With no resolver, external resources such as DTDs or entities referenced by the
                // file are not fetched during Load.
                fichierXML.XmlResolver = null;
                fichierXML.Load(cheminXMLFacturX);
                // les nameSpace à utiliser pour la lecture du XML
                nameSpaceXml = new XmlNamespaceManager(fichierXML.NameTable);
                // Every helper passes nameSpaceXml to its XPath query, so these prefixes must be
                // registered first; an unknown prefix makes the query throw, which the helpers
                // turn into an empty result.
                nameSpaceXml.AddNamespace("rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100");
                nameSpaceXml.AddNamespace("ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100");
                nameSpaceXml.AddNamespace("udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100");
                nameSpaceXml.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nameSpaceXml.AddNamespace("qdt", "urn:un:unece:uncefact:data:standard:QualifiedDataType:100");
                // on récupere le numéro de la facture
                numeroFacture = GetTexteXML("//rsm:ExchangedDocument//ram:ID");
                // on récupere le type de la facture
                switch (GetIntXml("//rsm:ExchangedDocument//ram:TypeCode"))
                {
                    // GetIntXml gives 0 for a missing or non-numeric TypeCode, which matches no
                    // case and ends in Inconnu; the text "381" parses to 381 and gives Avoir.
                    case 380:
                        typeFacture = BRIDATOTypeFacturX.FactureCommerciale;
                        break;
                    case 381:
                        typeFacture = BRIDATOTypeFacturX.Avoir;
                        break;
                    case 384:
                        typeFacture = BRIDATOTypeFacturX.FactureRectificative;
                        break;
                    case 389:
                        typeFacture = BRIDATOTypeFacturX.FactureAutofacturation;
                        break;
                    case 261:
                        typeFacture = BRIDATOTypeFacturX.AvoirAutofacturation;
                        break;
                    case 386:
                        typeFacture = BRIDATOTypeFacturX.FactureAcompte;
                        break;
                    default:
                        typeFacture = BRIDATOTypeFacturX.Inconnu;
                        break;
                }
                // on récupere la date d'émission de la facture
                dateEmission = DateTime.MinValue;
                // The text is parsed only when the format attribute equals FORMAT_DATE_VALIDE;
                // otherwise dateEmission keeps the MinValue set just above.
                if (GetIntXml("//rsm:ExchangedDocument//ram:IssueDateTime//udt:DateTimeString//@format") == FORMAT_DATE_VALIDE)
                {
                    try
                    {
                        String dateFactureX = this.GetTexteXML("//rsm:ExchangedDocument//ram:IssueDateTime//udt:DateTimeString");
                        if (dateFactureX.Equals("") == false)
                        {
                            // Parsed with the year-month-day pattern of BRIDATODate; any exception
                            // from it is caught below and leaves MinValue.
                            dateEmission =BRIDATODate.DateChaineVersDateTime(dateFactureX, BRIDATODate.Format.FORMATAAAAMMJJ);
                        }
                    }
                    catch
                    {
                        dateEmission = DateTime.MinValue;
                    }
                }
                // Infos vendeur
                vendeurRaisonSociale = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:Name");
                // The ID is kept only when its schemeID equals FORMAT_SCHEMA_ID_TIERS; an ID under
                // another scheme, or none, leaves vendeurID empty.
                if (GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedLegalOrganization//ram:ID//@schemeID").Equals(FORMAT_SCHEMA_ID_TIERS))
                {
                    vendeurID = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedLegalOrganization//ram:ID");
                }
                else
                {
                    vendeurID = "";
                }
                // The VAT identifier is the registration whose scheme is "VA", whatever its rank.
                if (GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']//@schemeID").Equals(FORMAT_SCHEMA_ID_TVA))
                {
                    vendeurIDTva = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']");
                }
                else
                {
                    vendeurIDTva = "";
                }
                // infos acheteur
                acheteurRaisonSociale = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:Name");
                // Same rule as for the seller: the ID counts only under the FORMAT_SCHEMA_ID_TIERS
                // scheme.
                if (GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedLegalOrganization//ram:ID//@schemeID").Equals(FORMAT_SCHEMA_ID_TIERS))
                {
                    acheteurID = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedLegalOrganization//ram:ID");
                }
                else
                {
                    acheteurID = "";
                }
                if (GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']//@schemeID").Equals(FORMAT_SCHEMA_ID_TVA))
                {
                    acheteurIDTva = GetTexteXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']");
                }
                else
                {
                    acheteurIDTva = "";
                }
                // montant
                montantsHT = GetArrayDoubleXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:BasisAmount");
                montantsTVA = GetArrayDoubleXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:CalculatedAmount");
                tauxTVA = GetArrayDoubleXML("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:RateApplicablePercent");
                // A missing or non-numeric total becomes 0.0; these totals feed the single-slot
                // fallbacks in getInfosFacturX.
                totalMontantHT = GetDoubleXml("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:TaxBasisTotalAmount");
                totalMontantTVA = GetDoubleXml("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:TaxTotalAmount");
                totalMontantTTC = GetDoubleXml("//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:GrandTotalAmount");
                return true;
            }
            catch
            {
                return false;
            }
        }
        // --------------------------------------------------------------------------------------
        // renvoi les infos facturX lues lors de l'analyse du fichier XML FacturX
        // Retour : La facture 
        // --------------------------------------------------------------------------------------
        public MIRF.BRIDATOMirf.Facture getInfosFacturX()
        {
            // HT gets four empty slots that the amount loops fill; the one-element arrays let the
            // code below write index 0 directly.
            MIRF.BRIDATOMirf.Facture facture = new MIRF.BRIDATOMirf.Facture()
            {
                Montant = new MIRF.BRIDATOMirf.MontantFacture()
                {
                    TTC = new MIRF.BRIDATOMirf.Montant(),
                    HT = new MIRF.BRIDATOMirf.MontantHT[4]
                },
                Piece = new MIRF.BRIDATOMirf.positionMot(),
                date = new MIRF.BRIDATOMirf.positionMotDate(),
                Sirens = new MIRF.BRIDATOMirf.positionMot[] { new MIRF.BRIDATOMirf.positionMot() },
                Sirets = new MIRF.BRIDATOMirf.positionMot[] { new MIRF.BRIDATOMirf.positionMot() },
                TVAIntracomms = new MIRF.BRIDATOMirf.positionMot[] { new MIRF.BRIDATOMirf.positionMot() },
                Telephones = new MIRF.BRIDATOMirf.positionMot[] { new MIRF.BRIDATOMirf.positionMot() },
                tiers = new MIRF.BRIDATOMirf.Tiers()
            };
            // Only the two credit-note types set bavoir; every other type, Inconnu included,
            // leaves it false.
            facture.bavoir = typeFacture == BRIDATOTypeFacturX.Avoir || typeFacture == BRIDATOTypeFacturX.AvoirAutofacturation;
            facture.Piece.text = numeroFacture;
            facture.date.value = dateEmission;
            // on prend les infos du tiers en fonction de la nature de facture
            if (natureFacture == BRIDATONatureFacturX.Achat)
            {
                if (String.IsNullOrEmpty(vendeurID) == false)
                {
                    // The Siren is the first nine characters and the Siret the whole ID only when
                    // it has 14 characters: "12345678900012" gives Siren "123456789" and that
                    // Siret, while a 9-character ID gives only a Siren.
                    facture.Sirens[0].text = vendeurID.Substring(0, Math.Min(9, vendeurID.Length));
                    if (vendeurID.Length == 14)
                    {
                        facture.Sirets[0].text = vendeurID;
                    }
                }
                else if (vendeurIDTva.Length > 4 && vendeurIDTva.StartsWith("FR"))
                {
                    // Skips the first four characters of the VAT number, "FR" and the two after
                    // it: "FR12123456789" gives "123456789" for both Siren and Siret.
                    facture.Sirens[0].text = vendeurIDTva.Substring(4, Math.Min(9, vendeurIDTva.Length - 4));
                    facture.Sirets[0].text = vendeurIDTva.Substring(4);
                }
                // The VAT number, possibly "", is copied whichever branch above set the Siren.
                facture.TVAIntracomms[0].text = vendeurIDTva;
                facture.tiers.compte = "F" + vendeurRaisonSociale;
            }
            else
            {
                if (String.IsNullOrEmpty(acheteurID) == false)
                {
                    facture.Sirens[0].text = acheteurID.Substring(0, Math.Min(9, acheteurID.Length));
                    if (acheteurID.Length == 14)
                    {
                        facture.Sirets[0].text = acheteurID;
                    }
                }
                else if (acheteurIDTva.Length > 4 && acheteurIDTva.StartsWith("FR"))
                {
                    facture.Sirens[0].text = acheteurIDTva.Substring(4, Math.Min(9, acheteurIDTva.Length - 4));
                    facture.Sirets[0].text = acheteurIDTva.Substring(4);
                }
                facture.TVAIntracomms[0].text = acheteurIDTva;
                facture.tiers.compte = "C" + acheteurRaisonSociale;
            }            
            // les montants
            facture.Montant.TTC.value = Convert.ToInt32(totalMontantTTC * 100);
            // A null list, from a parse error, and an empty one both fall back to the net total in
            // slot 0.
            if ((montantsHT == null) || (montantsHT.Count == 0))
            {
                facture.Montant.HT[0] = new MIRF.BRIDATOMirf.MontantHT();
                facture.Montant.HT[0].HT = new MIRF.BRIDATOMirf.Montant();
                facture.Montant.HT[0].HT.position = new MIRF.BRIDATOMirf.positionMot();
                // The single-rate fallback stores the net total as text in whole cents: 100.1 gives
                // "10010".
                facture.Montant.HT[0].HT.position.text = Convert.ToString(Convert.ToInt32(totalMontantHT * 100));
                facture.Montant.HT[0].HT.value = Convert.ToInt32(totalMontantHT * 100);
            }
            else
            {
                // At most four breakdowns are copied; any further ones are ignored, and slots past
                // the list's count stay null.
                for (int i = 0; i < montantsHT.Count && i < 4; i++)
                {
                    facture.Montant.HT[i] = new MIRF.BRIDATOMirf.MontantHT();
                    facture.Montant.HT[i].HT = new MIRF.BRIDATOMirf.Montant();
                    facture.Montant.HT[i].HT.position = new MIRF.BRIDATOMirf.positionMot();
                    facture.Montant.HT[i].HT.position.text = Convert.ToString(Convert.ToInt32(montantsHT[i] * 100));
                    facture.Montant.HT[i].HT.value = Convert.ToInt32(montantsHT[i] * 100);
                }
            }
            // HT[0] is always set at this point, because both net-amount branches above create it.
            if ((montantsTVA == null) || (montantsTVA.Count == 0))
            {
                // When there are no per-rate net amounts but there are per-rate VAT amounts, the
                // VAT loop below creates the slots that the net loop did not fill.
                facture.Montant.HT[0].TVA = new MIRF.BRIDATOMirf.Montant();
                facture.Montant.HT[0].TVA.position = new MIRF.BRIDATOMirf.positionMot();
                facture.Montant.HT[0].TVA.position.text = Convert.ToString(Convert.ToInt32(totalMontantTVA * 100));
                facture.Montant.HT[0].TVA.value = Convert.ToInt32(totalMontantTVA * 100);
            }
            else
            {
                for (int i = 0; i < montantsTVA.Count && i < 4; i++)
                {
                    // Keeps a slot already holding a net amount and only adds its VAT; it creates
                    // the slot when there are more VAT entries than net ones.
                    facture.Montant.HT[i] = facture.Montant.HT[i] ?? new MIRF.BRIDATOMirf.MontantHT();
                    facture.Montant.HT[i].TVA = new MIRF.BRIDATOMirf.Montant();
                    facture.Montant.HT[i].TVA.position = new MIRF.BRIDATOMirf.positionMot();
                    facture.Montant.HT[i].TVA.position.text = Convert.ToString(Convert.ToInt32(montantsTVA[i] * 100));
                    facture.Montant.HT[i].TVA.value = Convert.ToInt32(montantsTVA[i] * 100);
                }
            }
            if ((tauxTVA == null) || (tauxTVA.Count == 0))
            {
                // The rate is derived as VAT over net in hundredths of a percent: 20.00 over
                // 100.00 gives 2000, i.e. 20.00 %. A zero net total gives a rate of 0.
                facture.Montant.HT[0].taux = totalMontantHT == 0 ? 0 : Convert.ToInt32((totalMontantTVA / totalMontantHT) * 10000);
            }
            else
            {
                // The parsed rate is a percentage scaled by 100 into hundredths: 5.5 gives 550,
                // with the same four-slot cap.
                for (int i = 0; i < tauxTVA.Count && i < 4; i++)
                {
                    facture.Montant.HT[i] = facture.Montant.HT[i] ?? new MIRF.BRIDATOMirf.MontantHT();
                    facture.Montant.HT[i].taux = Convert.ToInt32(tauxTVA[i] * 100);
                }
            }
            // A new Facture is built on each call from unchanged fields, so repeated calls give
            // equal results.
            return facture;
        }
        // --------------------------------------------------------------------------------------
        // récupere le texte pour le path XML passé en parametre
        // return "" si la valeur est introuvable
        // --------------------------------------------------------------------------------------
        private String GetTexteXML(String pathXML)
        {
            try
            {
                // SelectSingleNode returns the first match in document order, and "//" matches at
                // any depth below the named element, so the first ram:ID anywhere under
                // ExchangedDocument is taken.
                XmlNode node = fichierXML.DocumentElement.SelectSingleNode(pathXML, nameSpaceXml);
                if (node == null)
                {
                    return "";
                }
                else
                {
                    // For an element this joins the text of all its descendants; for an attribute
                    // path it is the attribute value.
                    return node.InnerText;
                }
            }
            catch
            {
                return "";
            }
        }
        // --------------------------------------------------------------------------------------
        // récupere l'entier pour le path XML passé en parametre
        // return 0 si la valeur est introuvable
        // --------------------------------------------------------------------------------------
        private int GetIntXml(String pathXML)
        {
            try
            {
                XmlNode node = fichierXML.DocumentElement.SelectSingleNode(pathXML, nameSpaceXml);
                if (node == null)
                {
                    return 0;
                }
                else
                {
                    // int.Parse uses the current culture and accepts surrounding whitespace; a
                    // decimal such as "380.0" throws and gives 0.
                    return int.Parse(node.InnerText);
                }
            }
            catch
            {
                return 0;
            }
        }
        // --------------------------------------------------------------------------------------
        // récupere le double pour le path XML passé en parametre
        // return 0 si la valeur est introuvable
        // --------------------------------------------------------------------------------------
        private double GetDoubleXml(String pathXML)
        {
            try
            {
                XmlNode node = fichierXML.DocumentElement.SelectSingleNode(pathXML, nameSpaceXml);
                if (node == null)
                {
                    return 0.0;
                }
                else
                {
                    // The en-US culture makes "." the decimal separator whatever the machine's
                    // culture, so "1234.56" reads as 1234.56.
                    return Convert.ToDouble(node.InnerText, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return 0.0;
            }
        }
        // --------------------------------------------------------------------------------------
        // récupere la liste de double pour le path XML passé en parametre
        // return null en cas d'erreur
        // --------------------------------------------------------------------------------------
        private List<double> GetArrayDoubleXML(String pathXML)
        {
            try
            {
                // No matching node gives an empty list rather than null; null comes only from a
                // value that fails to parse, which discards the whole list.
                List<double> listeDouble = new List<double>();
                XmlNodeList nodelist = fichierXML.DocumentElement.SelectNodes(pathXML, nameSpaceXml);
                foreach (XmlNode node in nodelist)
                {
                    double montant = Convert.ToDouble(node.InnerText, new CultureInfo("en-US"));
                    listeDouble.Add(montant);
                }
                return listeDouble;
            }
            catch
            {
                return null;
            }
        }
    }
}
