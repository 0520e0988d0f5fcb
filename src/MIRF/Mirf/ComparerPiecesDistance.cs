using System;
using System.Collections.Generic;
using static MIRF.BRIDATOMirf; 
using System.Drawing;


namespace MIRF.Mirf
{
    /// <summary>
    /// Orders piece-number candidates by the gap to their keyword. The smaller gap sorts first.
    /// </summary>
    class ComparerPiecesDistance : IComparer<positionMotPiece>
    {
        /// <summary>
        /// Measures the gap between box edges, not centres. Boxes 40 and 20 wide with centres 100
        /// apart on one line give 100 - 30 = 70. Overlapping boxes give 0, and the halves are
        /// integer divisions.
        /// </summary>
        public double TrouvePlusProche(positionMotPiece mot)
        {
            int distance;
            Rectangle cadrePiece = new Rectangle(mot.left, mot.top, mot.right - mot.left, mot.bottom - mot.top);
            Rectangle cadreMotClef = new Rectangle(mot.motClef.left, mot.motClef.top, mot.motClef.right - mot.motClef.left, mot.motClef.bottom - mot.motClef.top);

            int delta_x = Math.Abs(cadreMotClef.X + cadreMotClef.Width / 2 - (cadrePiece.X + cadrePiece.Width / 2));
            int delta_y = Math.Abs(cadreMotClef.Y + cadreMotClef.Height / 2 - (cadrePiece.Y + cadrePiece.Height / 2));

            // Si le deuxième mot est dans la même colonne que le premier
            if (delta_x < (cadrePiece.Width + cadreMotClef.Width) / 2 && delta_y >= (cadrePiece.Height + cadreMotClef.Height) / 2)
                distance = delta_y - (cadrePiece.Height + cadreMotClef.Height) / 2;
            // Si le 2ème mot est dans la même ligne que le premier
            else if (delta_x >= (cadrePiece.Width + cadreMotClef.Width) / 2 && delta_y < (cadrePiece.Height + cadreMotClef.Height) / 2)
                distance = delta_x - (cadrePiece.Width + cadreMotClef.Width) / 2;
            else if (delta_x >= (cadrePiece.Width + cadreMotClef.Width) / 2 && delta_y >= (cadrePiece.Height + cadreMotClef.Height) / 2)
            {
                int dx = delta_x - (cadrePiece.Width + cadreMotClef.Width) / 2;
                int dy = delta_y - (cadrePiece.Height + cadreMotClef.Height) / 2;
                distance = (int)Math.Sqrt(dx * dx + dy * dy);
            }
            else
                distance = 0;

            // On s'éloigne si ce n'est pas sur la droite
            if (mot.motClef.direction != directionRecherche.Droite)
                distance *= 6;

            return distance;
        }


        /// <summary>
        /// Candidates are grouped by keyword, in the order of the keywords' nbocrdebut, with those
        /// without a keyword last; within one keyword the smaller gap sorts first.
        /// </summary>
        public int Compare(positionMotPiece x, positionMotPiece y)
        {
            if (x.motClef == null || y.motClef == null)
                return (x.motClef == null).CompareTo(y.motClef == null);
            if (x.motClef.nbocrdebut != y.motClef.nbocrdebut)
                return x.motClef.nbocrdebut.CompareTo(y.motClef.nbocrdebut);

            double xx = TrouvePlusProche(x);
            double yy = TrouvePlusProche(y);

            if (xx > yy)
                return 1;
            else if (xx < yy)
                return -1;
            else
                return 0;
        }
    }
}
