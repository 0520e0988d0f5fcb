using static MIRF.BRIDATOMirf;
using System.Text.RegularExpressions;

namespace MIRF.Mirf.Modules
{
    /// <summary>
    /// Trouve les adresses e-mail de la page et les range dans Data.emails.
    /// </summary>
    internal class ModuleEmail : Module
    {
        private static readonly Regex regexEmail = new Regex(@"[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.[A-Za-z]{2,}");

        public ModuleEmail(Analyseur analyseur) : base(analyseur)
        {
        }

        public void Analyser()
        {
            // fullText est aligné caractère pour caractère sur caracts.
            foreach (Match m in regexEmail.Matches(Analyseur.fullText))
            {
                positionMot pos = new positionMot(Analyseur.caracts[m.Index].nbocr, Analyseur.caracts[m.Index + m.Length - 1].nbocr, Analyseur.IdPageEnCour);
                Utils.completePosition(pos, Analyseur.pageEnCours.caracteres);
                pos.text = m.Value;
                Data.emails.Add(pos);
            }
        }
    }
}
