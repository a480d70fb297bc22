/*
 * Exercises the static LibraryManager, so each test instance unloads it when constructed and again
 * in Dispose, and restores the locale it found. Each test also gets its own temp folder, which is
 * deleted at the end. CopyTestLibrary copies the TestLibrary files shipped beside the test
 * assembly into that folder, so a test may edit them. AssertTestLibraryContents holds what every
 * load of that library must produce. It is reused after loading from a folder, from a zip, and
 * from files rewritten by the Persist methods. The error tests check what XMLReaderException
 * reports and what state is left behind after a failed load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Catalog
{
    /// <summary>
    /// LibraryManager is static: every test that loads a library belongs to this collection, so
    /// they never run at the same time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class LibraryManagerCollection
    {
        /// <summary>
        /// This one constant is used by the definition and by every Collection attribute. Test
        /// classes in other folders reuse it too, because they also load into the static
        /// LibraryManager and must not run alongside these tests.
        /// </summary>
        public const string Name = "LibraryManager";
    }

    /// <summary>
    /// The catalog job: a small library (Catalog/TestLibrary, in the format the parsers read)
    /// loaded through LibraryManager from a folder and from a zip file.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class LibraryManagerTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance gets a folder of
        /// its own.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "catalog-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _savedLocale;

        public LibraryManagerTests()
        {
            Directory.CreateDirectory(_dir);
            // Locale.Current is static and several tests change it. It is saved here and put back
            // in Dispose.
            _savedLocale = LocalizationManager.Locale.Current;
            LibraryManager.Unload();
        }

        public void Dispose()
        {
            // The library is unloaded before its folder is deleted, so that no loaded library
            // points at a folder that has gone.
            LibraryManager.Unload();
            LocalizationManager.Locale.Current = _savedLocale;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// A fresh copy of the test library, which the test may change.
        /// </summary>
        private string CopyTestLibrary(string name = "library")
        {
            // GetFiles is not recursive, so only the top-level resource files are copied. Tests
            // that need images or icons create those subfolders themselves.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Catalog", "TestLibrary");
            string target = Path.Combine(_dir, name);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                // File.Copy without overwrite throws if the file already exists, so each name can
                // be copied into a target only once.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            return target;
        }

        private static void AssertTestLibraryContents()
        {
            // Packages, connection codes, languages
            Assert.Equal(new[] { "core" }, LibraryManager.Packages.Select(p => p.Id));
            // The ids are sorted here because connection code order is not checked. Product order,
            // further down, is checked exactly as stored.
            Assert.Equal(new[] { 1, 5 }, LibraryManager.ConnectionCodes.Select(c => c.Id).OrderBy(i => i));
            Assert.Equal(new[] { "fr-FR" }, LibraryManager.Languages);
            Package core = LibraryManager.Packages[0];
            Assert.Equal(new[] { "onoff", "percent" }, core.ParameterTypeLib.Items.Select(t => t.Id).OrderBy(i => i));
            Assert.Equal("switch-widget", Assert.Single(core.WidgetTypeLib.Items).Id);
            Assert.Equal("switch-channel", Assert.Single(core.ChannelTypeLib.Items).Id);
            Assert.Equal(new[] { "SW-4", "LAMP" }, core.ProductLib.Items.Select(p => p.Id));

            // A product and its channels, found by reference
            CatalogProduct catalogProduct = LibraryManager.GetRequiredDevice("MTN-4");
            Assert.NotNull(catalogProduct);
            Assert.Equal("SW-4", catalogProduct.Id);
            Assert.Equal("Switch actuator 4 channels", catalogProduct.Model);
            Assert.Equal(BusType.Virtual, catalogProduct.BusType);
            Assert.Equal(Mounting.DIN, catalogProduct.Mounting);
            Assert.Equal(4d, catalogProduct.DinSize);

            // ProductId leads from the catalog entry to the library product, which has the
            // revision, the references and the channels.
            Product product = LibraryManager.GetProduct(catalogProduct.ProductId);
            Assert.NotNull(product);
            Assert.Equal(2, product.Revision);
            Assert.Equal(new[] { "MTN-4", "MTN-4-OLD" }, product.References.Select(r => r.Id));
            Assert.Equal(new[] { "ch1", "ch2" }, product.Channels.Select(c => c.Id));
            Channel ch1 = product.Channels[0];
            Assert.Equal("switch-channel", ch1.Type.Id);
            // The channel's type must be the very instance that the package holds, not an equal
            // copy.
            Assert.Same(core.ChannelTypeLib.Items[0], ch1.Type);
            var delay = Assert.Single(ch1.Type.Parameters);
            Assert.Equal("percent", delay.Type.Id);
            Assert.Equal(ParameterTypeType.Range, delay.Type.Type);
            Assert.Equal(100d, delay.Type.RangeParameter.Max);
            var datapoint = Assert.Single(ch1.Type.Datapoints);
            // The datapoint's main connection code is likewise resolved to the shared object with
            // id 1.
            Assert.Same(LibraryManager.ConnectionCodes.First(c => c.Id == 1), datapoint.MainCC);

            // Unknown products and references
            Assert.Null(LibraryManager.GetProduct("NO-SUCH-PRODUCT"));
            // A null id gives null instead of throwing.
            Assert.Null(LibraryManager.GetProduct(null));
            Assert.Null(LibraryManager.GetRequiredDevice("NO-SUCH-REFERENCE"));

            // Power products and connectable power devices
            Assert.Equal("LAMP", Assert.Single(LibraryManager.PowerProducts).Id);
            Assert.Equal(new[] { "lamp230V" }, LibraryManager.GetConnectablePowerDevices(product));
            // The channel has its own list, which is longer than the product's. A power product
            // such as LAMP gives null rather than an empty list.
            Assert.Equal(new[] { "lamp230V", "blind230V" }, LibraryManager.GetConnectablePowerDevices(ch1));
            Assert.Null(LibraryManager.GetConnectablePowerDevices(LibraryManager.GetProduct("LAMP")));

            // Categories
            ProductCategory lighting = Assert.Single(LibraryManager.Categories);
            Assert.Equal("lighting", lighting.Id);
            Assert.Equal("switches", Assert.Single(lighting.SubCategories).Id);
            Assert.True(catalogProduct.IsInCategory(lighting));

            // Localised labels, with the fallbacks of LocalizationManager
            LocalizationManager.Locale.Current = "fr-FR";
            Assert.Equal("Actionneur 4 voies", LocalizationManager.Label(catalogProduct));
            Assert.Equal("Voie 1", LocalizationManager.Label(ch1));
            Assert.Equal("Act. 4 voies", LocalizationManager.ShortLabel(product));
            Assert.Equal("Commutation", LocalizationManager.Label(LibraryManager.ConnectionCodes.First(c => c.Id == 1)));
            Assert.Equal("Eclairage", LocalizationManager.Label(lighting));
            Assert.Equal("Interrupteurs", LocalizationManager.Label(lighting.SubCategories[0]));
            // de-DE has no resources in this library (Languages holds only fr-FR). Both it and the
            // default locale still get the fr-FR text.
            LocalizationManager.Locale.Current = "de-DE";
            Assert.Equal("Voie 1", LocalizationManager.Label(ch1));
            LocalizationManager.Locale.Current = LocalizationManager.Locale.Default;
            Assert.Equal("Voie 1", LocalizationManager.Label(ch1));
            // No localisation at all: the label falls back to the id
            Assert.Equal("on", LocalizationManager.Label(core.ParameterTypeLib.Items.First(t => t.Id == "onoff").ListParameter.Items[1]));
        }

        [Fact]
        public void LoadsTheLibraryOfAFolder()
        {
            string folder = CopyTestLibrary();

            LibraryManager.LoadDirectory(folder);

            // Source is exactly the path that was passed in.
            Assert.Equal(folder, LibraryManager.Source);
            AssertTestLibraryContents();

            // Catalog views: DIM-2 names a product the library lacks, SW-4-OLD has only deprecated
            // references.
            Assert.Equal(new[] { "SW-4", "SW-4-OLD", "LAMP", "DIM-2" }, LibraryManager.FullCatalog.Select(c => c.Id));
            Assert.Equal(new[] { "SW-4", "LAMP", "DIM-2" }, LibraryManager.FullCatalogWithoutDeprecated.Select(c => c.Id));
            Assert.Equal(new[] { "SW-4", "SW-4-OLD", "LAMP" }, LibraryManager.Catalog.Select(c => c.Id));
            Assert.Equal(new[] { "SW-4", "LAMP" }, LibraryManager.CatalogWithoutDeprecated.Select(c => c.Id));

            // The catalog resource's own data: its channel attributes and its localisation
            CatalogProduct sw4 = LibraryManager.FullCatalog.First();
            // The catalog resource gives SW-4 a single channel, even though the library product
            // has two.
            CatalogChannel channel = Assert.Single(sw4.Channels);
            Assert.Equal("ch1", channel.Identity);
            Assert.Equal(new[] { "lamp230V", "blind230V" }, LibraryManager.GetConnectablePowerDevices(channel));
            LocalizationManager.Locale.Current = "fr-FR";
            Assert.Equal("Actionneur de commutation, 4 voies de 16 A", LocalizationManager.Description(sw4));
            Assert.Equal("Act. 4 voies", LocalizationManager.ShortLabel(sw4));
            // A catalog product without localisation has no label
            Assert.Null(LocalizationManager.Label(LibraryManager.FullCatalog.Last()));
        }

        [Fact]
        public void LoadsTheLibraryOfAZipFile()
        {
            string folder = CopyTestLibrary();
            string zip = Path.Combine(_dir, "library.zip");
            // The archive entries sit at its root under the same file names, which is what LoadZip
            // is expected to read.
            ZipFile.CreateFromDirectory(folder, zip);

            LibraryManager.LoadZip(zip);

            Assert.Equal(zip, LibraryManager.Source);
            AssertTestLibraryContents();
            // The zip gives the same four catalog entries as the folder.
            Assert.Equal(4, LibraryManager.FullCatalog.Count());
            Assert.Equal(new[] { "SW-4", "LAMP" }, LibraryManager.CatalogWithoutDeprecated.Select(c => c.Id));
        }

        [Fact]
        public void LoadsPicturesAndIconsFromTheLibraryFolders()
        {
            string folder = CopyTestLibrary();
            Directory.CreateDirectory(Path.Combine(folder, "images"));
            // A reference's picture is the file under images named by the reference id, with no
            // extension.
            File.WriteAllBytes(Path.Combine(folder, "images", "MTN-4"), new byte[] { 1, 2, 3 });
            // This text replace only adds the icon attribute if the attribute sequence in
            // catalog.xml matches exactly. Otherwise nothing changes and the icon assertions fail.
            File.WriteAllText(Path.Combine(folder, "catalog.xml"),
                File.ReadAllText(Path.Combine(folder, "catalog.xml")).Replace("productId=\"SW-4\" model=\"Switch actuator 4 channels\"", "productId=\"SW-4\" icon=\"switch\" model=\"Switch actuator 4 channels\""));
            Directory.CreateDirectory(Path.Combine(folder, "icons"));
            // Only a "-small" file exists for the icon, so ImageSmall is filled and ImageLarge
            // stays null.
            File.WriteAllBytes(Path.Combine(folder, "icons", "switch-small"), new byte[] { 9 });

            LibraryManager.LoadDirectory(folder);

            Assert.Equal(new byte[] { 1, 2, 3 }, LibraryManager.GetProduct("SW-4").References[0].Image);
            // MTN-4-OLD has no image file, so its Image is null.
            Assert.Null(LibraryManager.GetProduct("SW-4").References[1].Image);
            CatalogProduct sw4 = LibraryManager.GetRequiredDevice("MTN-4");
            Assert.Equal(new byte[] { 1, 2, 3 }, sw4.References.First().Image);
            Assert.Equal("switch", sw4.Icon.Id);
            Assert.Equal(new byte[] { 9 }, sw4.Icon.ImageSmall);
            Assert.Null(sw4.Icon.ImageLarge);
        }

        /// <summary>
        /// The library's own Persist methods write the resources that LibraryManager reads. A
        /// library without catalog resource gets its catalog from the catalog entries of its
        /// products.
        /// </summary>
        [Fact]
        public void ReadsWhatTheLibraryPersistMethodsWrite()
        {
            // The library is loaded first, because every Persist call below writes items taken
            // from the loaded library.
            LibraryManager.LoadDirectory(CopyTestLibrary());
            Package core = LibraryManager.Packages[0];
            string saved = Path.Combine(_dir, "saved");
            var persister = new DirectoryPersister(saved);

            // Each stream is disposed before the next file is written, so every file is complete
            // before LoadDirectory reads the folder.
            void Save(string name, Action<Stream> persist)
            {
                using (Stream stream = persister.GetDataStorage(name))
                {
                    persist(stream);
                }
            }

            var codes = new ConnectionCodeLib();
            // The file names follow the library's naming: kind.xml or kind.package.xml, with the
            // locale added for localised files. No catalog file is written, so the reload has to
            // build its catalog from the product entries.
            Save("connectionCodes.xml", s => codes.Persist(LibraryManager.ConnectionCodes, s, true));
            Save("connectionCodes.fr-FR.xml", s => codes.PersistL10N("fr-FR", LibraryManager.ConnectionCodes, s, true));
            Save("parameterTypes.core.xml", s => core.ParameterTypeLib.Persist(core.ParameterTypeLib.Items, s, true));
            Save("widgetTypes.core.xml", s => core.WidgetTypeLib.Persist(core.WidgetTypeLib.Items, s, true));
            Save("channelTypes.core.xml", s => core.ChannelTypeLib.Persist(core.ChannelTypeLib.Items, s, true));
            Save("products.core.xml", s => core.ProductLib.Persist(core.ProductLib.Items, s, true));
            Save("products.core.fr-FR.xml", s => core.ProductLib.PersistL10N("fr-FR", core.ProductLib.Items, s, true));
            var categories = new ProductCategoryLib();
            Save("productCategories.xml", s => categories.Persist(LibraryManager.Categories, s, true));
            Save("productCategories.fr-FR.xml", s => categories.PersistL10N("fr-FR", LibraryManager.Categories, s, true));

            // Loading from saved replaces the library loaded from the copy.
            LibraryManager.LoadDirectory(saved);

            AssertTestLibraryContents();
            // The catalog made from the catalog entries: one catalog product per entry
            Assert.Equal(new[] { "SW-4", "SW-4-OLD", "LAMP" }, LibraryManager.FullCatalog.Select(c => c.Id));
            // A power catalog entry carries no references, and a catalog product whose references
            // are all deprecated (here: none) counts as deprecated.
            Assert.Equal(new[] { "SW-4" }, LibraryManager.CatalogWithoutDeprecated.Select(c => c.Id));
            CatalogProduct sw4 = LibraryManager.GetRequiredDevice("MTN-4");
            Assert.Equal("SW-4", sw4.ProductId);
            Assert.Equal(Mounting.DIN, sw4.Mounting);
            // One catalog channel per channel whose type has attributes (CatalogChannel.IsWritable)
            Assert.Equal(2, sw4.Channels.Count);
            Assert.All(sw4.Channels, c => Assert.Equal(new[] { "lamp230V", "blind230V" }, LibraryManager.GetConnectablePowerDevices(c)));
            LocalizationManager.Locale.Current = "fr-FR";
            Assert.Equal("Actionneur 4 voies", LocalizationManager.Label(sw4));
        }

        /// <summary>
        /// Persist writes without indentation by default, so the elements of a channel type
        /// follow each other with no whitespace in between.
        /// </summary>
        [Fact]
        public void KeepsBothScriptsAndTheParameterStringOfACompactChannelTypeFile()
        {
            // The whole document is on one line, so the CDATA sections and elements touch each
            // other with no whitespace between them.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><library xmlns=\"http://welsaria.com/peldenor/channelType\">"
                + "<channelType id=\"scripted\" direction=\"actuator\">"
                + "<parameter id=\"delay\" defaultValue=\"0\" order=\"1\"><comment><![CDATA[note]]></comment><localizedString id=\"label\" ref=\"delay.label\"/></parameter>"
                + "<powerToChannelScript><![CDATA[p2c]]></powerToChannelScript><channelToPowerScript><![CDATA[c2p]]></channelToPowerScript>"
                + "</channelType></library>";
            var lib = new ChannelTypeLib();
            // Empty lookup lists are enough, since this XML refers to no parameter type,
            // connection code or widget type.
            lib.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml)), new List<ParameterType>(), new List<ConnectionCode>(), new List<WidgetType>(), null);

            var saved = new MemoryStream();
            lib.Persist(lib.Items, saved);
            string text = Encoding.UTF8.GetString(saved.ToArray());

            // Both scripts and the parameter's label reference must come through a
            // parse-and-persist round trip.
            Assert.Contains("<powerToChannelScript><![CDATA[p2c]]>", text);
            Assert.Contains("<channelToPowerScript><![CDATA[c2p]]>", text);
            Assert.Contains("ref=\"delay.label\"", text);
        }

        [Fact]
        public void ReloadsAProductMovedToABusTypeWithoutExtension()
        {
            LibraryManager.LoadDirectory(CopyTestLibrary());
            Package core = LibraryManager.Packages[0];
            Product sw4 = core.ProductLib.Items.First(p => p.Id == "SW-4");
            // The loaded item is changed in memory only; Dispose unloads the library afterwards.
            sw4.BusType = BusType.SpaceLYnk;

            var saved = new MemoryStream();
            core.ProductLib.Persist(new[] { sw4 }, saved);
            // Persist leaves the stream at its end, so it is rewound before Parse reads it.
            saved.Position = 0;
            var lib = new ProductLib();
            // The loaded packages and type lists are passed in so that the product's references
            // resolve as they did in the original load.
            lib.Parse(saved, LibraryManager.Packages, core.ChannelTypeLib.Items, core.ParameterTypeLib.Items, core.WidgetTypeLib.Items, null);

            Product reloaded = Assert.Single(lib.Items);
            Assert.Equal(BusType.SpaceLYnk, reloaded.BusType);
            // SpaceLYnk has no extension, so the reloaded product's Extension is null.
            Assert.Null(reloaded.Extension);
        }

        [Fact]
        public void ReportsAMalformedResourceWithItsFileAndLine()
        {
            string good = CopyTestLibrary("good");
            // A good library is loaded first, to show that a failed load keeps it in place.
            LibraryManager.LoadDirectory(good);
            string bad = CopyTestLibrary("bad");
            string products = Path.Combine(bad, "products.core.xml");
            // Line 9 holds channel ch2, whose order must be a number
            string[] lines = File.ReadAllLines(products);
            // This confirms the zero-based index still points at the ch2 line before that line is
            // edited.
            Assert.Contains("id=\"ch2\"", lines[8]);
            lines[8] = lines[8].Replace("order=\"2\"", "order=\"second\"");
            File.WriteAllLines(products, lines);

            // The FormatException from the non-numeric order reaches the caller wrapped in an
            // XMLReaderException.
            var error = Assert.Throws<XMLReaderException>(() => LibraryManager.LoadDirectory(bad));

            // The readers of the product and its channel are disposed as the error goes up, which
            // moves the parser to the end of the product element: line 11 is where it stopped.
            Assert.Equal("  </product>", lines[10]);
            string report = error.ToString();
            // The report begins with the file path, the line and the column.
            Assert.StartsWith("File '" + products + "' line 11 col ", report);
            Assert.Contains("FormatException", report);
            // The library loaded before stays in place
            Assert.Equal(good, LibraryManager.Source);
            Assert.NotNull(LibraryManager.GetProduct("SW-4"));
        }

        [Fact]
        public void ReportsAMalformedCatalogInAZipWithItsEntryName()
        {
            string folder = CopyTestLibrary();
            string catalog = Path.Combine(folder, "catalog.xml");
            // Cut inside the second catalog product: the document ends early
            string text = File.ReadAllText(catalog);
            // The text is cut just before the LAMP element, so the document ends inside the
            // catalog root and the XML reader throws. If that element is not found, IndexOf
            // returns -1 and Substring throws.
            File.WriteAllText(catalog, text.Substring(0, text.IndexOf("<catalog-product id=\"LAMP\"", StringComparison.Ordinal)));
            string zip = Path.Combine(_dir, "broken.zip");
            ZipFile.CreateFromDirectory(folder, zip);

            var error = Assert.Throws<XMLReaderException>(() => LibraryManager.LoadZip(zip));

            string report = error.ToString();
            // Inside a zip, the file is named as the zip path, a slash, and the entry name.
            Assert.StartsWith("File '" + zip + "/catalog.xml' line ", report);
            Assert.Contains("XmlException", report);
            // Nothing was loaded before this test (the constructor unloaded), so a failed load
            // leaves Source null and FullCatalog empty rather than null.
            Assert.Null(LibraryManager.Source);
            Assert.Empty(LibraryManager.FullCatalog);
        }

        [Fact]
        public void RefusesAMissingFolderOrZipFile()
        {
            string missing = Path.Combine(_dir, "missing");

            // A missing folder is reported, not created. A missing zip throws
            // FileNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => LibraryManager.LoadDirectory(missing));
            Assert.False(Directory.Exists(missing));
            Assert.Throws<FileNotFoundException>(() => LibraryManager.LoadZip(missing + ".zip"));
        }
    }
}
