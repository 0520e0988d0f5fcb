namespace MIRF.Mirf.Modules
{
    /// <summary>
    /// Base des modules d'analyse : ils travaillent sur la page en cours de l'analyseur, ses
    /// données et sa configuration.
    /// </summary>
    internal abstract class Module
    {
        protected Module(Analyseur analyseur)
        {
            Analyseur = analyseur;
        }

        protected Analyseur Analyseur { get; }

        protected AnalyseurData Data => Analyseur.Data;

        protected AnalyseurConfiguration Configuration => Analyseur.Configuration;
    }
}
