using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BRIDATO.Util
{
    /// <summary>
    /// Modèle du document OCR (caractères avec leur position en pixels sur la page) et lecture des
    /// fichiers .mir écrits par le moteur OCR, qui est hors de ce projet. Un .mir est ici le XML
    /// de OCRDocument tel que l'écrit XmlSerializer.
    /// </summary>
    public static class ACDOCR
    {
        public class OCRCaractere
        {
            public char text;
            /// <summary>
            /// Index du caractère dans le tableau caracteres de sa page.
            /// </summary>
            public int nbocr;
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Ce que le classifieur de pages du côté OCR a trouvé sur une page.
        /// </summary>
        public class Classfication
        {
            public string siren;
            public int confidenceSiren;
            public int page;
        }

        public class OCRPage
        {
            public int numeroPage;
            public int width;
            public int height;
            public OCRCaractere[] caracteres;
            public Classfication informationsFacture;
        }

        public class OCRDocument
        {
            public OCRPage[] pages = new OCRPage[0];
            public string file;

            public void ajoutePage(OCRPage page)
            {
                var lesPages = new List<OCRPage>(pages);
                lesPages.Add(page);
                pages = lesPages.ToArray();
            }
        }

        /// <summary>
        /// Lit un fichier .mir. Un fichier absent ou illisible lève une exception.
        /// </summary>
        public static OCRDocument pathMirToOCRDocument(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(OCRDocument));
            using (StreamReader reader = new StreamReader(path))
            {
                OCRDocument document = (OCRDocument)serializer.Deserialize(reader);
                document.file = path;
                return document;
            }
        }
    }
}
