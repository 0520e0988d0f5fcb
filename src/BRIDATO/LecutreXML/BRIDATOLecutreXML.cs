using System;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using BRIDATO.Util;

namespace BRIDATO.LecutreXML
{    
    // nature de la facture: achat ou vente
    public enum BRIDATONatureFactureXML
    {
        Achat,
        Vente
    }
    // type de xml
    public enum BRIDATOTypeXml
    {
        /// <summary>
        /// Cross Industry Invoice syntax, the one handled by the XML reader in this program.
        /// </summary>
        CII,   // format CII
        UBL    // format ubl
    }
    // les type de facture
    public enum BRIDATOTypeFactureXML
    {
        FactureCommerciale,
        Avoir,
        FactureRectificative,
        FactureAutofacturation,
        AvoirAutofacturation,
        FactureAcompte,
        Inconnu
    }
    // type de paiement
    public enum BRIDATOTypePaiement
    {
        Especes,
        Cheque,
        Virement,
        Prelevement,
        CarteBancaire,
        Inconnu
    }
    // type de catégorie de TVA
    public enum BRIDATOCategorieTVA
    {
        TauxTvaStandard,
        Exempte,
        AutoliquidationTVA,
        AutoliquidationIntraCommu,       
        Inconnu
    }

    /// <summary>
    /// Exposed to COM through late binding only, so clients call these members by name through
    /// IDispatch.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IACDLectureXML
    {
        MIRF.BRIDATOMirf.Facture infosFactureXML(); // renvoi les info factureXML dans un objet MIRF.Facture
        
        /// <summary>
        /// Returns true on success and false on any error, following the same contract as the
        /// Factur-X reader.
        /// </summary>
        Boolean AnalyserFactureXML(String texteXML, BRIDATONatureFactureXML natureFacture); // analyse le fichier XML
    }
}
