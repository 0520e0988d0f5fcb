/*
 * Detects VAT rates written on the page, such as '20%' or '5,5', and adds those that match a
 * configured rate to Data._tauxDetecte. The scan walks Analyseur.caracts from the end towards the
 * start. It treats each index as the last character of a possible number and reads backwards from
 * there. The digits are built into a string in hundredths of a percent, so '20%' becomes 2000 and
 * '5,5' becomes 550, and that integer is compared with Configuration.tauxTVA.
 */
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using System;
using System.Linq;
using System.Text;

namespace MIRF.Mirf.Modules
{
#pragma warning disable S3776
    internal class ModuleTaux : Module
    {
        public ModuleTaux(Analyseur analyseur) : base(analyseur)
        {
        }

        public void Analyser()
        {
            // Starts at Length - 2 because each candidate looks at caracts[i + 1]; index 0 is
            // never a candidate end.
            for (int i = Analyseur.caracts.Length - 2; i > 0; i--)
            {
                bool hasPercent = false;
                StringBuilder sb = new StringBuilder(5);
                // A '%' after i makes i the last digit of the rate; without it, the next character
                // must be a digit followed by a blank, and that digit is not read into the number.
                if (Analyseur.caracts[i + 1].text == '%')
                {
                    hasPercent = true;
                }
                else if(!Char.IsDigit(Analyseur.caracts[i+1].text) || i + 2 > Analyseur.caracts.Length - 1 || !Utils.IsEspace(Analyseur.caracts[i + 2]))
                {
                    continue;
                }

                char? separateur = null;
                int max_pos = 5;
                int nb_pos = i;
                int nbzero = 0;
                int espace = 0;
                for (int iPos = i, nbIter = 0; iPos >= 0 && nbIter < max_pos; iPos--, nbIter++)
                {
                    // Without '%', a separator must be met within the first two characters kept,
                    // or the read stops.
                    if (hasPercent || !(sb.Length > 1 && separateur == null))
                    {
                        if (Analyseur.caracts[iPos].text == ' ')
                        {
                            // Blanks widen the five-position window, and three blanks in a row end
                            // the number.
                            max_pos++;
                            espace++;
                            if (espace == 3)
                                break;
                        }
                        else if (Analyseur.caracts[iPos].text == '0')
                        {
                            // Zeros are held back and written only when a non-zero digit or a
                            // separator follows, so leading zeros are dropped: '05%' reads as 500,
                            // the same as '5%'.
                            nbzero++;
                            espace = 0;
                        }
                        else if (Char.IsDigit(Analyseur.caracts[iPos].text))
                        {
                            while (nbzero > 0)
                            {
                                sb.Insert(0, '0');
                                nbzero--;
                            }
                            // Without '%', a second digit before any separator ends the read.
                            if (!hasPercent && separateur == null && sb.Length > 0)
                                break;
                            sb.Insert(0, Analyseur.caracts[iPos].text);
                            nb_pos = iPos;
                            espace = 0;
                        }
                        else if (separateur == null && sb.Length < 3 && (Analyseur.caracts[iPos].text == '.' || Analyseur.caracts[iPos].text == ','))
                        {
                            while (nbzero > 0)
                            {
                                sb.Insert(0, '0');
                                nbzero--;
                            }
                            // A single decimal is padded to two, so '5,5' gives '50' before the
                            // integer part is added, making 550 in the end; the check on sb.Length
                            // limits decimals to two.
                            if (sb.Length == 1)
                                sb.Append('0');
                            separateur = Analyseur.caracts[iPos].text;
                            espace = 0;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                if (sb.Length >= 1 && (hasPercent || separateur != null))
                {
                    // No separator means a whole percentage, so two zero decimals are added: '20%'
                    // becomes 2000.
                    if (separateur == null)
                        sb.Append("00");
                    string sTaux = sb.ToString();
                    int iTaux = 0;
                    // Only a rate above zero that equals a configured tauxTVA value is kept, so
                    // configured rates must use the same hundredths scale.
                    if (Int32.TryParse(sTaux, out iTaux) && iTaux > 0)
                    {
                        if (Configuration.tauxTVA.Any(T => T.taux == iTaux))
                        {
                            // The span runs from the first non-zero digit read to index i; a
                            // trailing '%' is not part of it.
                            positionMot pos = new positionMot(Analyseur.caracts[nb_pos].nbocr, Analyseur.caracts[i].nbocr, Analyseur.IdPageEnCour);
                            Utils.completePosition(pos, Analyseur.pageEnCours.caracteres);
                            pos.text = sTaux;
                            Data._tauxDetecte.Add(pos);
                            // Sets i to nb_pos - 1, so after the loop's decrement the scan resumes
                            // at nb_pos - 2, past the digits just used.
                            i -= i - nb_pos + 1;
                        }
                    }
                }
            }
        }
    }
}
