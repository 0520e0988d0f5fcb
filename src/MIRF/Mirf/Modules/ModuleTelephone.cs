/*
 * Finds ten-digit phone numbers starting with '0' in the page's OCR characters and adds them to
 * Data.telephones, unless they fall inside an email already detected. Each '0' starts a read of up
 * to fifteen positions that keeps digits and skips blanks. The read accepts one kind of separator,
 * '-' or '.', which may repeat.
 */
using BRIDATO.Util;
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using System;
using System.Linq;
using System.Text;

namespace MIRF.Mirf.Modules
{
#pragma warning disable S3776
    internal class ModuleTelephone : Module
    {
        public ModuleTelephone(Analyseur analyseur) : base(analyseur)
        {
        }

        public void Analyser()
        {
            foreach (OCRCaractere chr in Analyseur.caracts)
            {
                // chr.nbocr is used as the character's index in Analyseur.caracts, and at least
                // ten characters must remain from it.
                if (chr.text == '0' && Analyseur.caracts.Length - chr.nbocr >= 10)
                {
                    StringBuilder sbTelephone = new StringBuilder();
                    // Fifteen positions fit ten digits and up to five separators; each blank
                    // widens the window by one.
                    int maxPos = 15;
                    int espace = 0;
                    int nbocrLength = 0;
                    int nbSeparateur = 0;
                    char? separateur = null;
                    for (int p = chr.nbocr; p < chr.nbocr + maxPos && p < Analyseur.caracts.Length; p++)
                    {
                        if (Analyseur.caracts[p].text == ' ')
                        {
                            maxPos++;
                            espace++;
                            continue;
                        }
                        else if (separateur == null && (Analyseur.caracts[p].text == '-' || Analyseur.caracts[p].text == '.'))
                        {
                            // The first '-' or '.' fixes the separator, and the other one ends the
                            // read later, so '01-23.45' stops at the '.'.
                            separateur = Analyseur.caracts[p].text;
                            nbSeparateur++;
                            // nbocrLength counts every position from the start up to this
                            // character, including the blanks just skipped, so trailing blanks
                            // stay out of the span.
                            nbocrLength += (espace + 1);
                            espace = 0;
                            continue;
                        }
                        else if(separateur != null && Analyseur.caracts[p].text == separateur)
                        {
                            nbSeparateur++;
                            nbocrLength += (espace + 1);
                            espace = 0;
                            continue;
                        }
                        else if (Char.IsDigit(Analyseur.caracts[p].text))
                        {
                            sbTelephone.Append(Analyseur.caracts[p].text);
                            nbocrLength += (espace + 1);
                            espace = 0;
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    string telephone = sbTelephone.ToString().ToUpper();
                    // Exactly ten digits are needed. For example, '01 23 45 67 89' keeps ten
                    // digits with nbocrLength 14, a span from the '0' to the last '9'.
                    if (telephone.Length == 10)
                    {
                        positionMot pos = new positionMot(chr.nbocr, chr.nbocr + nbocrLength - 1, Analyseur.IdPageEnCour);
                        Utils.completePosition(pos, Analyseur.caracts);
                        pos.text = telephone;
                        // A blank or the page edge must sit just before the number and just after
                        // its last kept character, so digits glued to other text are rejected.
                        if (!((pos.nbocrdebut <= 0 || Utils.IsEspace(Analyseur.caracts[pos.nbocrdebut - 1])) &&
                           (pos.nbocrdebut + nbocrLength >= Analyseur.caracts.Length || Utils.IsEspace(Analyseur.caracts[pos.nbocrdebut + nbocrLength]))))
                            continue;

                        // Digits that belong to an email address are not recorded as a phone
                        // number; this needs Data.emails filled beforehand.
                        if (!Utils.ListPositionMotContains(Data.emails, pos))
                        {
                            Data.telephones.Add(pos);
                        }
                    }
                }
            }
        }
    }
}
