/*
 * Reads an electronic invoice file in either the CII or the UBL XML layout and turns it into the
 * program's Facture and InfosBrutesCdar objects. AnalyserFactureXML must run first. It loads the
 * file and picks a layout from the root element's local name. chargerNamespaceCII or
 * chargerNamespaceFacturUBL then fill the prefix manager and the XPath strings held in the
 * namespace and nameSpace fields, and every extracted value is stored in instance fields.
 * infosFactureXML and InfoFactureXMLCDAR only read those fields, so they reflect the last file
 * analysed. Reads go through the Get helpers, which turn a missing node or an unparsable value
 * into an empty string, a zero, a null list or a partial list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using static MIRF.BRIDATOMirf;
using BRIDATO.Util;


namespace BRIDATO.LecutreXML
{
    /// <summary>
    /// Without a generated class interface, COM clients reach this class only through the
    /// IACDLectureXML interface it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class BRIDATOLectureXML : IACDLectureXML
    {

        //Constante générale
        const int FORMAT_DATE_VALIDE = 102;

        //Constante en lien avec le schema
        const string FORMAT_SCHEMA_ID_TIERS = "0002";
        /// <summary>
        /// Both scheme constants are compared by exact, case-sensitive equality with schemeID
        /// attributes in the CII branch of AnalyserFactureXML; the same VA text also appears
        /// literally inside the CII tax-ID XPath predicates, so changing one means changing both.
        /// </summary>
        const string FORMAT_SCHEMA_ID_TVA = "VA";

        //Liste des articles
        private List<MIRF.BRIDATOMirf.Article> listeArticle;
        /// <summary>
        /// Per-rate amounts filled in document order by GetArrayDecimalXML; a list is null when any
        /// one of its values fails to parse, and infosFactureXML then falls back to the totals.
        /// </summary>
        private List<decimal> montantsHT, tauxTVA, montantsTVA;
        /// <summary>
        /// Trimmed related invoice numbers, unique without regard to case; only the CII branch
        /// fills it, and UBL keeps the empty list created at the start of each analysis.
        /// </summary>
        private List<string> numerosFacturesLiees;
        /// <summary>
        /// One entry per CII payment terms block with a valid due date; empty for UBL or when no
        /// block qualifies.
        /// </summary>
        private List<MIRF.BRIDATOMirf.EcheanceFactureXML> echeancesFactureXML;

        //XmlDocument du schema
        private XmlDocument factureXml;
        /// <summary>
        /// Layout of the current file; AnalyserFactureXML and GetArticlesXML branch on it to choose
        /// between CII and UBL date rules.
        /// </summary>
        private BRIDATOTypeXml typeXMLEnCours;
        /// <summary>
        /// Prefix-to-URI map used by every XPath evaluation; it is rebuilt from the loaded
        /// document's name table on each analysis, so the Get helpers depend on AnalyserFactureXML
        /// having run first.
        /// </summary>
        private XmlNamespaceManager namespaceFichierXml;

        //Generic
        private BRIDATOTypeFactureXML typeFacture;
        /// <summary>
        /// Both stay DateTime.MinValue when the date is absent, has another format or fails to
        /// parse.
        /// </summary>
        private DateTime dateEmission, dateEcheance;
        private BRIDATOTypePaiement typePaiement;
        private BRIDATONatureFactureXML natureFacture;
        /// <summary>
        /// Set only in the CII branch; UBL invoices keep the false assigned at the start of
        /// AnalyserFactureXML.
        /// </summary>
        private bool autoFacturation;

        //String pour contenir les infos remplies
        private string acheteurRaisonSociale, numeroFacture, vendeurRaisonSociale,
                       vendeurID, acheteurID, vendeurIDTva, acheteurIDTva, acheteurAdressePostal, acheteurCodePostal,
                       acheteurVille, vendeurAdressePostal, vendeurCodePostal, vendeurVille, codeDeviseSource,
                       codeDeviseCible, routageVendeur, routageAcheteur, schemeRoutageVendeur, schemeRoutageAcheteur,
                       numeroBonCommande, codeRegimeTVA, codeMethodePaiement, libelleMethodePaiement;

        //String pour Namespace
        private string namespaceTypeFacture, namespaceDateEmission, namespaceAcheteurRS, namespaceNumFacture, namespaceVendeurRS,
                        namespaceVendeurID, namespaceAcheteurID, namespaceVendeurIDTva, namespaceAcheteurIDTva, namespaceTotalMontantTTC,
                        namespaceTotalMontantHT, namespaceTotalMontantTVA, namespaceMontantsHT, namespaceMontantsTVA, namespaceTauxTVA, namespaceDateEcheance,
                        schemeVendeurID, schemeVendeurIDTva, schemeAcheteurID, schemeAcheteurIDTva, nameSpaceMontantEcheance, nameSpaceTypePaiement;

        /// <summary>
        /// Despite their names, these fields hold XPath expressions, not namespace URIs. The
        /// nameSpaceLigne ones are relative and evaluated against each line-item node; the rest
        /// start with / or // and are evaluated from the root element.
        /// </summary>
        private string nameSpaceDetailArticles, nameSpaceLigneFact, nameSpaceLigneIdBonCommande, nameSpaceLigneNomArticle,
                        nameSpaceLigneDescription, nameSpaceLignePrix, nameSpaceLigneQuantite, nameSpaceLigneUnite,
                        nameSpaceLigneTva, nameSpaceLigneDateDebut, nameSpaceLigneDateFin, nameSpaceLigneCategTVA,
                        nameSpaceAcheteurAdressePostal, nameSpaceAcheteurCodePostal, nameSpaceAcheteurVille,
                        nameSpaceVendeurAdressePostal, nameSpaceVendeurCodePostal, nameSpaceVendeurVille,
                        nameSpaceDeviseSource, nameSpaceDeviseCible, nameSpaceDeviseConversion,
                        nameSpacePeriodeEscompte, nameSpaceMontantApplicationEscompte, nameSpacePourcentageEscompte, nameSpaceMontantEscompte,
                        namespaceRoutageVendeur, namespaceRoutageAcheteur,
                        namespaceSchemeRoutageVendeur, namespaceSchemeRoutageAcheteur,
                        namespaceNumeroBonCommande, namespaceFacturesLiees, namespaceCodeRegimeTVA, namespaceLibellePaiement,
                        namespaceMontantDu, namespaceConditionsPaiement, namespaceMoyensPaiement, namespaceNotesFacture;

        //Variable pour contenir les différentes taxes
        private decimal totalMontantTTC, totalMontantTVA, totalMontantHT;

        //Double
        private double tauxConversionDevise, montantEcheance, montantApplicationEscompte, pourcentageEscompte, montantEscompte;

        //Période Escompte
        private int periodeEscompte;

        /// <summary>
        /// Records the layout in typeXMLEnCours before loading its paths, because later steps
        /// branch on that field; a value other than CII or UBL would leave the manager and paths of
        /// the previous file in place.
        /// </summary>
        private void chargerNamespaceXml(BRIDATOTypeXml typeXML, XmlNameTable nomTable)
        {
            typeXMLEnCours = typeXML;
            switch (typeXMLEnCours)
            {
                case BRIDATOTypeXml.CII:
                    chargerNamespaceCII(nomTable);
                    break;
                case BRIDATOTypeXml.UBL:
                    chargerNamespaceFacturUBL(nomTable);
                    break;
            }
        }

        /// <summary>
        /// Registers the CII prefixes and assigns every XPath used for a CII file, including the
        /// header, party, tax, payment terms and line-item paths.
        /// </summary>
        private void chargerNamespaceCII(XmlNameTable nomTable)
        {
            // Building the manager on the document's own name table lets XPath compare names
            // against the same atomized strings as the loaded nodes.
            namespaceFichierXml = new XmlNamespaceManager(nomTable);

            // Matching goes by namespace URI, so these prefixes only need to agree with the ones
            // written in the paths below, not with the prefixes used inside the invoice file.
            namespaceFichierXml.AddNamespace("rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100");
            namespaceFichierXml.AddNamespace("ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100");
            namespaceFichierXml.AddNamespace("udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100");
            namespaceFichierXml.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            namespaceFichierXml.AddNamespace("qdt", "urn:un:unece:uncefact:data:standard:QualifiedDataType:100");

            //Recupération des namespace des infos

            namespaceTypeFacture = "//rsm:ExchangedDocument//ram:TypeCode";
            // Header paths start with //, so each finds matching elements anywhere below the root;
            // when an element repeats, the single-value helpers read only the first in document
            // order.
            namespaceDateEmission = "//rsm:ExchangedDocument//ram:IssueDateTime//udt:DateTimeString";
            namespaceNumFacture = "//rsm:ExchangedDocument//ram:ID";

            namespaceVendeurRS = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:Name";
            namespaceVendeurID = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedLegalOrganization//ram:ID";
            // The [@schemeID='VA'] predicate keeps only tax registration IDs carrying that scheme,
            // so a registration under any other scheme yields an empty string.
            namespaceVendeurIDTva = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']";

            namespaceAcheteurRS = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:Name";
            namespaceAcheteurID = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedLegalOrganization//ram:ID";
            namespaceAcheteurIDTva = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']";

            namespaceTotalMontantTTC = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:GrandTotalAmount";
            namespaceTotalMontantHT = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:TaxBasisTotalAmount";
            namespaceTotalMontantTVA = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:TaxTotalAmount";

            // These three paths are read as parallel lists: entry i of each comes from the i-th
            // matching element, so the lists line up only when every ApplicableTradeTax block
            // carries all three elements.
            namespaceMontantsHT = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:BasisAmount";
            namespaceMontantsTVA = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:CalculatedAmount";
            namespaceTauxTVA = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:RateApplicablePercent";

            // When RecupererEcheancesFactureCII finds at least one dated payment term,
            // AnalyserFactureXML replaces the date read through this path with the first term's
            // date.
            namespaceDateEcheance = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:DueDateDateTime//udt:DateTimeString";

            nameSpaceMontantEcheance = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:PartialPaymentAmount";
            nameSpaceTypePaiement = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementPaymentMeans//ram:TypeCode";

            //Recupération des namespace sur les articles

            nameSpaceLigneFact = "ram:AssociatedDocumentLineDocument//ram:LineID";
            // Line-item paths have no leading slash, so they resolve from the line-item node
            // passed by GetArticlesXML; a leading // would search the whole document and give
            // every line the first line's values.
            nameSpaceLigneIdBonCommande = "ram:SpecifiedLineTradeAgreement//ram:BuyerOrderReferencedDocument/ram:LineID";
            nameSpaceLigneNomArticle = "ram:SpecifiedTradeProduct//ram:Name";
            nameSpaceLigneDescription = "ram:SpecifiedTradeProduct//ram:Description";
            nameSpaceLignePrix = "ram:SpecifiedLineTradeSettlement//ram:SpecifiedTradeSettlementLineMonetarySummation/"
                                   + "ram:LineTotalAmount";
            nameSpaceLigneQuantite = "ram:SpecifiedLineTradeDelivery//ram:BilledQuantity";
            // Selects the unitCode attribute; GetTexteXML returns an attribute node's value as its
            // InnerText.
            nameSpaceLigneUnite = "ram:SpecifiedLineTradeDelivery//ram:BilledQuantity//@unitCode";
            nameSpaceLigneTva = "ram:SpecifiedLineTradeSettlement//ram:ApplicableTradeTax//ram:RateApplicablePercent";
            nameSpaceLigneDateDebut = "ram:SpecifiedLineTradeSettlement//ram:BillingSpecifiedPeriod//ram:StartDateTime"
                                    + "//udt:DateTimeString";
            nameSpaceLigneDateFin = "ram:SpecifiedLineTradeSettlement//ram:BillingSpecifiedPeriod//ram:EndDateTime//udt:DateTimeString";
            nameSpaceLigneCategTVA = "ram:SpecifiedLineTradeSettlement//ram:ApplicableTradeTax//ram:CategoryCode";

            nameSpaceAcheteurAdressePostal = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                           + "ram:BuyerTradeParty//ram:PostalTradeAddress//ram:LineOne";
            nameSpaceAcheteurCodePostal = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                        + "ram:BuyerTradeParty//ram:PostalTradeAddress//ram:PostcodeCode";
            nameSpaceAcheteurVille = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                        + "ram:BuyerTradeParty//ram:PostalTradeAddress//ram:CityName";

            nameSpaceVendeurAdressePostal = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                          + "ram:SellerTradeParty//ram:PostalTradeAddress//ram:LineOne";
            nameSpaceVendeurCodePostal = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                       + "ram:SellerTradeParty//ram:PostalTradeAddress//ram:PostcodeCode";
            nameSpaceVendeurVille = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//"
                                       + "ram:SellerTradeParty//ram:PostalTradeAddress//ram:CityName";

            nameSpaceDeviseSource = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:TaxApplicableTradeCurrencyExchange//ram:SourceCurrencyCode";
            nameSpaceDeviseCible = "/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:TaxApplicableTradeCurrencyExchange/ram:TargetCurrencyCode";
            nameSpaceDeviseConversion = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:TaxApplicableTradeCurrencyExchange//ram:ConversionRate";

            nameSpacePeriodeEscompte = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:ApplicableTradePaymentDiscountTerms//ram:BasisPeriodMeasure";
            nameSpaceMontantApplicationEscompte = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:ApplicableTradePaymentDiscountTerms//ram:BasisAmount";
            nameSpacePourcentageEscompte = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:ApplicableTradePaymentDiscountTerms//ram:CalculationPercent";
            nameSpaceMontantEscompte = "//rsm:CrossIndustryInvoice//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms//ram:ApplicableTradePaymentDiscountTerms//ram:ActualDiscountAmount";

            //Recupération des shema

            schemeVendeurID = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedLegalOrganization//ram:ID//@schemeID";
            schemeVendeurIDTva = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']//@schemeID";
            schemeAcheteurID = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedLegalOrganization//ram:ID//@schemeID";
            schemeAcheteurIDTva = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:SpecifiedTaxRegistration//ram:ID[@schemeID='VA']//@schemeID";

            // Each matching element becomes one Article in GetArticlesXML, in document order.
            nameSpaceDetailArticles = "//rsm:SupplyChainTradeTransaction//ram:IncludedSupplyChainTradeLineItem";

            //Recupération du routage et numero de facture, si un jour on y a besoin

            namespaceRoutageVendeur = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:URIUniversalCommunication//ram:URIID";
            // The @schemeID paths return the attribute value as text; the four routing values are
            // passed on only by InfoFactureXMLCDAR.
            namespaceSchemeRoutageVendeur = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:SellerTradeParty//ram:URIUniversalCommunication//ram:URIID//@schemeID";
            namespaceRoutageAcheteur = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:URIUniversalCommunication//ram:URIID";
            namespaceSchemeRoutageAcheteur = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerTradeParty//ram:URIUniversalCommunication//ram:URIID//@schemeID";
            namespaceNumeroBonCommande = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeAgreement//ram:BuyerOrderReferencedDocument//ram:IssuerAssignedID";
            namespaceFacturesLiees = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:InvoiceReferencedDocument//ram:IssuerAssignedID";
            // Read through SelectSingleNode and trimmed, so with several tax blocks only the first
            // block's code is kept.
            namespaceCodeRegimeTVA = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:ApplicableTradeTax//ram:DueDateTypeCode";
            namespaceLibellePaiement = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementPaymentMeans//ram:Information";
            namespaceMontantDu = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementHeaderMonetarySummation//ram:DuePayableAmount";
            // Unlike the leaf paths above, these two select whole container elements so
            // RecupererEcheancesFactureCII can iterate them and read children relative to each.
            namespaceConditionsPaiement = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradePaymentTerms";
            namespaceMoyensPaiement = "//rsm:SupplyChainTradeTransaction//ram:ApplicableHeaderTradeSettlement//ram:SpecifiedTradeSettlementPaymentMeans";
            // Note texts scanned by ContientUneMentionAutoFacturation for self-billing wording.
            namespaceNotesFacture = "//rsm:ExchangedDocument//ram:IncludedNote//ram:Content";
        }

        /// <summary>
        /// Registers the UBL prefixes and assigns the UBL XPaths. Paths read only in the CII branch
        /// of AnalyserFactureXML, such as currency, discount period, purchase order and payment
        /// terms, are not assigned here; every path read for both layouts is.
        /// </summary>
        private void chargerNamespaceFacturUBL(XmlNameTable nomTable)
        {
            namespaceFichierXml = new XmlNamespaceManager(nomTable);

            // Only these two prefixes are registered, and every UBL path below uses only cac and
            // cbc.
            namespaceFichierXml.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            namespaceFichierXml.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");

            //Recupération des namespace des infos

            namespaceTypeFacture = "//cbc:InvoiceTypeCode";
            namespaceDateEmission = "//cbc:IssueDate";
            namespaceNumFacture = "/*/cbc:ID";

            namespaceVendeurRS = "//cac:AccountingSupplierParty//cac:Party//cac:PartyName//cbc:Name";
            namespaceVendeurID = "//cac:AccountingSupplierParty//cac:Party//cac:PartyIdentification//cbc:ID";
            // The single slash requires CompanyID to be a direct child of PartyTaxScheme; unlike
            // CII, no scheme filter applies and AnalyserFactureXML keeps the value as read.
            namespaceVendeurIDTva = "//cac:AccountingSupplierParty//cac:Party//cac:PartyTaxScheme/cbc:CompanyID";

            namespaceAcheteurRS = "//cac:AccountingCustomerParty//cac:Party//cac:PartyName//cbc:Name";
            namespaceAcheteurID = "//cac:AccountingCustomerParty//cac:Party//cac:PartyIdentification//cbc:ID";
            namespaceAcheteurIDTva = "//cac:AccountingCustomerParty//cac:Party//cac:PartyTaxScheme/cbc:CompanyID";

            namespaceTotalMontantTTC = "//cac:LegalMonetaryTotal//cbc:TaxInclusiveAmount";
            namespaceTotalMontantHT = "//cac:LegalMonetaryTotal//cbc:TaxExclusiveAmount";
            // SelectSingleNode returns the first TaxAmount below any TaxTotal in document order;
            // the subtotal path below reads TaxAmount elements too, but as a list.
            namespaceTotalMontantTVA = "//cac:TaxTotal//cbc:TaxAmount";

            namespaceMontantsHT = "//cac:TaxTotal//cac:TaxSubtotal//cbc:TaxableAmount";
            namespaceMontantsTVA = "//cac:TaxTotal//cac:TaxSubtotal//cbc:TaxAmount";
            namespaceTauxTVA = "//cac:TaxTotal//cac:TaxSubtotal//cbc:Percent";

            namespaceDateEcheance = "//cbc:DueDate";

            nameSpaceTypePaiement = "//cac:PaymentMeans//cbc:PaymentMeansCode";

            //Recupération des namespace sur les articles

            nameSpaceLigneFact = "cbc:ID";
            // Relative to each cac:InvoiceLine node.
            nameSpaceLigneIdBonCommande = "cac:OrderLineReference//cbc:LineID";
            nameSpaceLigneNomArticle = "cac:Item//cbc:Name";
            nameSpaceLigneDescription = "cac:Item//cbc:Description";
            // For UBL the line price is the PriceAmount, while the CII path reads the line total
            // amount, so Article.Prix carries a different figure depending on the layout.
            nameSpaceLignePrix = "cac:Price//cbc:PriceAmount";
            nameSpaceLigneQuantite = "cbc:InvoicedQuantity";
            nameSpaceLigneUnite = "cbc:InvoicedQuantity//@unitCode";
            // For UBL the line TVA value comes from the line's tax amount, while the CII path
            // reads the rate percentage.
            nameSpaceLigneTva = "cac:TaxTotal//cbc:TaxAmount";
            nameSpaceLigneDateDebut = "cac:InvoicePeriod//cbc:StartDate";
            nameSpaceLigneDateFin = "cac:InvoicePeriod//cbc:EndDate";
            nameSpaceLigneCategTVA = "cac:Item//cac:ClassifiedTaxCategory//cbc:ID";

            nameSpaceAcheteurAdressePostal = "//cac:AccountingCustomerParty//cac:Party//cac:PostalAddress//cbc:StreetName";
            nameSpaceAcheteurCodePostal = "//cac:AccountingCustomerParty//cac:Party//cac:PostalAddress//cbc:PostalZone";
            nameSpaceAcheteurVille = "//cac:AccountingCustomerParty//cac:Party//cac:PostalAddress//cbc:CityName";

            nameSpaceVendeurAdressePostal = "//cac:AccountingSupplierParty//cac:Party//cac:PostalAddress//cbc:StreetName";
            nameSpaceVendeurCodePostal = "//cac:AccountingSupplierParty//cac:Party//cac:PostalAddress//cbc:PostalZone";
            nameSpaceVendeurVille = "//cac:AccountingSupplierParty//cac:Party//cac:PostalAddress//cbc:CityName";

            // Only the percentage and amount discount paths exist for UBL; both are read from the
            // first AllowanceCharge in the document.
            nameSpacePourcentageEscompte = "//cac:AllowanceCharge//cbc:MultiplierFactorNumeric";
            nameSpaceMontantEscompte = "//cac:AllowanceCharge//cbc:Amount";

            // Each cac:InvoiceLine becomes one Article.
            nameSpaceDetailArticles = "//cac:InvoiceLine";

            namespaceRoutageVendeur = "//cac:AccountingSupplierParty//cac:Party//cbc:EndpointID";
            namespaceSchemeRoutageVendeur = "//cac:AccountingSupplierParty//cac:Party//cbc:EndpointID//@schemeID";
            namespaceRoutageAcheteur = "//cac:AccountingCustomerParty//cac:Party//cbc:EndpointID";
            namespaceSchemeRoutageAcheteur = "//cac:AccountingCustomerParty//cac:Party//cbc:EndpointID//@schemeID";
            // Free-text payment label, trimmed and stored as libelleMethodePaiement.
            namespaceLibellePaiement = "//cac:PaymentMeans//cbc:InstructionNote";
        }
        /// <summary>
        /// Fonction qui prend en entrée le chemin vers la facture XML et qui charge le namespace en fonction de l'XML
        /// Ensuite analyse l'Xml pour remplir les infos dans le bon champ avec les namespaces adéquates
        /// </summary>
        /// <param name="cheminXMLFacture"></param>
        public bool AnalyserFactureXML(string cheminXMLFacture, BRIDATONatureFactureXML natureFacture)
        {
            // Returns true once the file is loaded and the fields filled, and false when the file
            // does not exist or when loading or any step not guarded by the Get helpers throws.
            // The layout paths must be loaded before any Get call, and the document-level payment
            // code and label must be read before RecupererEcheancesFactureCII, which falls back to
            // them.
            try
            {
                // These fields are reset first because some are assigned only in the CII branch;
                // without the reset, a UBL file analysed after a CII file would inherit its
                // purchase order, related invoices and payment schedule.
                autoFacturation = false;
                dateEmission = DateTime.MinValue;
                dateEcheance = DateTime.MinValue;
                numeroBonCommande = string.Empty;
                codeRegimeTVA = string.Empty;
                codeMethodePaiement = string.Empty;
                libelleMethodePaiement = string.Empty;
                numerosFacturesLiees = new List<string>();
                echeancesFactureXML = new List<MIRF.BRIDATOMirf.EcheanceFactureXML>();
                this.natureFacture = natureFacture;
                //On verifie la bonne existance de l'XML
                if (!System.IO.File.Exists(cheminXMLFacture))
                {
                    // This return happens before anything is loaded, so fields not reset above
                    // still hold the previous file's values and factureXml still points at the
                    // previous document.
                    return false;
                }
                factureXml = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // refers to.
                factureXml.XmlResolver = null;
                // A malformed or unreadable file throws here and is reported as false by the outer
                // catch.
                factureXml.Load(cheminXMLFacture);
                //on recupere ensuite le namespace en fonction de l'XML
                if (factureXml.DocumentElement.LocalName == "CrossIndustryInvoice")
                {
                    // The root's local name alone picks the layout, so any root other than
                    // CrossIndustryInvoice, including a non-invoice document, is read with the UBL
                    // paths, whose lookups then give empty strings and zeros.
                    chargerNamespaceXml(BRIDATOTypeXml.CII, factureXml.NameTable);
                }
                else
                {
                    chargerNamespaceXml(BRIDATOTypeXml.UBL, factureXml.NameTable);
                }

                //On recupere les infos de la facture xml en fonction de NameSpace
                numeroFacture = GetTexteXML(namespaceNumFacture);
                // GetIntXml yields 0 for a missing or non-numeric type code, which lands in the
                // default branch as Inconnu; InfoFactureXMLCDAR maps these enum values back to the
                // same codes.
                switch (GetIntXml(namespaceTypeFacture))
                {
                    case 380:
                        typeFacture = BRIDATOTypeFactureXML.FactureCommerciale;
                        break;
                    case 381:
                        typeFacture = BRIDATOTypeFactureXML.Avoir;
                        break;
                    case 384:
                        typeFacture = BRIDATOTypeFactureXML.FactureRectificative;
                        break;
                    case 389:
                        typeFacture = BRIDATOTypeFactureXML.FactureAutofacturation;
                        break;
                    case 261:
                        typeFacture = BRIDATOTypeFactureXML.AvoirAutofacturation;
                        break;
                    case 386:
                        typeFacture = BRIDATOTypeFactureXML.FactureAcompte;
                        break;
                    default:
                        typeFacture = BRIDATOTypeFactureXML.Inconnu;
                        break;
                }

                // The raw code is kept as text alongside the mapped enum and becomes
                // CodeMethodePaiement in infosFactureXML.
                codeMethodePaiement = GetTexteXML(nameSpaceTypePaiement).Trim();
                libelleMethodePaiement = GetTexteXML(namespaceLibellePaiement).Trim();

                // The same code is parsed again as an integer: text such as 58 maps to Virement,
                // while a missing or non-numeric code gives 0 and maps to Inconnu.
                switch (GetIntXml(nameSpaceTypePaiement))
                {
                    //10	10	Espèces	Moyen de paiement en numéraire.
                    case 10:
                        typePaiement = BRIDATOTypePaiement.Especes;
                        break;
                    //20	20	Chèque	Moyen de paiement par chèque.
                    case 20:
                        typePaiement = BRIDATOTypePaiement.Cheque;
                        break;
                    //30	30	Virement	Moyen de paiement par virement.
                    case 30:
                    //58	58	Virement SEPA
                    case 58:
                        typePaiement = BRIDATOTypePaiement.Virement;
                        break;
                    //48	48	Carte bancaire	Moyen de paiement par carte bancaire.
                    case 48:
                        typePaiement = BRIDATOTypePaiement.CarteBancaire;
                        break;
                    //49	49	Prélèvement	Moyen de paiement par prélèvement.
                    //59	59	Prélèvement SEPA
                    case 49:
                    case 59:
                        typePaiement = BRIDATOTypePaiement.Prelevement;
                        break;
                    default:
                        typePaiement = BRIDATOTypePaiement.Inconnu;
                        break;
                }

                //Vendeur et acheteur RS
                vendeurRaisonSociale = GetTexteXML(namespaceVendeurRS);
                vendeurAdressePostal = GetTexteXML(nameSpaceVendeurAdressePostal);
                vendeurCodePostal = GetTexteXML(nameSpaceVendeurCodePostal);
                vendeurVille = GetTexteXML(nameSpaceVendeurVille);

                acheteurRaisonSociale = GetTexteXML(namespaceAcheteurRS);
                acheteurAdressePostal = GetTexteXML(nameSpaceAcheteurAdressePostal);
                acheteurCodePostal = GetTexteXML(nameSpaceAcheteurCodePostal);
                acheteurVille = GetTexteXML(nameSpaceAcheteurVille);

                //Infos Tax exchange
                codeDeviseSource = "";
                // Values that only the CII branch reads are cleared first, so a UBL file reports
                // empty currencies and zero for them; the two discount values read later for both
                // layouts are overwritten in any case.
                codeDeviseCible = "";
                tauxConversionDevise = 0;
                montantEcheance = 0;
                montantApplicationEscompte = 0;
                pourcentageEscompte = 0;
                montantEscompte = 0;
                periodeEscompte = 0;

                // Routing endpoints and their schemeID attributes are read for both layouts and
                // are used only by InfoFactureXMLCDAR.
                routageVendeur = GetTexteXML(namespaceRoutageVendeur);
                schemeRoutageVendeur = GetTexteXML(namespaceSchemeRoutageVendeur);
                routageAcheteur = GetTexteXML(namespaceRoutageAcheteur);
                schemeRoutageAcheteur = GetTexteXML(namespaceSchemeRoutageAcheteur);

                // The branches differ in date handling and identifier checks; the tax amounts,
                // totals, discounts and lines read after this if/else use whichever layout's paths
                // were loaded.
                if (typeXMLEnCours == BRIDATOTypeXml.CII)
                {
                    // The date is parsed only when its format attribute is exactly 102, and that
                    // format is paired with yyyyMMdd parsing. Otherwise dateEmission stays at
                    // DateTime.MinValue.
                    if (GetIntXml(namespaceDateEmission + "//@format") == FORMAT_DATE_VALIDE)
                    {
                        try
                        {
                            string emission = GetTexteXML(namespaceDateEmission);
                            if (!emission.Equals(""))
                            {
                                dateEmission = BRIDATODate.DateChaineVersDateTime(emission.Trim(), BRIDATODate.Format.FORMATAAAAMMJJ);
                            }
                        }
                        catch
                        {
                            dateEmission = DateTime.MinValue;
                        }
                    }

                    // The due date read here is provisional, as the first payment schedule entry
                    // replaces it further down when one exists.
                    if (GetIntXml(namespaceDateEcheance + "//@format") == FORMAT_DATE_VALIDE)
                    {
                        try
                        {
                            string echeance = GetTexteXML(namespaceDateEcheance);
                            if (!echeance.Equals(""))
                            {
                                dateEcheance = BRIDATODate.DateChaineVersDateTime(echeance.Trim(), BRIDATODate.Format.FORMATAAAAMMJJ);
                            }
                        }
                        catch
                        {
                            dateEcheance = DateTime.MinValue;
                        }
                    }

                    //Emetteur et recepteur id Tva
                    if (GetTexteXML(schemeVendeurID).Equals(FORMAT_SCHEMA_ID_TIERS))
                    {
                        // An identifier is kept only when its schemeID equals the expected
                        // constant exactly; otherwise it is cleared, which makes infosFactureXML
                        // fall back to the VAT number for the SIREN and SIRET.
                        vendeurID = GetTexteXML(namespaceVendeurID);
                    }
                    else
                    {
                        vendeurID = "";
                    }
                    // The VAT scheme is checked twice, by the path predicate and by this
                    // comparison; a missing node gives an empty scheme and therefore an empty VAT
                    // number.
                    if (GetTexteXML(schemeVendeurIDTva).Equals(FORMAT_SCHEMA_ID_TVA))
                    {
                        vendeurIDTva = GetTexteXML(namespaceVendeurIDTva);
                    }
                    else
                    {
                        vendeurIDTva = "";
                    }

                    if (GetTexteXML(schemeAcheteurID).Equals(FORMAT_SCHEMA_ID_TIERS))
                    {
                        acheteurID = GetTexteXML(namespaceAcheteurID);
                    }
                    else
                    {
                        acheteurID = "";
                    }
                    if (GetTexteXML(schemeAcheteurIDTva).Equals(FORMAT_SCHEMA_ID_TVA))
                    {
                        acheteurIDTva = GetTexteXML(namespaceAcheteurIDTva);
                    }
                    else
                    {
                        acheteurIDTva = "";
                    }

                    //Recuperation CodeDevices et Taux de conversions
                    codeDeviseCible = GetTexteXML(nameSpaceDeviseCible);
                    // The conversion rate is parsed with en-US rules, so 1.0850 gives 1.085; a
                    // missing or unparsable rate gives 0.
                    codeDeviseSource = GetTexteXML(nameSpaceDeviseSource);
                    tauxConversionDevise = GetDoubleXml(nameSpaceDeviseConversion);

                    // The partial payment amount read here is provisional, replaced below by the
                    // first schedule entry's amount when one exists.
                    montantEcheance = GetDoubleXml(nameSpaceMontantEcheance);
                    periodeEscompte = GetIntXml(nameSpacePeriodeEscompte);
                    montantApplicationEscompte = GetDoubleXml(nameSpaceMontantApplicationEscompte);
                    numeroBonCommande = GetTexteXML(namespaceNumeroBonCommande).Trim();
                    // Related invoice numbers are gathered from every matching element, trimmed,
                    // and deduplicated without regard to case.
                    numerosFacturesLiees = GetListeTextesXML(namespaceFacturesLiees);
                    codeRegimeTVA = GetTexteXML(namespaceCodeRegimeTVA).Trim();
                    // Self-billing is set by either of the two self-billing types or by a note
                    // mentioning it; the note scan runs only when the type has not already
                    // decided, because || stops at the first true operand.
                    autoFacturation = typeFacture == BRIDATOTypeFactureXML.FactureAutofacturation
                        || typeFacture == BRIDATOTypeFactureXML.AvoirAutofacturation
                        || ContientUneMentionAutoFacturation();
                    // Runs after codeMethodePaiement and libelleMethodePaiement are set, since
                    // each entry falls back to them.
                    echeancesFactureXML = RecupererEcheancesFactureCII();
                    if (echeancesFactureXML.Count > 0)
                    {
                        // The first entry in document order overrides the single due date and
                        // amount read above; with two dated terms, the date and amount of the
                        // first one are reported.
                        MIRF.BRIDATOMirf.EcheanceFactureXML premiereEcheance = echeancesFactureXML[0];
                        dateEcheance = premiereEcheance.DateEcheance;
                        montantEcheance = premiereEcheance.Montant;
                    }
                }
                else
                {
                    // UBL dates have no format attribute; the text goes to DateTime.Parse under
                    // the current culture, and a parse failure leaves DateTime.MinValue.
                    try
                    {
                        string emission = GetTexteXML(namespaceDateEmission);
                        if (!emission.Equals(""))
                        {
                            dateEmission = DateTime.Parse(emission);
                        }
                    }
                    catch
                    {
                        dateEmission = DateTime.MinValue;
                    }
                    try
                    {
                        string echeance = GetTexteXML(namespaceDateEcheance);
                        if (!echeance.Equals(""))
                        {
                            dateEcheance = DateTime.Parse(echeance);
                        }
                    }
                    catch
                    {
                        dateEcheance = DateTime.MinValue;
                    }
                    //Emetteur et recepteur id Tva
                    vendeurID = GetTexteXML(namespaceVendeurID);
                    // As with the seller ID just above, UBL identifiers and VAT numbers are kept
                    // as read, with no scheme check.
                    vendeurIDTva = GetTexteXML(namespaceVendeurIDTva);

                    acheteurID = GetTexteXML(namespaceAcheteurID);
                    acheteurIDTva = GetTexteXML(namespaceAcheteurIDTva);
                }

                //Recupération des montants des TVA
                montantsHT = GetArrayDecimalXML(namespaceMontantsHT);
                // Each list is null if one of its values fails to parse and empty when no element
                // matches; infosFactureXML handles both cases by falling back to the totals.
                montantsTVA = GetArrayDecimalXML(namespaceMontantsTVA);
                tauxTVA = GetArrayDecimalXML(namespaceTauxTVA);

                // Totals parse with en-US rules, so 1200.50 gives 1200.50m; a missing total gives
                // 0.
                totalMontantHT = GetDecimalXml(namespaceTotalMontantHT);
                totalMontantTVA = GetDecimalXml(namespaceTotalMontantTVA);
                totalMontantTTC = GetDecimalXml(namespaceTotalMontantTTC);

                // Read for both layouts; for UBL these come from the first AllowanceCharge in the
                // document.
                pourcentageEscompte = GetDoubleXml(nameSpacePourcentageEscompte);
                montantEscompte = GetDoubleXml(nameSpaceMontantEscompte);

                // A null list here means GetArticlesXML hit an exception; the invoice is still
                // reported as analysed.
                listeArticle = GetArticlesXML(nameSpaceDetailArticles);

                return true;
            }
            catch
            {
                // An exception not absorbed by the Get helpers, for example from Load, ends the
                // analysis with false and leaves the fields partly updated.
                return false;
            }
        }

        /// <summary>
        /// Fonction qui retourne le nom et le numéro de SIREN ou de siret
        /// </summary>
        /// <returns>Le nom et le SIREN ou le SIRET du tiers</returns>
        public Facture infosFactureXML()
        {
            // Builds the output from fields set by the last AnalyserFactureXML call. HT has four
            // slots; only those filled by the loops below are non-null, so at most the first four
            // tax rates are reported.
            Facture infosFacture = new Facture()
            {
                Montant = new MontantFacture
                {
                    TTC = new MIRF.BRIDATOMirf.Montant(),
                    HT = new MIRF.BRIDATOMirf.MontantHT[4]
                },
                Piece = new positionMot(),
                date = new positionMotDate(),
                Sirens = new positionMot[1] { new positionMot() },
                Sirets = new positionMot[1] { new positionMot() },
                TVAIntracomms = new positionMot[1] { new positionMot() },
                Telephones = new positionMot[1] { new positionMot() },
                tiers = new Tiers()
            };

            // Plain and self-billing credit notes both count as credit notes.
            infosFacture.bavoir = (typeFacture == BRIDATOTypeFactureXML.Avoir)
                || (typeFacture == BRIDATOTypeFactureXML.AvoirAutofacturation);
            infosFacture.typeFacture = typeFacture.ToString();
            infosFacture.Piece.text = numeroFacture;
            infosFacture.date.value = dateEmission;
            // A missing due date is still DateTime.MinValue here and is passed to
            // DateTimeVersDateChaine as it stands.
            infosFacture.DateEcheance = BRIDATODate.DateTimeVersDateChaine(dateEcheance, BRIDATODate.Format.FORMATAAAAMMJJ);
            infosFacture.MontantEcheance = montantEcheance;
            infosFacture.ListArticle = listeArticle;
            infosFacture.NumeroBonCommande = numeroBonCommande;
            // The ?? guards cover an instance read before any analysis, when these lists were
            // never created.
            infosFacture.NumerosFacturesLiees = numerosFacturesLiees ?? new List<string>();
            infosFacture.CodeRegimeTVA = codeRegimeTVA;
            infosFacture.AutoFacturation = autoFacturation;
            infosFacture.CodeMethodePaiement = codeMethodePaiement;
            infosFacture.LibelleMethodePaiement = libelleMethodePaiement;
            infosFacture.EcheancesXML = echeancesFactureXML ?? new List<MIRF.BRIDATOMirf.EcheanceFactureXML>();

            // For a purchase the seller is the counterparty; for any other nature the buyer is.
            if (natureFacture == BRIDATONatureFactureXML.Achat)
            {
                if (!string.IsNullOrEmpty(vendeurID))
                {
                    // The first nine characters become the SIREN, and a 14-character ID is also
                    // the SIRET: 12345678900012 gives 123456789 and the full value. A
                    // nine-character ID fills only the SIREN and leaves the SIRET text untouched.
                    infosFacture.Sirens[0].text = vendeurID.Substring(0, Math.Min(9, vendeurID.Length));

                    if (vendeurID.Length == 14)
                    {
                        infosFacture.Sirets[0].text = vendeurID;
                    }
                }
                else if (vendeurIDTva.Length > 4 && vendeurIDTva.StartsWith("FR"))
                {
                    // Without an ID, a VAT number starting with FR is used by skipping its first
                    // four characters: FRXX123456789 gives 123456789 for both SIREN and SIRET,
                    // since Substring(4) keeps everything after those four.
                    infosFacture.Sirens[0].text = vendeurIDTva.Substring(4, Math.Min(9, vendeurIDTva.Length - 4));
                    infosFacture.Sirets[0].text = vendeurIDTva.Substring(4);           
                }

                infosFacture.TVAIntracomms[0].text = vendeurIDTva;
                // The account code is the party name prefixed with F for a purchase, and with C in
                // the other branch.
                infosFacture.tiers.compte = "F" + vendeurRaisonSociale;
                infosFacture.tiers.libelle = vendeurRaisonSociale;
                infosFacture.tiers.siren = infosFacture.Sirens[0].text;
                infosFacture.tiers.siret = infosFacture.Sirets[0].text;
                infosFacture.tiers.tvaIntracomm = vendeurIDTva;
                infosFacture.tiers.AdressePostal = vendeurAdressePostal;
                infosFacture.tiers.CodePostal = vendeurCodePostal;
                infosFacture.tiers.Ville = vendeurVille;
            }
            else
            {
                if (!string.IsNullOrEmpty(acheteurID))
                {
                    infosFacture.Sirens[0].text = acheteurID.Substring(0, Math.Min(9, acheteurID.Length));

                    if (acheteurID.Length == 14)
                    {
                        infosFacture.Sirets[0].text = acheteurID;
                    }
                }
                else if (acheteurIDTva.Length > 4 && acheteurIDTva.StartsWith("FR"))
                {
                    infosFacture.Sirens[0].text = acheteurIDTva.Substring(4, Math.Min(9, acheteurIDTva.Length - 4));
                    infosFacture.Sirets[0].text = acheteurIDTva.Substring(4);
                }

                infosFacture.TVAIntracomms[0].text = acheteurIDTva;
                infosFacture.tiers.compte = "C" + acheteurRaisonSociale;
                infosFacture.tiers.libelle = acheteurRaisonSociale;
                infosFacture.tiers.siren = infosFacture.Sirens[0].text;
                infosFacture.tiers.siret = infosFacture.Sirets[0].text;
                infosFacture.tiers.tvaIntracomm = acheteurIDTva;
                infosFacture.tiers.AdressePostal = acheteurAdressePostal;
                infosFacture.tiers.CodePostal = acheteurCodePostal;
                infosFacture.tiers.Ville = acheteurVille;
            }
            // Amounts are stored as integer hundredths. Convert.ToInt32 rounds the decimal to the
            // nearest integer, so 10.006 gives 1001, while the (int) casts below truncate, so
            // 10.006 gives 1000; a value beyond the int range throws in both cases.
            infosFacture.Montant.TTC.value = Convert.ToInt32(totalMontantTTC * 100);

            if (montantsHT == null || montantsHT.Count == 0)
            {
                // With no per-rate bases, slot 0 receives the total excluding tax, so HT[0] is
                // non-null after this if/else in every case, which the TVA and rate blocks below
                // rely on.
                infosFacture.Montant.HT[0] = new MIRF.BRIDATOMirf.MontantHT();
                infosFacture.Montant.HT[0].HT = new MIRF.BRIDATOMirf.Montant();
                infosFacture.Montant.HT[0].HT.position = new positionMot();
                infosFacture.Montant.HT[0].HT.position.text = Convert.ToString((int)(totalMontantHT * 100));
                infosFacture.Montant.HT[0].HT.value = (int)(totalMontantHT * 100);
            }
            else
            {
                // Bases beyond the fourth are dropped: with five bases, only the first four are
                // copied, in document order.
                for (int i = 0; i < montantsHT.Count && i < 4; i++)
                {
                    infosFacture.Montant.HT[i] = new MIRF.BRIDATOMirf.MontantHT();
                    infosFacture.Montant.HT[i].HT = new MIRF.BRIDATOMirf.Montant();
                    infosFacture.Montant.HT[i].HT.position = new positionMot();
                    // The position text holds the same hundredths as the value, for example 150.25
                    // gives 15025.
                    infosFacture.Montant.HT[i].HT.position.text = Convert.ToString((int)(montantsHT[i] * 100));
                    infosFacture.Montant.HT[i].HT.value = (int)(montantsHT[i] * 100);
                }
            }
            
            if (montantsTVA == null || montantsTVA.Count == 0)
            {
                // HT[0] already exists from the block above, so only its TVA part is created here,
                // from the total tax amount.
                infosFacture.Montant.HT[0].TVA = new MIRF.BRIDATOMirf.Montant();
                infosFacture.Montant.HT[0].TVA.position = new positionMot();
                infosFacture.Montant.HT[0].TVA.position.text = Convert.ToString((int)(totalMontantTVA * 100));
                infosFacture.Montant.HT[0].TVA.value = (int)(totalMontantTVA * 100);
            }
            else
            {
                for (int i = 0; i < montantsTVA.Count && i < 4; i++)
                {
                    // This writes into the HT[i] objects created by the HT block above, and
                    // creates those that it did not.
                    infosFacture.Montant.HT[i] = infosFacture.Montant.HT[i] ?? new MIRF.BRIDATOMirf.MontantHT();
                    infosFacture.Montant.HT[i].TVA = new MIRF.BRIDATOMirf.Montant();
                    infosFacture.Montant.HT[i].TVA.position = new positionMot();
                    infosFacture.Montant.HT[i].TVA.position.text = Convert.ToString((int)(montantsTVA[i] * 100));
                    infosFacture.Montant.HT[i].TVA.value = (int)(montantsTVA[i] * 100);
                }
            }
            
            if (tauxTVA == null || tauxTVA.Count == 0)
            {
                // The fallback rate is kept in hundredths of a percent, the same unit as the
                // per-rate branch. With a tax of 20 on a base of 100, this gives 0.2 × 10000 =
                // 2000, the same as 20.00 × 100 below. A zero total excluding tax gives a rate of 0.
                infosFacture.Montant.HT[0].taux = totalMontantHT == 0 ? 0 : Convert.ToInt32((totalMontantTVA / totalMontantHT) * 10000);
            }
            else
            {
                for (int i = 0; i < tauxTVA.Count && i < 4; i++)
                {
                    infosFacture.Montant.HT[i] = infosFacture.Montant.HT[i] ?? new MIRF.BRIDATOMirf.MontantHT();
                    // Each rate percent is stored in hundredths: 19.6 gives 1960 and 5.5 gives
                    // 550.
                    infosFacture.Montant.HT[i].taux = Convert.ToInt32(tauxTVA[i] * 100);
                }
            }
            // The enum name, such as Virement or Inconnu, is passed as text; the raw code travels
            // separately in CodeMethodePaiement.
            infosFacture.MethodePaiement = typePaiement.ToString();
            infosFacture.CodeDeviseCible = codeDeviseCible;
            infosFacture.CodeDeviseSource = codeDeviseSource;
            infosFacture.TauxConversion = tauxConversionDevise;
            infosFacture.PeriodeEscompte = periodeEscompte;
            infosFacture.PourcentageEscompte = pourcentageEscompte;
            infosFacture.MontantApplicationEscompte = montantApplicationEscompte;
            infosFacture.MontantEscompte = montantEscompte;
            return infosFacture;
        }

        /// <summary>
        /// Builds the raw CDAR data from the same fields as infosFactureXML, so AnalyserFactureXML
        /// must have run first; seller and buyer identifiers are passed as read, without the SIREN
        /// and SIRET derivation done there.
        /// </summary>
        public MIRF.BRIDATOMirf.InfosBrutesCdar InfoFactureXMLCDAR()
        {
            string codeTypeFacture;

            // Turns the type back into its numeric code, the inverse of the mapping in
            // AnalyserFactureXML.
            switch (typeFacture)
            {
                case BRIDATOTypeFactureXML.FactureCommerciale:
                    codeTypeFacture = "380";
                    break;
                case BRIDATOTypeFactureXML.Avoir:
                    codeTypeFacture = "381";
                    break;
                case BRIDATOTypeFactureXML.FactureRectificative:
                    codeTypeFacture = "384";
                    break;
                case BRIDATOTypeFactureXML.FactureAutofacturation:
                    codeTypeFacture = "389";
                    break;
                case BRIDATOTypeFactureXML.AvoirAutofacturation:
                    codeTypeFacture = "261";
                    break;
                case BRIDATOTypeFactureXML.FactureAcompte:
                    codeTypeFacture = "386";
                    break;
                default:
                    // Inconnu, and any other value, is reported as 380, the code that
                    // AnalyserFactureXML maps to FactureCommerciale.
                    codeTypeFacture = "380";
                    break;
            }

            // Only the first tax rate is passed, or 0 when the rate list is null or empty.
            return new MIRF.BRIDATOMirf.InfosBrutesCdar
            {
                NumeroFacture = numeroFacture,
                DateEmission = dateEmission,
                VendeurRaisonSociale = vendeurRaisonSociale,
                AcheteurRaisonSociale = acheteurRaisonSociale,
                SiretVendeur = vendeurID,
                SiretAcheteur = acheteurID,
                MontantTtc = totalMontantTTC,
                TotalTva = totalMontantTVA,
                TauxTva = tauxTVA?.Count > 0 ? tauxTVA[0] : 0m,
                CodeTypeFacture = codeTypeFacture,
                RoutageVendeur = routageVendeur,
                RoutageAcheteur = routageAcheteur,
                SchemeRoutageVendeur = schemeRoutageVendeur,
                SchemeRoutageAcheteur = schemeRoutageAcheteur
            };
        }

        /// <summary>
        /// Permet de recuperer une liste de texte en fonction d'un namespace precis
        /// </summary>
        /// <param name="pathXML">Le namespace</param>
        /// <returns>Collection de texte liee au nameSpace incrit</returns>
        private List<string> GetListeTextesXML(string pathXML)
        {
            // Collects the trimmed text of every matching node, skipping blanks and values already
            // seen. The set compares without regard to case, so F-001 followed by f-001 keeps only
            // F-001, and the order of first appearance is kept. An exception stops the walk and
            // returns what was gathered so far.
            List<string> valeurs = new List<string>();
            HashSet<string> valeursDejaAjoutees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (XmlNode item in factureXml.DocumentElement.SelectNodes(pathXML, namespaceFichierXml))
                {
                    string valeur = item.InnerText?.Trim();
                    if (!string.IsNullOrWhiteSpace(valeur) && valeursDejaAjoutees.Add(valeur))
                    {
                        valeurs.Add(valeur);
                    }
                }
            }
            catch
            {
            }

            return valeurs;
        }

        /// <summary>
        /// Builds one schedule entry per CII payment terms block that has a valid due date. Blocks
        /// without the expected format attribute, with empty text or with an unparsable date are
        /// skipped, and an exception stops the walk and returns the entries collected so far.
        /// </summary>
        private List<MIRF.BRIDATOMirf.EcheanceFactureXML> RecupererEcheancesFactureCII()
        {
            List<MIRF.BRIDATOMirf.EcheanceFactureXML> echeances = new List<MIRF.BRIDATOMirf.EcheanceFactureXML>();

            try
            {
                // Terms and payment means are fetched separately and paired by position below.
                XmlNodeList conditionsPaiement = factureXml.DocumentElement.SelectNodes(namespaceConditionsPaiement, namespaceFichierXml);
                XmlNodeList moyensPaiement = factureXml.DocumentElement.SelectNodes(namespaceMoyensPaiement, namespaceFichierXml);

                for (int indexEcheance = 0; indexEcheance < conditionsPaiement.Count; indexEcheance++)
                {
                    XmlNode condition = conditionsPaiement[indexEcheance];
                    // Paths here are relative to the current terms block, so each block is read on
                    // its own.
                    if (GetIntXml("ram:DueDateDateTime//udt:DateTimeString//@format", condition) != FORMAT_DATE_VALIDE)
                    {
                        continue;
                    }

                    // Trimmed before parsing; text made only of white space is skipped.
                    string dateEcheanceTexte = GetTexteXML("ram:DueDateDateTime//udt:DateTimeString", condition).Trim();
                    if (string.IsNullOrWhiteSpace(dateEcheanceTexte))
                    {
                        continue;
                    }

                    DateTime dateEcheanceItem;
                    try
                    {
                        dateEcheanceItem = BRIDATODate.DateChaineVersDateTime(dateEcheanceTexte, BRIDATODate.Format.FORMATAAAAMMJJ);
                    }
                    catch
                    {
                        continue;
                    }

                    double montantEcheanceItem;
                    // The partial amount is used whenever its text is non-blank; if that text does
                    // not parse, GetDoubleXml still gives the entry 0.
                    if (!string.IsNullOrWhiteSpace(GetTexteXML("ram:PartialPaymentAmount", condition)))
                    {
                        montantEcheanceItem = GetDoubleXml("ram:PartialPaymentAmount", condition);
                    }
                    else
                    {
                        // A block without a partial amount gets the whole due payable amount only
                        // when it is the only block; with two or more blocks it gets 0.
                        montantEcheanceItem = conditionsPaiement.Count == 1 ? GetDoubleXml(namespaceMontantDu) : 0d;
                    }

                    XmlNode paiement = null;
                    if (moyensPaiement != null && moyensPaiement.Count > 0)
                    {
                        // Payment means pair with terms by index when both counts match; otherwise
                        // every term uses the first means, so three terms and one means all take
                        // that one.
                        paiement = moyensPaiement.Count == conditionsPaiement.Count ? moyensPaiement[indexEcheance] : moyensPaiement[0];
                    }

                    // Without any payment means block, the document-level code and label read
                    // earlier are used.
                    string codeMethodePaiementEcheance = paiement == null
                        ? codeMethodePaiement
                        : GetTexteXML("ram:TypeCode", paiement).Trim();
                    string libelleMethodePaiementEcheance = paiement == null
                        ? libelleMethodePaiement
                        : GetTexteXML("ram:Information", paiement).Trim();

                    // A blank code or label inside a means block also falls back to the
                    // document-level values.
                    echeances.Add(new MIRF.BRIDATOMirf.EcheanceFactureXML
                    {
                        DateEcheance = dateEcheanceItem,
                        Montant = montantEcheanceItem,
                        CodeMethodePaiement = string.IsNullOrWhiteSpace(codeMethodePaiementEcheance)
                            ? codeMethodePaiement
                            : codeMethodePaiementEcheance,
                        LibelleMethodePaiement = string.IsNullOrWhiteSpace(libelleMethodePaiementEcheance)
                            ? libelleMethodePaiement
                            : libelleMethodePaiementEcheance
                    });
                }
            }
            catch
            {
            }

            return echeances;
        }

        /// <summary>
        /// Returns true at the first note containing one of the four phrases, compared without
        /// regard to case; returns false when none matches or the lookup throws.
        /// </summary>
        private bool ContientUneMentionAutoFacturation()
        {
            try
            {
                foreach (XmlNode note in factureXml.DocumentElement.SelectNodes(namespaceNotesFacture, namespaceFichierXml))
                {
                    if (Contient(note.InnerText, "auto-facturation")
                        || Contient(note.InnerText, "autofacturation")
                        || Contient(note.InnerText, "self-billing")
                        || Contient(note.InnerText, "self billing"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Blank or null text never matches; otherwise this is an ordinal, case-insensitive
        /// substring search, so AUTOFACTURATION matches autofacturation.
        /// </summary>
        private static bool Contient(string texte, string valeur)
        {
            return !string.IsNullOrWhiteSpace(texte)
                && texte.IndexOf(valeur, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Permet de recuperer un texte en fonction d'un namespace precis
        /// </summary>
        /// <param name="pathXML">Le namespace</param>
        /// <param name="nodeEnCours">node sur lequel on effectue la recherche</param>
        /// <returns>Texte lié au NameSpace incrit</returns>
        private string GetTexteXML(string pathXML, XmlNode nodeEnCours = null)
        {
            // Evaluates the path from nodeEnCours when it is given, otherwise from the root
            // element, and returns the first match's InnerText. A missing node or an XPath error
            // gives an empty string, so callers can Trim or compare the result without a null
            // check.
            try
            {
                XmlNode node;

                if (nodeEnCours != null)
                {
                    node = nodeEnCours.SelectSingleNode(pathXML, namespaceFichierXml);
                }
                else
                {
                    node = factureXml.DocumentElement.SelectSingleNode(pathXML, namespaceFichierXml);
                }

                if (node == null)
                {
                    return "";
                }
                else
                {
                    // InnerText joins the text of all descendants, so for an element with children
                    // the result is their concatenated text.
                    return node.InnerText;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds one Article per matching line-item node, resolving each field relative to that
        /// node. The field helpers absorb their own errors, so a malformed value gives an empty
        /// string or 0 for that field only; an exception outside them makes the whole method return
        /// null.
        /// </summary>
        private List<MIRF.BRIDATOMirf.Article> GetArticlesXML(string pathXML)
        {
            try
            {
                List<MIRF.BRIDATOMirf.Article> liste = new List<MIRF.BRIDATOMirf.Article>();

                foreach (XmlNode item in factureXml.DocumentElement.SelectNodes(pathXML, namespaceFichierXml))
                {
                    MIRF.BRIDATOMirf.Article article = new MIRF.BRIDATOMirf.Article();

                    article.LigneFact = GetTexteXML(nameSpaceLigneFact, item);
                    article.LigneBC = GetTexteXML(nameSpaceLigneIdBonCommande, item);
                    article.Nom = GetTexteXML(nameSpaceLigneNomArticle, item);
                    article.Description = GetTexteXML(nameSpaceLigneDescription, item);
                    // Prix, Quantite and TVA use en-US parsing and become 0 when missing or
                    // unparsable.
                    article.Prix = GetDoubleXml(nameSpaceLignePrix, item);
                    article.Quantite = GetDoubleXml(nameSpaceLigneQuantite, item);
                    article.Unite = GetTexteXML(nameSpaceLigneUnite, item);
                    article.TVA = GetDoubleXml(nameSpaceLigneTva, item);

                    //Recuperations des dates
                    if (typeXMLEnCours == BRIDATOTypeXml.CII)
                    {
                        // CII line dates follow the same format-attribute rule as the header
                        // dates; without that attribute the line keeps no date.
                        if (GetIntXml(nameSpaceLigneDateDebut + "//@format", item) == FORMAT_DATE_VALIDE)
                        {
                            string dateDebut = GetTexteXML(nameSpaceLigneDateDebut, item);
                            if (!dateDebut.Equals(""))
                            {
                                // CII line dates are parsed and formatted again as yyyyMMdd. A
                                // malformed date is left empty and the line is kept.
                                try
                                {
                                    article.DateDebut = BRIDATODate.DateTimeVersDateChaine(BRIDATODate.DateChaineVersDateTime(dateDebut,
                                                        BRIDATODate.Format.FORMATAAAAMMJJ), BRIDATODate.Format.FORMATAAAAMMJJ);
                                }
                                catch
                                {
                                }
                            }
                        }

                        if (GetIntXml(nameSpaceLigneDateFin + "//@format", item) == FORMAT_DATE_VALIDE)
                        {
                            string dateFin = GetTexteXML(nameSpaceLigneDateFin, item);
                            if (!dateFin.Equals(""))
                            {
                                try
                                {
                                    article.DateFin = BRIDATODate.DateTimeVersDateChaine(BRIDATODate.DateChaineVersDateTime(dateFin,
                                                        BRIDATODate.Format.FORMATAAAAMMJJ), BRIDATODate.Format.FORMATAAAAMMJJ);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        // UBL line dates are copied as raw text, with no parsing or reformatting.
                        string dateDebut = GetTexteXML(nameSpaceLigneDateDebut, item);
                        if (!string.IsNullOrEmpty(dateDebut))
                        {
                            article.DateDebut = dateDebut;
                        }

                        string dateFin = GetTexteXML(nameSpaceLigneDateFin, item);
                        if (!string.IsNullOrEmpty(dateFin))
                        {
                            article.DateFin = dateFin;
                        }
                    }

                    // The category code is matched exactly, with no trimming or case folding, so "
                    // S" or "s" becomes Inconnu; the stored value is the enum name as text.
                    switch (GetTexteXML(nameSpaceLigneCategTVA, item))
                    {
                        case "S":
                            article.CategTva = BRIDATOCategorieTVA.TauxTvaStandard.ToString();
                            break;
                        case "E":
                            article.CategTva = BRIDATOCategorieTVA.Exempte.ToString();
                            break;
                        case "AE":
                            article.CategTva = BRIDATOCategorieTVA.AutoliquidationTVA.ToString();
                            break;
                        case "K":
                            article.CategTva = BRIDATOCategorieTVA.AutoliquidationIntraCommu.ToString();
                            break;
                        default:
                            article.CategTva = BRIDATOCategorieTVA.Inconnu.ToString();
                            break;
                    }

                    liste.Add(article);
                }

                return liste;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Permet de recuperer un entier en fonction d'un namespace precis
        /// </summary>
        /// <param name="pathXML">Le namespace</param>
        /// <param name="nodeEnCours">node sur lequel on effectue la recherche</param>
        /// <returns>Entier lié au NameSpace incrit</returns>
        private int GetIntXml(string pathXML, XmlNode nodeEnCours = null)
        {
            // Returns the first match parsed as an int under the current culture, or 0 when the
            // node is missing, the text is not an integer or the path fails; 380 gives 380 and
            // 38.0 gives 0. Callers cannot tell a real 0 from a missing value.
            try
            {
                XmlNode element;
                if (nodeEnCours != null)
                {
                    element = nodeEnCours.SelectSingleNode(pathXML, namespaceFichierXml);
                }
                else
                {
                    element = factureXml.DocumentElement.SelectSingleNode(pathXML, namespaceFichierXml);
                }

                if (element == null)
                {
                    return 0;
                }
                else
                {
                    // int.Parse accepts surrounding white space, so " 10 " gives 10.
                    return int.Parse(element.InnerText);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same lookup as GetIntXml but parsed as a decimal with en-US rules, so a dot is the
        /// decimal separator and 99.90 gives 99.90m; missing or unparsable text gives 0.
        /// </summary>
        private decimal GetDecimalXml(string pathXML, XmlNode nodeEnCours = null)
        {
            try
            {
                XmlNode element;
                if (nodeEnCours != null)
                {
                    element = nodeEnCours.SelectSingleNode(pathXML, namespaceFichierXml);
                }
                else
                {
                    element = factureXml.DocumentElement.SelectSingleNode(pathXML, namespaceFichierXml);
                }

                if (element == null)
                {
                    return 0;
                }
                else
                {
                    return Convert.ToDecimal(element.InnerText, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Double counterpart of GetDecimalXml, with the same en-US parsing and the same 0 for a
        /// missing node or bad text.
        /// </summary>
        private double GetDoubleXml(string pathXML, XmlNode nodeEnCours = null)
        {
            try
            {
                XmlNode element;
                if (nodeEnCours != null)
                {
                    element = nodeEnCours.SelectSingleNode(pathXML, namespaceFichierXml);
                }
                else
                {
                    element = factureXml.DocumentElement.SelectSingleNode(pathXML, namespaceFichierXml);
                }

                if (element == null)
                {
                    return 0;
                }
                else
                {
                    return Convert.ToDouble(element.InnerText, new CultureInfo("en-US"));
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Permet de recuperer un tableau de decimal en fonction d'un namespace precis
        /// </summary>
        /// <param name="pathXML">Le namespace</param>
        /// <returns>Le tableau du MontantHT lié au NameSpace incrit</returns>
        private List<decimal> GetArrayDecimalXML(string pathXML)
        {
            // Parses every match in document order. A single unparsable value discards the whole
            // list and returns null, whereas no match at all returns an empty list.
            try
            {
                List<decimal> valeurs = new List<decimal>();
                foreach (XmlNode item in factureXml.DocumentElement.SelectNodes(pathXML, namespaceFichierXml))
                {
                    valeurs.Add(Convert.ToDecimal(item.InnerText, new CultureInfo("en-US")));
                }
                return valeurs;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Permet de recuperer un tableau de double en fonction d'un namespace precis
        /// </summary>
        /// <param name="pathXML">Le namespace</param>
        /// <returns>Double lié au NameSpace incrit</returns>
        private List<double> GetArrayDoubleXML(string pathXML)
        {
            // Same rules as GetArrayDecimalXML, producing doubles.
            try
            {
                List<double> valeurs = new List<double>();
                foreach (XmlNode item in factureXml.DocumentElement.SelectNodes(pathXML, namespaceFichierXml))
                {
                    valeurs.Add(Convert.ToDouble(item.InnerText, new CultureInfo("en-US")));
                }
                return valeurs;
            }
            catch
            {
                return null;
            }
        }

    }
}
