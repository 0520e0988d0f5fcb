/*
 * Finds SIREN, SIRET and intra-community VAT numbers in the current page's OCR characters and adds
 * their positions to Data.sirens, Data.sirets and Data.tvaIntracomms, then reorders those lists by
 * confidence. A single forward pass over Analyseur.caracts reads one of two shapes: a two-letter,
 * eleven-digit VAT number, or a digit run of up to fourteen digits. Blanks, '?' and NUL characters
 * inside either shape are skipped. When a VAT number is accepted, the index jumps to its SIREN
 * digits, and a flag stops the digit branch from adding that same SIREN a second time.
 * Data.telephones and Data.emails are read so that digit runs already taken as phone numbers or
 * emails are dropped.
 */
using BRIDATO.Util;
using static BRIDATO.Util.ACDOCR;
using static MIRF.BRIDATOMirf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MIRF.Mirf.Modules
{
    internal class ModuleSiren : Module
    {
        public ModuleSiren(Analyseur analyseur) : base(analyseur)
        {
        }

        public void Analyser()
        {
            // Set after a VAT number is recorded; the next iteration lands on that number's SIREN
            // digits, and the digit branch then only clears the flag instead of recording the
            // SIREN again.
            bool is_tva = false;

            for (int i = 0; i < Analyseur.caracts.Length; )
            {
                if (Char.IsLetter(Analyseur.caracts[i].text))
                {
                    // Check FR inside
                    StringBuilder sb_tva = new StringBuilder(13);
                    // Window of 13 positions (2 letters plus 11 digits); each blank inside the run
                    // widens it by one, so separators do not use up the budget.
                    int max_pos = 13;
                    int espace = 0;
                    int nbo_pos = 0;
                    // Index of the fifth kept character, where the nine SIREN digits begin after
                    // the country code and the two key digits; stays -1 if fewer than five
                    // characters are read.
                    int nbofirst9 = -1;
                    for (int p = i; p < i + max_pos && p < Analyseur.caracts.Length; p++)
                    {
                        // Blanks are only counted in espace and are added to nbo_pos when a later
                        // character is kept, so trailing blanks never enter the span.
                        if (Analyseur.caracts[p].text == ' ' || Analyseur.caracts[p].text == '?' || Analyseur.caracts[p].text == 0)
                        {
                            max_pos++;
                            espace++;
                        }
                        else if ((sb_tva.Length < 2 && Char.IsLetter(Analyseur.caracts[p].text)) || (sb_tva.Length >= 2 && Char.IsDigit(Analyseur.caracts[p].text)))
                        {
                            if (sb_tva.Length == 4)
                                nbofirst9 = p;
                            sb_tva.Append(Analyseur.caracts[p].text);
                            // nbo_pos is the span length from i up to this character, blanks
                            // included: for 'FR 1...' it is 1 after 'F', 2 after 'R' and 4 after
                            // '1'.
                            nbo_pos += (espace + 1);
                            espace = 0;
                        }
                        else
                        {
                            // Any letter after the first two, or any other non-digit, ends the
                            // read; the candidate is then judged on what was kept.
                            break;
                        }
                    }

                    string tva = sb_tva.ToString().ToUpper();

                    // Accepted only with exactly 13 characters and a valid SIREN in the nine
                    // digits after the two-letter code and the two key digits.
                    if (tva.Length == 13 && BRIDATOChaine.isSirenValide(tva.Substring(4, 9)))
                    {
                        try
                        {
                            // RegionInfo throws for a name that is not a known region, so a
                            // two-letter prefix that is not a country code rejects the candidate
                            // and the scan moves one character on.
                            new RegionInfo(tva.Substring(0, 2));
                        }
                        catch (Exception)
                        {
                            i++;
                            continue;
                        }

                        // The SIREN span runs from its first digit to the last kept character of
                        // the VAT number.
                        positionMot pos = new positionMot(nbofirst9, i + nbo_pos - 1, Analyseur.IdPageEnCour);
                        Utils.completePosition(pos, Analyseur.caracts);
                        pos.text = tva.Substring(4, 9);

                        // The VAT number must start a word: a non-blank character just before it
                        // rejects the candidate, and nothing is recorded.
                        if (i > 0 && !Utils.IsEspace(Analyseur.caracts[i - 1]))
                        {
                            i++;
                            continue;
                        }

                        Data.sirens.Add(pos);

                        positionMot posTva = new positionMot(i, i + nbo_pos - 1, Analyseur.IdPageEnCour);
                        Utils.completePosition(posTva, Analyseur.caracts);
                        posTva.text = tva;
                        Data.tvaIntracomms.Add(posTva);

                        // Resume at the SIREN digits, so that the digit branch sees them next with
                        // is_tva set.
                        i = nbofirst9;
                        is_tva = true;
                    }
                    else
                    {
                        i++;
                    }
                }
                else if (Char.IsDigit(Analyseur.caracts[i].text))
                {
                    StringBuilder sb_siret = new StringBuilder(14);
                    // Up to 14 digits, the length of a SIRET; blanks, '?' and NUL widen the window
                    // as in the letter branch, so at most 14 digits are ever kept.
                    int max_pos = 14;
                    int espace = 0;
                    int nbo_pos = 0;
                    // Index of the ninth digit, the end of the SIREN part; stays -1 for runs
                    // shorter than nine digits.
                    int nbolast9 = -1;
                    for (int p = i; p < i + max_pos && p < Analyseur.caracts.Length; p++)
                    {
                        if (Analyseur.caracts[p].text == ' ' || Analyseur.caracts[p].text == '?' || Analyseur.caracts[p].text == 0)
                        {
                            max_pos++;
                            espace++;
                        }
                        else if (Char.IsDigit(Analyseur.caracts[p].text))
                        {
                            if (sb_siret.Length == 8)
                                nbolast9 = p;
                            sb_siret.Append(Analyseur.caracts[p].text);
                            nbo_pos += (espace + 1);
                            espace = 0;
                        }
                        else
                        {
                            break;
                        }
                    }

                    string siret = sb_siret.ToString();
                    // Right after a VAT number these digits are already recorded as its SIREN, so
                    // only the flag is cleared.
                    if (is_tva)
                    {
                        is_tva = false;
                    }
                    else
                    {
                        // A run shorter than nine digits, or one whose first nine digits are not a
                        // valid SIREN, is dropped, and the scan moves one position on.
                        if (siret.Length >= 9 && BRIDATOChaine.isSirenValide(siret.Substring(0, 9)))
                        {
                            positionMot pos = new positionMot(i, nbolast9, Analyseur.IdPageEnCour);
                            Utils.completePosition(pos, Analyseur.caracts);
                            pos.text = siret.Substring(0, 9);

                            // A valid 14-digit SIRET is dropped only when it is glued to text on
                            // both sides, checked on the character before i and on the one right
                            // after the whole run.
                            if (siret.Length >= 14 && BRIDATOChaine.isSiretValide(siret))
                            {
                                if (i > 0 && !Utils.IsEspace(Analyseur.caracts[i - 1]) &&
                                    i + nbo_pos < Analyseur.caracts.Length && !Utils.IsEspace(Analyseur.caracts[i + nbo_pos]))
                                {
                                    i++;
                                    continue;
                                }
                            }
                            else
                            {
                                // Otherwise the nine SIREN digits must stand alone, with a blank
                                // or the page edge both before i and just after the ninth digit;
                                // nine digits followed directly by a letter are rejected.
                                if (!((i <= 0 || Utils.IsEspace(Analyseur.caracts[i - 1])) && (pos.nbocrfin >= Analyseur.caracts.Length - 1 || Utils.IsEspace(Analyseur.caracts[pos.nbocrfin + 1]))))
                                {
                                    i++;
                                    continue;
                                }
                            }

                            // Digits already taken as a phone number or found inside an email are
                            // not counted as a SIREN; this only works if those lists are filled
                            // beforehand.
                            if (Utils.ListPositionMotContains(Data.telephones, pos) || Utils.ListPositionMotContains(Data.emails, pos))
                            {
                                i++;
                                continue;
                            }
                            else
                            {
                                Data.sirens.Add(pos);
                            }
                        }
                        else
                        {
                            i++;
                            continue;
                        }
                    }

                    // Also runs in the is_tva case, so a SIRET made of a VAT number's SIREN digits
                    // plus five more digits is still recorded.
                    if (siret.Length == 14 && BRIDATOChaine.isSiretValide(siret))
                    {
                        positionMot pos = new positionMot(i, i + nbo_pos - 1, Analyseur.IdPageEnCour);
                        Utils.completePosition(pos, Analyseur.pageEnCours.caracteres);
                        pos.text = siret;
                        Data.sirets.Add(pos);

                        // Together with the += 9 below, this skips the 14 positions of the SIRET;
                        // other accepted runs skip 9 positions.
                        i += 5;
                    }
                    i += 9;
                }
                else
                {
                    i++;
                }
            }

            // Trie par confiance :
            // 1 qui a beaucoup un marqueur France
            // 2 qui a statistiquement le plus de chance d'être le siren.
            if (Data.tvaIntracomms.Count > 0)
            {
                // Numbers starting with FR come first, then those with larger bottom values.
                Data.tvaIntracomms = Data.tvaIntracomms.OrderByDescending(T => T.text.StartsWith("FR")).ThenByDescending(T => T.bottom).ToList();
                // motText holds the distinct SIRENs of the sorted VAT numbers in reverse, so
                // IndexOf is highest for the best VAT number and -1 for a SIREN without one. For
                // example, VAT order [FR..A, BE..B] gives [B, A]: A scores 1, B scores 0 and the
                // others -1, so sirens sort A, B, then the rest by bottom.
                List<string> motText = Data.tvaIntracomms.Select(x => x.text.Substring(4)).Distinct().Reverse().ToList();
                Data.sirens = Data.sirens.OrderByDescending(x => motText.IndexOf(x.text)).ThenByDescending(T => T.bottom).ToList();
                // SIRETs are ranked by their first nine digits against the same list.
                Data.sirets = Data.sirets.OrderByDescending(x => motText.IndexOf(x.text.Substring(0, 9))).ThenByDescending(T => T.bottom).ToList();
            }
            else
            {
                // Without VAT numbers, the SIRENs of the detected SIRETs rank the list, and the
                // SIREN of the earliest detected SIRET comes first.
                List<string> motText = Data.sirets.Select(x => x.text.Substring(0, 9)).Distinct().Reverse().ToList();
                Data.sirens = Data.sirens.OrderByDescending(x => motText.IndexOf(x.text)).ThenByDescending(T => T.bottom).ToList();
            }
        }
    }
}
