/*
 * Command-line sample that reads each path given as an argument and prints what it found. A path
 * ending in .mir, in any case, goes to the OCR analyser with the default configuration and one
 * registered supplier. Any other path goes to the XML reader as a purchase invoice. When the
 * file's text also contains CrossIndustryInvoice, the Factur-X reader reads it a second time.
 * Every result goes through Afficher, so all three readers print the same fields.
 */
using System;
using System.IO;
using System.Linq;
using BRIDATO.FacturX;
using BRIDATO.LecutreXML;
using MIRF;

// Exemple : lit des factures OCR (.mir) ou XML (CII / Factur-X, UBL) et affiche ce qui a été trouvé.
foreach (string chemin in args)
{
    Console.WriteLine("== " + Path.GetFileName(chemin));
    if (Path.GetExtension(chemin).Equals(".mir", StringComparison.OrdinalIgnoreCase))
    {
        var mirf = new BRIDATOMirf();
        mirf.ChargerConfigurationDefaut();
        mirf.AjouteTiers(new BRIDATOMirf.Tiers { compte = "FDUPONT", libelle = "DUPONT MATERIAUX", siren = "732829320" });
        mirf.AnalyseMir(chemin);
        Afficher("OCR", mirf.getInfoFacture());
        continue;
    }

    var lecture = new BRIDATOLectureXML();
    // A false return ends this path, so the Factur-X reader only ever sees files that the XML
    // reader accepted.
    if (!lecture.AnalyserFactureXML(chemin, BRIDATONatureFactureXML.Achat))
    {
        Console.WriteLine("Le fichier n'a pas pu être lu.");
        continue;
    }
    Afficher("XML", lecture.infosFactureXML());

    // The whole file is read again and tested as plain text, so the marker counts wherever it
    // appears in the file.
    if (File.ReadAllText(chemin).Contains("CrossIndustryInvoice"))
    {
        var facturX = new BRIDATOFacturX();
        if (facturX.AnalyseFacturX(chemin, BRIDATONatureFacturX.Achat))
            Afficher("Factur-X", facturX.getInfosFacturX());
        else
            Console.WriteLine("Le fichier n'a pas pu être lu en Factur-X.");
    }
}

static void Afficher(string source, BRIDATOMirf.Facture facture)
{
    var f = new BRIDATOMirfFacture(facture);
    // Amounts and rates are in hundredths: a TTC of 120000 prints as 1200.00 and a rate of 2000 as
    // 20.00 %, using the current culture's decimal separator.
    Console.WriteLine($"[{source}] SIREN {f.Siren} | TVA intracom. {f.TVAIntracommunautaire} | n° {f.Piece} | date {f.Date:dd/MM/yyyy} | fournisseur {f.Tiers} | avoir {f.Bavoir}");
    Console.WriteLine($"  TTC {Euros(f.MontantTTC)} | HT {string.Join(" ", f.MontantHT.Select(m => Euros(m)))} | TVA {string.Join(" ", f.TVA.Select(m => Euros(m)))} | taux {string.Join(" ", f.Taux.Select(t => Euros(t) + " %"))}");
    // A null e-mail or phone list is replaced by an empty collection, so the label is printed with
    // nothing after it.
    Console.WriteLine($"  e-mails {string.Join(", ", (facture.Emails ?? []).Select(m => m.text))} | téléphones {string.Join(", ", (facture.Telephones ?? []).Select(m => m.text))}");
}

// Les montants et les taux sont en centièmes.
static string Euros(double centiemes) => (centiemes / 100).ToString("0.00");
