/*
 * Reports the languages an object supports, as a sequence of strings.
 */
using System.Collections.Generic;
using System.Windows.Baml2006;



namespace Welsaria.Peldenor.Core.Library
{
    public interface IWithLocalizations
    {
        IEnumerable<string> GetSupportedLanguages();
    }
}
