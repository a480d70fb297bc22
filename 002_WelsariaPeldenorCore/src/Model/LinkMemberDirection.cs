namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Indication de la direction d'une fonction faisant partie d'un lien
    /// </summary>
    ///     https://www.developpez.net/forums/d1516164/autres-langages/c-cpp/utiliser-enumerations-cs-exe-ms-cpp-correctement/
    ///     use "private enum class" in CLI to avoid public exposure in CLR
    public enum LinkMemberDirection
    {
        /// <summary>
        /// None is zero, so a member with no assigned direction defaults to it.
        /// </summary>
        None = 0,
        Input,
        Output,
        /// <summary>
        /// Neutral member: matches a neutral subunit (same value as SubunitDirection.Neutral).
        /// </summary>
        Neutral
    }
}
