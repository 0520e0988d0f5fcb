using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;

namespace MIRF.Mirf
{
    internal static class Utils
    {
        /// <summary>
        /// Retire les accents et passe en majuscules : "Net à payer" donne "NET A PAYER".
        /// </summary>
        public static string SansAccent(this string texte)
        {
            if (texte == null)
                return null;
            return new string(texte.Select(SansAccent).ToArray());
        }

        /// <summary>
        /// Toujours un seul caractère en sortie, pour rester aligné sur les caractères de la page.
        /// </summary>
        public static char SansAccent(char caractere)
        {
            string decompose = caractere.ToString().Normalize(NormalizationForm.FormD);
            return char.ToUpperInvariant(decompose[0]);
        }

        /// <summary>
        /// Remplit les caractères, le texte et le cadre du mot à partir de sa plage nbocrdebut..nbocrfin
        /// dans les caractères de la page. Les '?' ne comptent pas dans le cadre.
        /// </summary>
        public static void completePosition(positionMot position, OCRCaractere[] caracts)
        {
            position.caracteres = new List<OCRCaractere>();
            var texte = new StringBuilder();
            bool premier = true;
            for (int i = Math.Max(0, position.nbocrdebut); i <= position.nbocrfin && i < caracts.Length; i++)
            {
                OCRCaractere caractere = caracts[i];
                position.caracteres.Add(caractere);
                texte.Append(caractere.text);
                if (caractere.text == '?')
                    continue;
                if (premier || caractere.left < position.left) position.left = caractere.left;
                if (premier || caractere.top < position.top) position.top = caractere.top;
                if (premier || caractere.right > position.right) position.right = caractere.right;
                if (premier || caractere.bottom > position.bottom) position.bottom = caractere.bottom;
                premier = false;
            }
            position.text = texte.ToString();
        }

        public static bool IsEspace(OCRCaractere caractere)
        {
            return caractere.text == ' ' || caractere.text == '?' || caractere.text == '\0';
        }

        /// <summary>
        /// Vrai quand un mot de la liste est sur la même page et que sa plage de caractères
        /// chevauche celle du mot.
        /// </summary>
        public static bool ListPositionMotContains(List<positionMot> liste, positionMot mot)
        {
            return liste.Any(x => x.idPage == mot.idPage && x.nbocrdebut <= mot.nbocrfin && mot.nbocrdebut <= x.nbocrfin);
        }

        /// <summary>
        /// Distance entre les centres des deux cadres.
        /// </summary>
        public static double CalculDistance(positionMot mot1, positionMot mot2)
        {
            double dx = (mot1.left + mot1.right) / 2.0 - (mot2.left + mot2.right) / 2.0;
            double dy = (mot1.top + mot1.bottom) / 2.0 - (mot2.top + mot2.bottom) / 2.0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Construit le modèle d'un exemple : "F-2024-0153" donne "F-\d{4}-\d{4}". Les chiffres
        /// deviennent \d{n}, les lettres restent, les blancs et '?' deviennent \s*, le reste est
        /// échappé.
        /// </summary>
        public static string ReverseRegex(string exemple)
        {
            var modele = new StringBuilder();
            int i = 0;
            while (i < exemple.Length)
            {
                char caractere = exemple[i];
                if (char.IsDigit(caractere))
                {
                    int debut = i;
                    while (i < exemple.Length && char.IsDigit(exemple[i]))
                        i++;
                    modele.Append(@"\d{").Append((i - debut).ToString(CultureInfo.InvariantCulture)).Append('}');
                    continue;
                }
                if (char.IsLetter(caractere))
                    modele.Append(caractere);
                else if (char.IsWhiteSpace(caractere) || caractere == '?')
                    modele.Append(@"\s*");
                else
                    modele.Append(Regex.Escape(caractere.ToString()));
                i++;
            }
            return modele.ToString();
        }
    }
}
