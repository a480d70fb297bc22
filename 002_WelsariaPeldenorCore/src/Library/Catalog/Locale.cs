/*
 * Resolves localized text for catalog and library objects. One process-wide Locale holds the
 * current and the default culture names, and GetValue looks up a text id through a fallback chain.
 * The extension methods below bind each object type's Localizations dictionary to fixed ids such
 * as "label" or "desc", each with its own fallback value. Changing Locale.Current affects every
 * later lookup made through these methods.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.ProductCategories.L10N;
using Welsaria.Peldenor.Core.Library.WidgetTypes.L10N;

using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    /// <summary>
    /// Holds the culture name tried first in lookups. It starts at the default, and because it can
    /// only be created inside this assembly, LocalizationManager's instance is the one callers see.
    /// </summary>
    public class Locale
    {
        public string Current { get; set; }

        /// <summary>
        /// The fixed fallback culture, checked when the current one has no text for an id.
        /// </summary>
        public string Default { get { return "en-US"; } }

        internal Locale()
        {
            Current = Default;
        }
    }

    public static class LocalizationManager
    {
        /// <summary>
        /// Created once by the static constructor and shared by all lookups. Only Current on it can
        /// be changed.
        /// </summary>
        public static Locale Locale { get; private set; }

        static LocalizationManager()
        {
            Locale = new Locale();
        }

        /// <summary>
        /// Tries the current culture, then the default culture, then every localization in
        /// dictionary enumeration order, and returns defaultValue if none gives non-null text. For
        /// example, with Current "de-DE" and localizations only for "en-US" and "fr-FR", a "label"
        /// present in "en-US" is returned. If the label exists only in "fr-FR", the last loop finds
        /// it. When Current equals Default, the second lookup repeats the first.
        /// </summary>
        public static string GetValue(IDictionary<string, AbstractL10N> localizations, string id, string defaultValue)
        {
            var value = GetLocaleValue(localizations, Locale.Current, id);
            if (value == null)
            {
                value = GetLocaleValue(localizations, Locale.Default, id);
                if (value == null)
                {
                    // Any culture is taken here, and which one wins depends on the dictionary's
                    // enumeration order, not on the culture names.
                    foreach (var l10n in localizations.Values)
                    {
                        value = l10n[id];
                        if (value != null)
                        {
                            break;
                        }
                    }
                }
            }
            return value ?? defaultValue;
        }

        /// <summary>
        /// Returns null both when the culture is absent and when its localization yields null for
        /// the id, so GetValue treats the two cases alike.
        /// </summary>
        static string GetLocaleValue(IDictionary<string, AbstractL10N> localizations, string locale, string id)
        {
            AbstractL10N l10n;
            if (localizations.TryGetValue(locale, out l10n))
            {
                return l10n[id];
            }
            return null;
        }

        #region CatalogProduct

        /// <summary>
        /// The null defaults mean a product with no "label" text in any culture yields null. Types
        /// further down fall back to their Id instead.
        /// </summary>
        public static string Label(this CatalogProduct item) { return GetValue(item.Localizations, "label", null); }

        public static string Description(this CatalogProduct item) { return GetValue(item.Localizations, "desc", null); }

        public static string PresetsLabel(this CatalogProduct item) { return GetValue(item.Localizations, "presetsLabel", null); }

        public static string ShortLabel(this CatalogProduct item) { return GetValue(item.Localizations, "shortLabel", null); }

        #endregion CatalogProduct

        #region CatalogEntry

        public static string Label(this CatalogEntry item) { return GetValue(item.Localizations, "label", null); }

        public static string Description(this CatalogEntry item) { return GetValue(item.Localizations, "desc", null); }

        #endregion CatalogEntry

        #region Product

        public static string PresetsLabel(this Product item) { return GetValue(item.Localizations, "presetsLabel", null); }

        public static string ShortLabel(this Product item) { return GetValue(item.Localizations, "shortLabel", null); }

        #endregion Product

        #region ProductReference

        public static string Url(this ProductReference item) { return GetValue(item.Localizations, "url", null); }

        public static string Color(this ProductReference item) { return GetValue(item.Localizations, "color", null); }

        #endregion ProductReference

        #region ProductCategory

        /// <summary>
        /// Falls back to the category Id, so a category with an Id set never yields a null label.
        /// </summary>
        public static string Label(this ProductCategory item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion ProductCategory

        #region ProductPreset

        public static string Label(this ProductPreset item) { return GetValue(item.Localizations, "label", item.Id); }

        public static string Description(this ProductPreset item) { return GetValue(item.Localizations, "desc", null); }

        #endregion ProductPreset

        #region Channel

        public static string Label(this Channel item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion Channel

        #region Section

        public static string Label(this Section item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion Section

        #region Parameter

        public static string Label(this Parameter item) { return GetValue(item.Localizations, "label", item.Id); }

        /// <summary>
        /// A missing "basicLabel" falls back to the parameter's label, which in turn falls back to
        /// its Id. With only "label" = "Gain" present, BasicLabel returns "Gain".
        /// </summary>
        public static string BasicLabel(this Parameter item) { return GetValue(item.Localizations, "basicLabel", item.Label()); }

        public static string TuningLabel(this Parameter item) { return GetValue(item.Localizations, "tuningLabel", item.Label()); }

        public static string Description(this Parameter item) { return GetValue(item.Localizations, "desc", null); }

        #endregion Parameter

        #region ParameterType

        public static string Unit(this ParameterType item) { return GetValue(item.Localizations, "unit", null); }

        #endregion ParameterType

        #region WidgetGroup

        public static string Label(this WidgetGroup item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion WidgetGroup

        #region ListItem

        public static string Label(this ListItem item) { return GetValue(item.Localizations, "label", item.Id); }

        /// <summary>
        /// Uses the same two-step fallback as for parameters: "basicLabel", then "label", then Id.
        /// </summary>
        public static string BasicLabel(this ListItem item) { return GetValue(item.Localizations, "basicLabel", item.Label()); }

        #endregion ListItem

        #region Instruction

        public static string Description(this Instruction item) { return GetValue(item.Localizations, "desc", null); }

        #endregion Instruction

        #region WidgetType

        public static string Label(this WidgetType item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion WidgetType

        #region WidgetParameter

        public static string Label(this WidgetParameter item) { return GetValue(item.Localizations, "label", item.Id); }

        public static string Description(this WidgetParameter item) { return GetValue(item.Localizations, "desc", null); }

        #endregion WidgetParameter

        #region ChannelType

        public static string PresetsLabel(this ChannelType item) { return GetValue(item.Localizations, "presetsLabel", null); }

        #endregion ChannelType

        #region ChannelTypePreset

        public static string Label(this ChannelTypePreset item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion ChannelTypePreset

        #region Subunit

        public static string Label(this Subunit item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion Subunit

        #region Datapoint

        public static string Label(this Datapoint item) { return GetValue(item.Localizations, "label", item.Id); }

        #endregion Datapoint

        #region ConnectionCode

        /// <summary>
        /// Connection codes fall back to Abbrev rather than to an Id.
        /// </summary>
        public static string Label(this ConnectionCode item) { return GetValue(item.Localizations, "label", item.Abbrev); }

        #endregion ConnectionCode
    }
}
