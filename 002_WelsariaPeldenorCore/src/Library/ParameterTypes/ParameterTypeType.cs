namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    /// <summary>
    ///     Type d'un paramètre, utilisé uniquement par le composeur pour leur UI
    /// </summary>
    public enum ParameterTypeType
    {
        /// <summary>
        ///     Liste de valeurs
        /// </summary>
        List,

        /// <summary>
        ///     Intervalle de valeurs
        /// </summary>
        Range
    }
}
