using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    /// <summary>
    /// The catalog hub: loads a product library from a persister (a folder or a zip file) and
    /// answers the questions of the device loaders, the designers and the power code.
    /// </summary>
    /// <remarks>
    /// <para>A library is a flat set of XML resources. Each one is written by the Persist or
    /// PersistL10N method of its library class and read back by Parse or ParseL10N:</para>
    /// <list type="table">
    /// <item><term>connectionCodes.xml</term><description>connection codes (ConnectionCodeLib)</description></item>
    /// <item><term>productCategories.xml</term><description>product categories (ProductCategoryLib)</description></item>
    /// <item><term>parameterTypes.&lt;package&gt;.xml</term><description>parameter types of a package (ParameterTypeLib)</description></item>
    /// <item><term>widgetTypes.&lt;package&gt;.xml</term><description>widget types of a package (WidgetTypeLib)</description></item>
    /// <item><term>channelTypes.&lt;package&gt;.xml</term><description>channel types of a package (ChannelTypeLib)</description></item>
    /// <item><term>products.&lt;package&gt;.xml</term><description>products of a package (ProductLib)</description></item>
    /// <item><term>catalog.xml</term><description>a library root holding one catalog-product element per catalog entry
    /// (the element that CatalogProduct.Write fills and CatalogProduct.Read reads). Optional: without it the catalog
    /// is made from the catalog entries of the loaded products.</description></item>
    /// <item><term>&lt;name&gt;.&lt;lang&gt;.xml</term><description>the localisation of resource &lt;name&gt; in one
    /// language, e.g. connectionCodes.fr-FR.xml or products.core.fr-FR.xml (the language itself is read from the
    /// lang attribute of the library root)</description></item>
    /// <item><term>images/&lt;reference id&gt;</term><description>product reference pictures (IPersister.GetImage)</description></item>
    /// <item><term>icons/&lt;icon id&gt;-tiny|-small|-medium|-large</term><description>catalog icons (IPersister.LoadIcon)</description></item>
    /// </list>
    /// <para>Resource names carry their ".xml" extension, so that both persisters resolve them
    /// alike (DirectoryPersister adds ".xml" only to a name without a dot, ZipPersister uses entry
    /// names as given), and package ids and languages hold no dot. Packages are found from the
    /// names of their resources. Items of a package may refer to the items of every package.</para>
    /// <para>Loading builds a complete new library and then replaces the current one; if a
    /// resource is malformed, the parser's XMLReaderException (file, line, column and the inner
    /// error) reaches the caller and the library loaded before stays in place.</para>
    /// </remarks>
    public static class LibraryManager
    {
        #region Resource names

        /// <summary>Extension of every library resource</summary>
        private const string ResourceExtension = ".xml";
        /// <summary>Connection codes resource</summary>
        private const string ConnectionCodesResource = "connectionCodes";
        /// <summary>Product categories resource</summary>
        private const string ProductCategoriesResource = "productCategories";
        /// <summary>Catalog resource</summary>
        private const string CatalogResource = "catalog";
        /// <summary>Prefix of the parameter type resource of each package</summary>
        private const string ParameterTypesResource = "parameterTypes";
        /// <summary>Prefix of the widget type resource of each package</summary>
        private const string WidgetTypesResource = "widgetTypes";
        /// <summary>Prefix of the channel type resource of each package</summary>
        private const string ChannelTypesResource = "channelTypes";
        /// <summary>Prefix of the product resource of each package</summary>
        private const string ProductsResource = "products";

        /// <summary>Product and channel type attribute that lists the connectable power device types</summary>
        internal const string ATTR_CONNECTABLE_POWER_DEVICES = "connectable-power-devices";

        private const string EL_CATALOG_PRODUCT = "catalog-product";
        private const string EL_LIB = "library";
        private const string AT_ID = "id";
        private const string AT_PRODUCT_ID = "productId";
        private const string AT_LANG = "lang";
        private const string NS_CATALOG = "http://welsaria.com/peldenor/catalog";

        private static readonly string[] GLOBAL_RESOURCES = { ConnectionCodesResource, ProductCategoriesResource, CatalogResource };
        private static readonly string[] PACKAGE_RESOURCES = { ParameterTypesResource, WidgetTypesResource, ChannelTypesResource, ProductsResource };

        #endregion

        #region State

        /// <summary>
        /// Everything one load produced. It is built completely before it replaces the current
        /// one, so readers always see a whole library.
        /// </summary>
        private sealed class LibraryState
        {
            public string Source;
            public List<Package> Packages = new List<Package>();
            public List<ConnectionCode> ConnectionCodes = new List<ConnectionCode>();
            public List<ProductCategory> Categories = new List<ProductCategory>();
            public List<Product> Products = new List<Product>();
            public Dictionary<string, Product> ProductsById = new Dictionary<string, Product>(StringComparer.Ordinal);
            public List<Product> PowerProducts = new List<Product>();
            public List<CatalogProduct> FullCatalog = new List<CatalogProduct>();
            public List<CatalogProduct> FullCatalogWithoutDeprecated = new List<CatalogProduct>();
            public List<CatalogProduct> Catalog = new List<CatalogProduct>();
            public List<CatalogProduct> CatalogWithoutDeprecated = new List<CatalogProduct>();
            public List<string> Languages = new List<string>();
        }

        private static volatile LibraryState s_state = new LibraryState();
        private static readonly object s_loadLock = new object();

        #endregion

        #region Loading

        /// <summary>
        /// Loads the library of a folder (see the class remarks for its layout).
        /// </summary>
        /// <param name="folder">the library folder</param>
        /// <exception cref="DirectoryNotFoundException">if the folder does not exist</exception>
        /// <exception cref="XMLReaderException">if a resource is malformed</exception>
        public static void LoadDirectory(string folder)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));
            // DirectoryPersister creates its root: check first, so that loading never creates an
            // empty library folder.
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("The library folder " + folder + " does not exist");
            Load(new DirectoryPersister(folder));
        }

        /// <summary>
        /// Loads the library of a zip file, whose entries follow the folder layout.
        /// </summary>
        /// <param name="zipFile">the zip file</param>
        /// <exception cref="FileNotFoundException">if the file does not exist</exception>
        /// <exception cref="XMLReaderException">if a resource is malformed</exception>
        public static void LoadZip(string zipFile)
        {
            if (zipFile == null)
                throw new ArgumentNullException(nameof(zipFile));
            if (!File.Exists(zipFile))
                throw new FileNotFoundException("The library file " + zipFile + " does not exist", zipFile);
            using (var persister = new ZipPersister(zipFile, false))
            {
                Load(persister);
            }
        }

        /// <summary>
        /// Loads the library that a persister holds and makes it the current library. Images and
        /// icons are read during the load, so the persister is not needed afterwards.
        /// </summary>
        /// <param name="persister">the library storage</param>
        /// <exception cref="XMLReaderException">if a resource is malformed</exception>
        private static void Load(IPersister persister)
        {
            if (persister == null)
                throw new ArgumentNullException(nameof(persister));

            lock (s_loadLock)
            {
                Logging.LibraryActivity.Info("Loading library {0}", persister.Id);
                var state = Read(persister);
                s_state = state;
                Logging.LibraryActivity.Info("Loaded library {0}: {1} packages, {2} products, {3} catalog products",
                    persister.Id, state.Packages.Count, state.Products.Count, state.FullCatalog.Count);
            }
        }

        /// <summary>
        /// Forgets the current library: every collection becomes empty.
        /// </summary>
        public static void Unload()
        {
            lock (s_loadLock)
            {
                s_state = new LibraryState();
            }
        }

        /// <summary>
        /// A name as a persister lists it, without its ".xml" extension (DirectoryPersister lists
        /// names without extension, ZipPersister with it).
        /// </summary>
        private static string BaseName(string name)
        {
            return name.EndsWith(ResourceExtension, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - ResourceExtension.Length)
                : name;
        }

        private static Stream Open(IPersister persister, string baseName)
        {
            return persister.GetData(baseName + ResourceExtension);
        }

        private static LibraryState Read(IPersister persister)
        {
            var state = new LibraryState { Source = persister.Id };

            // The resource names, without extension, split at their dots: kind[.package][.lang]
            var names = new HashSet<string>(persister.FindDataNames(@"\.xml$").Select(BaseName), StringComparer.Ordinal);
            var parts = names.Select(n => n.Split('.')).ToList();

            var packageIds = parts.Where(p => PACKAGE_RESOURCES.Contains(p[0]) && (p.Length == 2 || p.Length == 3))
                .Select(p => p[1]).Distinct().OrderBy(id => id, StringComparer.Ordinal).ToList();
            state.Packages.AddRange(packageIds.Select(id => new Package(id)));

            // Localisation resource names of a base resource name, in a stable order
            IEnumerable<string> L10NOf(string baseName)
            {
                var depth = baseName.Split('.').Length + 1;
                return names.Where(n => n.StartsWith(baseName + ".", StringComparison.Ordinal) && n.Split('.').Length == depth)
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();
            }

            foreach (var lang in parts.Where(p => (GLOBAL_RESOURCES.Contains(p[0]) && p.Length == 2) || (PACKAGE_RESOURCES.Contains(p[0]) && p.Length == 3))
                .Select(p => p[p.Length - 1]).Distinct().OrderBy(l => l, StringComparer.Ordinal))
            {
                state.Languages.Add(lang);
            }

            foreach (var unknown in parts.Where(p => !GLOBAL_RESOURCES.Contains(p[0]) && !PACKAGE_RESOURCES.Contains(p[0])))
            {
                Logging.LibraryActivity.Debug("Library {0}: resource {1} is not a library resource", persister.Id, string.Join(".", unknown));
            }

            // A resource, then its localisations
            void ParseWithL10N(string baseName, Action<Stream> parse, Action<Stream> parseL10N)
            {
                ParseResource(persister, baseName, parse);
                foreach (var l10n in L10NOf(baseName))
                    ParseResource(persister, l10n, parseL10N);
            }

            // Connection codes: shared by the whole library
            var codes = new ConnectionCodeLib();
            ParseWithL10N(ConnectionCodesResource, s => codes.Parse(s), s => codes.ParseL10N(s));
            state.ConnectionCodes.AddRange(codes.Items);

            // Package contents, one kind at a time across all packages, so that an item may refer
            // to an item of any package. The Package setters put each item in its package library.
            foreach (var package in state.Packages)
                ParseWithL10N(ParameterTypesResource + "." + package.Id,
                    s => package.ParameterTypeLib.Parse(s, package), s => package.ParameterTypeLib.ParseL10N(s));
            var parameterTypes = state.Packages.SelectMany(p => p.ParameterTypeLib.Items).ToList();

            foreach (var package in state.Packages)
                ParseWithL10N(WidgetTypesResource + "." + package.Id,
                    s => package.WidgetTypeLib.Parse(s, parameterTypes, state.ConnectionCodes, package), s => package.WidgetTypeLib.ParseL10N(s));
            var widgetTypes = state.Packages.SelectMany(p => p.WidgetTypeLib.Items).ToList();

            foreach (var package in state.Packages)
                ParseWithL10N(ChannelTypesResource + "." + package.Id,
                    s => package.ChannelTypeLib.Parse(s, parameterTypes, state.ConnectionCodes, widgetTypes, package), s => package.ChannelTypeLib.ParseL10N(s));
            var channelTypes = state.Packages.SelectMany(p => p.ChannelTypeLib.Items).ToList();

            foreach (var package in state.Packages)
                ParseWithL10N(ProductsResource + "." + package.Id,
                    s => package.ProductLib.Parse(s, state.Packages, channelTypes, parameterTypes, widgetTypes, package), s => package.ProductLib.ParseL10N(s));
            foreach (var product in state.Packages.SelectMany(p => p.ProductLib.Items))
            {
                if (product.Id == null || state.ProductsById.ContainsKey(product.Id))
                {
                    Logging.LibraryActivity.Warn("Library {0}: product {1} is defined more than once; the first definition is kept", persister.Id, product.Id);
                    continue;
                }
                state.ProductsById.Add(product.Id, product);
                state.Products.Add(product);
            }
            state.PowerProducts.AddRange(state.Products.Where(p => p.ProductType == ProductType.Power));
            // The flattened contents and activations of each product, which devices are built from
            foreach (var product in state.Products)
                Activations.ProcessActivations(product);

            // Product categories: shared by the whole library
            var categories = new ProductCategoryLib();
            ParseWithL10N(ProductCategoriesResource, s => categories.Parse(s), s => categories.ParseL10N(s));
            state.Categories.AddRange(categories.Items);

            // Catalog: from its own resource, or else from the catalog entries of the products
            if (names.Contains(CatalogResource))
            {
                ParseResource(persister, CatalogResource, s => ParseCatalog(s, persister, CatalogResource, state.FullCatalog));
                foreach (var l10n in L10NOf(CatalogResource))
                    ParseResource(persister, l10n, s => ParseCatalogL10N(s, persister, l10n, state.FullCatalog));
            }
            else
            {
                state.FullCatalog.AddRange(MakeCatalog(state.Products));
            }

            // Pictures and icons
            foreach (var reference in state.Products.SelectMany(p => p.References))
                reference.Image = persister.GetImage(reference);
            foreach (var catalogProduct in state.FullCatalog)
            {
                foreach (var reference in catalogProduct.References)
                    reference.Image = persister.GetImage(reference);
                if (catalogProduct.Icon != null)
                    persister.LoadIcon(catalogProduct.Icon);
            }

            state.FullCatalogWithoutDeprecated.AddRange(state.FullCatalog.Where(c => !c.IsDeprecated));
            // The catalog offered for new devices: the entries whose product the library holds
            state.Catalog.AddRange(state.FullCatalog.Where(c => c.ProductId != null && state.ProductsById.ContainsKey(c.ProductId)));
            state.CatalogWithoutDeprecated.AddRange(state.Catalog.Where(c => !c.IsDeprecated));
            foreach (var orphan in state.FullCatalog.Except(state.Catalog))
            {
                Logging.LibraryActivity.Warn("Library {0}: catalog product {1} refers to the product {2}, which the library does not hold",
                    persister.Id, orphan.Id, orphan.ProductId);
            }

            return state;
        }

        /// <summary>
        /// Parses one resource if it exists. The parsers close the stream.
        /// </summary>
        private static void ParseResource(IPersister persister, string baseName, Action<Stream> parse)
        {
            var data = Open(persister, baseName);
            if (data == null)
                return;
            Logging.LibraryActivity.Debug("Library {0}: reading {1}{2}", persister.Id, baseName, ResourceExtension);
            try
            {
                parse(data);
            }
            catch (Exception e)
            {
                Logging.LibraryActivity.Error(e, "Library {0}: resource {1}{2} could not be read", persister.Id, baseName, ResourceExtension);
                throw;
            }
            finally
            {
                data.Dispose();
            }
        }

        private static string SourceName(Stream data, IPersister persister, string baseName)
        {
            // Same naming as the library parsers, with the resource name when the stream is no file
            return data is FileStream fs ? fs.Name : persister.Id + "/" + baseName + ResourceExtension;
        }

        private static XmlReader CreateReader(Stream data)
        {
            return XmlReader.Create(new StreamReader(data, Encoding.UTF8), new XmlReaderSettings { CloseInput = true });
        }

        /// <summary>
        /// Reads the catalog-product elements of a catalog resource.
        /// </summary>
        private static void ParseCatalog(Stream data, IPersister persister, string baseName, List<CatalogProduct> catalog)
        {
            using (XmlReader reader = CreateReader(data))
            {
                try
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement() && reader.LocalName == EL_CATALOG_PRODUCT)
                        {
                            var catalogProduct = new CatalogProduct();
                            catalogProduct.Read(reader.ReadSubtree());
                            catalog.Add(catalogProduct);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var info = (IXmlLineInfo)reader;
                    throw new XMLReaderException(SourceName(data, persister, baseName), info.LineNumber, info.LinePosition, ex);
                }
            }
        }

        /// <summary>
        /// Reads a catalog localisation: a library element with its lang, holding catalog-product
        /// elements that name a loaded catalog product by id (and productId, when several share
        /// the id). An unknown id is an error, as in the other localisation parsers.
        /// </summary>
        private static void ParseCatalogL10N(Stream data, IPersister persister, string baseName, List<CatalogProduct> catalog)
        {
            using (XmlReader reader = CreateReader(data))
            {
                try
                {
                    string lang = LocalizationManager.Locale.Default;
                    while (reader.Read())
                    {
                        if (!reader.IsStartElement())
                            continue;
                        switch (reader.LocalName)
                        {
                            case EL_LIB:
                                lang = reader.GetAttribute(AT_LANG);
                                break;
                            case EL_CATALOG_PRODUCT:
                                var id = reader.GetAttribute(AT_ID);
                                var productId = reader.GetAttribute(AT_PRODUCT_ID);
                                var catalogProduct = catalog.First(c => c.Id == id && (productId == null || c.ProductId == productId));
                                catalogProduct.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var info = (IXmlLineInfo)reader;
                    throw new XMLReaderException(SourceName(data, persister, baseName), info.LineNumber, info.LinePosition, ex);
                }
            }
        }

        /// <summary>
        /// Makes the catalog of a library without catalog resource: each catalog entry of each
        /// product is written as a catalog-product element (CatalogProduct.Write, with the
        /// localisations of CatalogProduct.WriteL10N) and read back (CatalogProduct.Read and
        /// ReadL10N), which is the path a catalog resource takes.
        /// </summary>
        private static IEnumerable<CatalogProduct> MakeCatalog(IEnumerable<Product> products)
        {
            var catalog = new List<CatalogProduct>();
            foreach (var product in products)
            {
                foreach (var entry in product.CatalogEntries)
                {
                    var catalogProduct = new CatalogProduct();
                    catalogProduct.Read(WriteElement(w => CatalogProduct.Write(w, entry)));

                    var languages = new HashSet<string>(product.Localizations.Keys);
                    languages.UnionWith(entry.Localizations.Keys);
                    languages.UnionWith(entry.References.SelectMany(r => r.Localizations.Keys));
                    foreach (var lang in languages.OrderBy(l => l, StringComparer.Ordinal))
                    {
                        catalogProduct.ReadL10N(lang, WriteElement(w => CatalogProduct.WriteL10N(lang, w, entry)));
                    }
                    catalog.Add(catalogProduct);
                }
            }
            return catalog;
        }

        /// <summary>
        /// Writes one catalog-product element and returns a reader positioned before it.
        /// </summary>
        private static XmlReader WriteElement(Action<XmlWriter> write)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(EL_CATALOG_PRODUCT, NS_CATALOG);
                write(writer);
                writer.WriteEndElement();
            }
            return XmlReader.Create(new StringReader(text.ToString()));
        }

        #endregion

        #region Library contents

        /// <summary>
        /// Identifier of the persister the current library was loaded from (its folder or zip
        /// file), null when no library is loaded.
        /// </summary>
        public static string Source => s_state.Source;

        /// <summary>
        /// The packages of the library, in the order of their ids.
        /// </summary>
        public static IReadOnlyList<Package> Packages => s_state.Packages;

        /// <summary>
        /// The connection codes of the library.
        /// </summary>
        public static IReadOnlyList<ConnectionCode> ConnectionCodes => s_state.ConnectionCodes;

        /// <summary>
        /// The top-level product categories of the library.
        /// </summary>
        public static IReadOnlyList<ProductCategory> Categories => s_state.Categories;

        /// <summary>
        /// The languages that the library has localisation resources for.
        /// </summary>
        public static IReadOnlyList<string> Languages => s_state.Languages;

        /// <summary>
        /// The power products (ProductType.Power) of the library.
        /// </summary>
        public static IEnumerable<Product> PowerProducts => s_state.PowerProducts;

        /// <summary>
        /// Every catalog product read, deprecated ones included. Saved devices are resolved
        /// against it.
        /// </summary>
        public static IEnumerable<CatalogProduct> FullCatalog => s_state.FullCatalog;

        /// <summary>
        /// The catalog products of FullCatalog with at least one reference that is not deprecated.
        /// </summary>
        public static IEnumerable<CatalogProduct> FullCatalogWithoutDeprecated => s_state.FullCatalogWithoutDeprecated;

        /// <summary>
        /// The catalog offered for new devices: the catalog products whose product the library
        /// holds, so that a device can be made from each of them.
        /// </summary>
        public static IEnumerable<CatalogProduct> Catalog => s_state.Catalog;

        /// <summary>
        /// The catalog products of Catalog with at least one reference that is not deprecated.
        /// </summary>
        public static IEnumerable<CatalogProduct> CatalogWithoutDeprecated => s_state.CatalogWithoutDeprecated;

        #endregion

        #region Queries

        /// <summary>
        /// The product with the given id, or null when the library has none.
        /// </summary>
        public static Product GetProduct(string id)
        {
            if (id == null)
                return null;
            return s_state.ProductsById.TryGetValue(id, out Product product) ? product : null;
        }

        /// <summary>
        /// The catalog product that a device requires by reference (the references listed in the
        /// required-auto-devices attribute): the first catalog product with a product reference of
        /// that id, else the first whose own id it is, searching the catalog without deprecated
        /// entries first, then the whole catalog. Null when none matches.
        /// </summary>
        public static CatalogProduct GetRequiredDevice(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
                return null;
            var state = s_state;
            return state.CatalogWithoutDeprecated.FirstOrDefault(c => c.References.Any(r => r.Id == reference))
                ?? state.Catalog.FirstOrDefault(c => c.References.Any(r => r.Id == reference))
                ?? state.CatalogWithoutDeprecated.FirstOrDefault(c => c.Id == reference)
                ?? state.Catalog.FirstOrDefault(c => c.Id == reference);
        }

        /// <summary>
        /// The power device types that the product can connect, from its
        /// "connectable-power-devices" attribute (space-separated). Null when it has none.
        /// </summary>
        public static IEnumerable<string> GetConnectablePowerDevices(Product product)
        {
            return SplitTypes(product?.Attributes.FirstOrDefault(a => a.Id == ATTR_CONNECTABLE_POWER_DEVICES)?.Value);
        }

        /// <summary>
        /// The power device types that the channel can connect, from the
        /// "connectable-power-devices" attribute of its channel type. Null when it has none.
        /// </summary>
        public static IEnumerable<string> GetConnectablePowerDevices(Channel channel)
        {
            return SplitTypes(channel?.Type?.Attributes.FirstOrDefault(a => a.Id == ATTR_CONNECTABLE_POWER_DEVICES)?.Value);
        }

        /// <summary>
        /// The power device types that the catalog channel can connect, from its
        /// "connectable-power-devices" attribute. Null when it has none.
        /// </summary>
        public static IEnumerable<string> GetConnectablePowerDevices(CatalogChannel channel)
        {
            if (channel == null)
                return null;
            return channel.Attributes.TryGetValue(ATTR_CONNECTABLE_POWER_DEVICES, out string value) ? SplitTypes(value) : null;
        }

        private static IEnumerable<string> SplitTypes(string value)
        {
            return value?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}
