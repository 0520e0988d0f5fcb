/*
 * Checks SIREN (9 digits) and SIRET (14 digits) numbers, with both public methods calling one Luhn
 * check for their length.
 */
using System.Linq;

namespace BRIDATO.Util
{
    public static class BRIDATOChaine
    {
        /// <summary>
        /// 9 chiffres dont la clé de Luhn est juste.
        /// </summary>
        public static bool isSirenValide(string siren)
        {
            return isLuhnValide(siren, 9);
        }

        /// <summary>
        /// 14 chiffres dont la clé de Luhn est juste.
        /// </summary>
        public static bool isSiretValide(string siret)
        {
            return isLuhnValide(siret, 14);
        }

        private static bool isLuhnValide(string numero, int longueur)
        {
            // A null, a wrong length or any non-digit character gives false before any sum is
            // made.
            if (numero == null || numero.Length != longueur || !numero.All(c => c >= '0' && c <= '9'))
                return false;
            int somme = 0;
            // Digits are read from the right, and every second one (odd i) is doubled, minus 9
            // when above 9. For 732829320 the terms are 0,4,3,9,2,7,2,6,7, which sum to 40, so it
            // is valid; 732829321 sums to 41 and fails.
            for (int i = 0; i < longueur; i++)
            {
                int chiffre = numero[longueur - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    chiffre *= 2;
                    if (chiffre > 9) chiffre -= 9;
                }
                somme += chiffre;
            }
            return somme % 10 == 0;
        }
    }
}
