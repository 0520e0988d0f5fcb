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

        private static string Modele(Format format)
        {
            return "yyyyMMdd";
        }

        /// <summary>
        /// Lecture exacte : un texte qui n'est pas une date du format lève une exception.
        /// </summary>
        public static DateTime DateChaineVersDateTime(string date, Format format)
        {
            return DateTime.ParseExact(date, Modele(format), CultureInfo.InvariantCulture);
        }

        public static string DateTimeVersDateChaine(DateTime date, Format format)
        {
            return date.ToString(Modele(format), CultureInfo.InvariantCulture);
        }
    }
}
