using System;
using System.Globalization;

namespace BRIDATO.Util
{
    public static class BRIDATODate
    {
        public enum Format
        {
            /// <summary>
            /// yyyyMMdd
            /// </summary>
            FORMATAAAAMMJJ
        }

        // Format n'a qu'une valeur : FORMATAAAAMMJJ.
        private const string MODELE_AAAAMMJJ = "yyyyMMdd";

        /// <summary>
        /// Lecture exacte : un texte qui n'est pas une date du format lève une exception.
        /// </summary>
        public static DateTime DateChaineVersDateTime(string date, Format format)
        {
            return DateTime.ParseExact(date, MODELE_AAAAMMJJ, CultureInfo.InvariantCulture);
        }

        public static string DateTimeVersDateChaine(DateTime date, Format format)
        {
            return date.ToString(MODELE_AAAAMMJJ, CultureInfo.InvariantCulture);
        }
    }
}
