using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ETS;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    public static class BusDeviceDesigner
    {
        private static Logger LOG = LogManager.GetCurrentClassLogger();

        //////////////////////////////////////////
        // DEVICE CONFIGURATION / REPLACEMENT
        //////////////////////////////////////////

        /// <summary>
        /// Modifie les propriétés du device.
        /// </summary>
        /// <param name="dev">Le device à modifier.</param>
        public static void ModifyDevice(this BusDevice dev)
        {
            // Persists whatever properties the caller has already changed on the device.
            dev.Save();
        }

        /// <summary>
        /// Applique la définition d'un device à un device.
        /// </summary>
        internal static void ApplyDefinition(this BusDevice device, CatalogProduct prod)
        {
            // The library product is resolved before the transaction so every later step reads
            // channels, parameters and attributes from it.
            device.Product = LibraryManager.GetProduct(prod.ProductId);
            device.CatalogProduct = prod;

            Db.BeginTrans();

            try
            {
                // Saving first gives the device its Id, which every function, parameter and
                // attribute row below uses as its DEV_ID.
                device.Save();

                // Création des fonctions.
                using (DynaRecordset rs = Db.Insert("select * from BUS_FUNCTION", "FN_ID"))
                {
                    foreach (Channel chan in device.Product.Channels)
                    {
                        rs.AddNew();
                        rs["DEV_ID"] = device.Id;
                        rs["FN_DEVID"] = chan.Id;
                        rs["FND_REV"] = chan.Type.Revision;
                        rs["FN_NAME"] = LocalizationManager.Label(chan);
                        rs["FN_DIRECTION"] = 0;
                        rs["FN_INVARIANCE"] = FunctionInvariance.None;
                        rs["FN_ORDER"] = chan.Order;
                        rs["FN_STATE"] = FunctionState.Untested;
                        rs["FN_CONNECTOR"] = null;
                        rs["FN_VISIBLE"] = chan.IsVisibleByDefault;
                        rs.Update();

                        // Création des paramètres de fonction.
                        BusFunctionDesigner.ApplyDefinition(rs.Int("FN_ID"), chan.Type);
                    }
                }

                //Création des paramètres.
                if (device.Product.Parameters.Count > 0)
                {
                    // The "where 1 = 0" query opens an empty recordset that serves only to append
                    // rows, without loading the existing ones.
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where 1 = 0"))
                    {
                        foreach (Parameter paramDef in device.Product.Parameters)
                        {
                            rs.AddNew();
                            rs["DEV_ID"] = device.Id;
                            rs["PRMD_ID"] = paramDef.Id;
                            rs["PRM_VALUE"] = paramDef.DefaultValue;
                            rs["PRM_ACTIVE"] = false;
                            rs.Update();
                        }
                    }
                }

                //Création des attributs.
                if (device.Product.Attributes.Count > 0)
                {
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where 1 = 0"))
                    {
                        foreach (Library.Commons.Attribute attrDef in device.Product.Attributes)
                        {
                            rs.AddNew();
                            rs["DEV_ID"] = device.Id;
                            rs["ATTRD_ID"] = attrDef.Id;
                            rs["ATTR_VALUE"] = attrDef.Value;
                            rs["ATTR_ACTIVE"] = false;
                            rs.Update();
                        }
                    }
                }

                // Assignation du preset par défaut si il y en a un défini.
                ProductPreset defPreset = device.Product.Presets.FirstOrDefault(p => p.IsDefault);
                if (defPreset != null)
                {
                    // Called without a processor and with computeActivation false, so the preset
                    // values are written directly. Activation is computed once at the end of this
                    // method.
                    ApplyPreset(device, defPreset, null, false);
                }

                // Création des groupes d'objets.
                foreach (WidgetGroup group in device.Product.WidgetGroups)
                {
                    WidgetGroupDesigner.CreateWidgetGroup(device, group);
                }

                // A null list means the product declares no connectable power devices, and the
                // attribute update below is skipped.
                var list = LibraryManager.GetConnectablePowerDevices(device.Product);

                foreach (BusFunction busFunc in device.GetAllFunctions())
                {
                    BusFunctionDesigner.SetActive(busFunc, true);

                    if (list != null)
                    {
                        IEnumerable<string> functionOemList = LibraryManager.GetConnectablePowerDevices(busFunc.Channel);
                        // The attribute is rewritten only when the channel shares at least one
                        // entry with the product list. It then receives the whole product list,
                        // space-separated.
                        if (functionOemList?.Intersect(list).Any() == true)
                        {
                            var attr = busFunc.GetAttribute("connectable-power-devices", false);
                            if (attr != null)
                            {
                                BusFunctionDesigner.ModifyAttribute(attr, string.Join(" ", list), attr.IsActive);
                            }
                        }
                    }

                    // Assignation du preset par défaut si il y en a un défini.
                    foreach (ChannelTypePreset preset in busFunc.Channel.Type.Presets)
                    {
                        // Only the first default preset of a channel type is applied.
                        if (preset.IsDefault)
                        {
                            BusFunctionDesigner.ApplyPreset(busFunc, preset, null, false);
                            break;
                        }
                    }
                }

                // Activation runs after every default preset is in place, so that parameters set
                // by presets are activated from their final values.
                ActivationProcessor processor = new ActivationProcessor(device);
                processor.ComputeActivation(false);
                processor.Commit();

                Db.CommitTrans();
            }
            catch (Exception)
            {
                // A rollback undoes every insert above, including the device save, and the
                // exception is rethrown.
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Applique un jeu de paramètres jusqu'à charge d'accueil.
        /// </summary>
        /// <remarks>
        /// Cette méthode transmet les paramètres dans le processeur, mais aussi
        /// an appelant ApplyPreset sur toutes les fonctions. Ce dernier appel impacte (en mieux, mais en partie seulement)
        /// le problème détecté dans <see cref="BusFunctionDesigner.ApplyPreset(BusFunction, ChannelTypePreset, ActivationProcessor, bool)"/>.
        /// 
        /// La modification qui a été effectuée ici consiste à inverser l'ordre d'exécution du calcul d'activation
        /// et de l'application du preset. Ainsi le calcul s'exécute directement sans avoir eu besoin de "passer" par ApplyPreset.
        /// Dans ApplyPreset, la valeur d'un paramètre similaire dans dans le processor donne priorité au calcul d'activation.
        /// 
        /// Par cette inversion on résoud le problème de fond où un paramètre ayant une valeur donnée
        /// par le preset n'est pas correctement activé.
        /// </remarks>
        /// <param name="device">Device.</param>
        /// <param name="preset">Preset.</param>
        /// <param name="processor">Processeur de paramètres (null -> créé automatiquement).</param>
        /// <param name="computeActivation">Indique si l'activation est calculée ou non (true par défaut).</param>
        /// <returns>Retourne true si la transition du preset cause un changement de la composition du device, false sinon.</returns>
        public static bool ApplyPreset(this BusDevice device, ProductPreset preset, ActivationProcessor processor = null, bool computeActivation = true)
        {
            // Returns true only when activation is computed here and the processor reports a
            // change in the device's composition; every other path returns false.
            bool deviceCompositionChanged = false;

            Db.BeginTrans();

            try
            {
                if (preset != null)
                {
                    if (computeActivation || (processor != null))
                    {
                        ActivationProcessor proc = processor ?? new ActivationProcessor(device);
                        IReadOnlyDictionary<string, ProcessingParameter> parameters = proc.ProcessingParameters;

                        // Here it is important to NOT call BusFunctionDesigner.ModifyParameter.
                        // We must ensure that the processing parameters values are modified, but not committed in
                        // the database, because the next step is to modify the values of the device parameters composing
                        // the preset, and that we need that ComputeActivation() detects the changes.
                        foreach (ProductPresetParameter presetParameter in preset.Parameters)
                        {
                            // Values go into the processor only and are not written to the
                            // database. ComputeActivation must still see the old stored values so
                            // it can detect the change; calling
                            // BusFunctionDesigner.ModifyParameter here would commit them first and
                            // hide it. Every preset key must exist in ProcessingParameters,
                            // otherwise the indexer throws and the transaction is rolled back.
                            ProcessingParameter procParam = parameters[presetParameter.Key];
                            procParam.Value = presetParameter.Value;
                            proc.AddUpdatedParameter(device.Product.ProductParameters[ProductParameter.BuildKey(presetParameter.Parameter, presetParameter.Channel)]);
                        }

                        // When a caller passes a processor with computeActivation false, the
                        // values are only staged in it. Computing and committing them is then the
                        // caller's job.
                        if (computeActivation)
                        {
                            proc.ComputeActivation(true);
                            deviceCompositionChanged = proc.HasDeviceCompositionChanged();
                            proc.Commit();
                        }
                    }
                    else
                    {
                        // This path runs only without a processor and without activation, for
                        // example from ApplyDefinition, which computes activation once for the
                        // whole device afterwards.
                        foreach (ProductPresetParameter presetParameter in preset.Parameters)
                        {
                            BusParameter busParameter;

                            // A preset parameter bound to a channel is looked up on the matching
                            // function; otherwise it is a device-level parameter.
                            if (presetParameter.Channel != null)
                                busParameter = device.GetFunction(presetParameter.Channel.Id).GetParameter(presetParameter.Parameter.Id);
                            else
                                busParameter = device.GetParameter(presetParameter.Parameter.Id);

                            // Here it is important that we call BusFunctionDesigner.ModifyParameter and
                            // not BusParameter.Update.
                            BusFunctionDesigner.ModifyParameter(busParameter, presetParameter.Value, busParameter.IsActive);
                        }
                    }

                    // The preset id is stored on every path, including when the values were only
                    // staged in a caller's processor.
                    device.PresetId = preset.Id;
                }
                else
                {
                    // A null preset only clears the preset reference; parameter values are left as
                    // they are.
                    device.PresetId = null;
                }

                device.Save();
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }

            return deviceCompositionChanged;
        }

        /// <summary>
        /// Groups link members by the InstKey of their function. Dictionary.Add throws if the same
        /// member key is added twice for one function.
        /// </summary>
        private static void AddFunctionMemberAssoc(Dictionary<string, Dictionary<string, AbstractLinkMember>> assoc, IFunction func, AbstractLinkMember member)
        {
            Dictionary<string, AbstractLinkMember> list;

            if (!assoc.ContainsKey(func.InstKey))
            {
                list = new Dictionary<string, AbstractLinkMember>();
                assoc.Add(func.InstKey, list);
            }
            else
            {
                list = assoc[func.InstKey];
            }

            list.Add(member.InstKey, member);
        }

        //////////////////////////////////////////
        // PROGRAMMING / TESTING
        //////////////////////////////////////////

        /// <summary>
        /// Permet de positionner l'état de programmation et de test du device en même temps que l'état de la supervisoin standard que le device peut embarquer.
        /// </summary>
        /// <remarks>
        /// Le paramètre strict n'est utilisé que pour les déserialisations, on ne peut pas passer en mode strict dans l'interface graphique.
        /// </remarks>
        /// <param name="dev">Le device.</param>
        /// <param name="state">L'état de programmation.</param>
        /// <param name="strict">Permet de respecter a tout prix l'état spécifié (cf. remarques).</param>
        public static void SetBusState(this BusDevice dev, BusDeviceBusState state, bool strict = false)
        {
            BusDeviceBusState newState = state;

            // Outside strict mode a device that has already left Unconfigured cannot go back to
            // it; it falls back to Localized instead. For example, Configured with Unconfigured
            // requested becomes Localized. Strict mode, used for deserialization, keeps the
            // requested state.
            if (!strict && state == BusDeviceBusState.Unconfigured && dev.BusState != BusDeviceBusState.Unconfigured)
            {
                newState = BusDeviceBusState.Localized;
            }

            // Nothing is written when the effective state is unchanged, so repeated calls cost
            // nothing.
            if (dev.BusState != newState)
            {
                Db.BeginTrans();

                try
                {
                    dev.BusState = newState;

                    // Only a real return to Unconfigured clears the bus identity: the serial
                    // number for SMode and CBus, or the standard supervision state for Modbus and
                    // Virtual. Other bus types are left untouched.
                    if (dev.BusState == BusDeviceBusState.Unconfigured)
                    {
                        switch (dev.BusType)
                        {
                            case BusType.SMode:
                                SModeDevice dd = (SModeDevice)dev.PhysicalDevice;
                                dd.Sn = null;
                                dd.Save();
                                break;

                            case BusType.Modbus:
                            case BusType.Virtual:
                                // Le remettre en état de supervision standard non configurée.
                                InstallationDesigner.SetSupervisionState(dev.Installation, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
                                break;

                            case BusType.CBus:
                                CBusDevice cd = (CBusDevice)dev.PhysicalDevice;
                                cd.SerialNumber = null;
                                cd.Save();
                                break;
                        }
                    }
                    else
                    {
                        // Standard supervision devices have exactly one function. First() throws
                        // if there is none, which rolls the transaction back.
                        if (dev.BusState != BusDeviceBusState.Configured && dev.IsStandardSupervision())
                        {
                            // Toujours 1 seule fonction
                            BusFunction func = (BusFunction)dev.GetFunctions().First();
                            BusFunctionDesigner.SetState(func, FunctionState.Untested);
                        }
                    }

                    dev.Save();
                    Db.CommitTrans();
                }
                catch (System.Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }
            }
        }

        /// <summary>
        /// Permet de positionner l'état de configuration des adresses de groupe d'un device.
        /// </summary>
        /// <param name="dev">Le device.</param>
        /// <param name="state">L'état de configuration des adresses de groupe.</param>
        /// <param name="updateGas">True si l'algorithme doit aussi mettre à jour l'état des adresses de groupe du device.'.</param>
        internal static void SetCommState(this BusDevice dev, BusDeviceCommState state, bool updateGas)
        {
            // Nothing is written, and group addresses are not touched, when the state is
            // unchanged, even if updateGas is true.
            if (dev.CommState != state)
            {
                Db.BeginTrans();

                try
                {
                    dev.CommState = state;

                    if (updateGas)
                    {
                        if (dev.CommState == BusDeviceCommState.Configured)
                        {
                            if (dev.CanHaveGroupAddresses())
                            {
                                // Supprimer les adresses de groupe temporaires.
                                Db.Exec("delete from GROUP_ADDRESS where DEV_ID = " + dev.Id + " and GA_REMOVABLE <> 0");
                                Db.Exec("update GROUP_ADDRESS set GA_CONFIGURED = 1 where DEV_ID = " + dev.Id); 
                            }
                        }
                        else
                        {
                            if (dev.CanHaveGroupAddresses())
                            {
                                Db.Exec("update GROUP_ADDRESS set GA_CONFIGURED = 0 where DEV_ID = " + dev.Id);
                            }
                        }
                    }

                    dev.Save();
                    Db.CommitTrans();
                }
                catch (System.Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }
            }
        }

        public static bool IsConfigured(this BusDevice dev)
        {
            // SMode devices also need their group addresses configured to count as configured;
            // other bus types depend on the bus state alone.
            if (dev.BusType == BusType.SMode)
                return dev.BusState == BusDeviceBusState.Configured && dev.CommState == BusDeviceCommState.Configured;

            return dev.BusState == BusDeviceBusState.Configured;
        }

        internal static bool CanHaveGroupAddresses(this BusDevice dev)
        {
            // Every bus type not listed here is treated as having no group addresses.
            return dev.BusType == BusType.SMode || dev.BusType == BusType.Modbus || dev.BusType == BusType.CBus || dev.BusType == BusType.Virtual;
        }

        //////////////////////////////////////////
        // DEVICE REPLACEMENT
        //////////////////////////////////////////

        /// <summary>
        /// Pour tous les produits du catalogue, lister ceux qui sont interchangeables avec le device donné.
        /// </summary>
        /// <returns>Les définitions compatibles du device donné par ordre de pertinence (meilleur en premier).</returns>
        public static IReadOnlyCollection<CatalogProduct> GetCompatibleProducts(this BusDevice dev)
        {
            List<CatalogProduct> productsByScore = new List<CatalogProduct>();

            Dictionary<string, CatalogProduct> listProducts = new Dictionary<string, CatalogProduct>();
            Dictionary<string, int> listId = new Dictionary<string, int>();

            int maxScore = 0;

            foreach (CatalogProduct @catalogProduct in LibraryManager.CatalogWithoutDeprecated)
            {
                if (!dev.CatalogProduct.Equals(@catalogProduct))
                {
                    // A score of 0 means the product cannot replace the device. The device's own
                    // catalogue product is never listed.
                    int sim = dev.CanReplace(catalogProduct);

                    if (sim > 0)
                    {
                        if (sim > maxScore)
                            maxScore = sim;

                        // The key combines product id and catalogue id, so the same pair is kept
                        // once with its first score.
                        string key = catalogProduct.ProductId + "|" + catalogProduct.Id;

                        if (!listProducts.ContainsKey(key))
                        {
                            listProducts.Add(key, catalogProduct);
                            listId.Add(key, sim);
                        }
                    }
                }
            }

            // On ordonne par un simple algo car le nombre de valeur devrait être limité. 4 tout au plus.
            if (maxScore > 0)
            {
                // Orders products by descending score. Within one score they keep the dictionary's
                // enumeration order. For example, scores A=2, B=1, C=2 give A, C, B.
                for (int score = maxScore; score >= 1; score--)
                {
                    foreach (var pair in listId)
                    {
                        if (pair.Value == score)
                        {
                            productsByScore.Add(listProducts[pair.Key]);
                        }
                    }
                }
            }

            return productsByScore;
        }

        /// <summary>
        /// Vérifie la possibilité de remplacer un device par un autre.
        /// </summary>
        /// <param name="newDef">La définition du device de remplacement.</param>
        /// <remarks>
        /// Pas la peine de mapper les correspondances : en fait on copie les paramètres des fonctions semblables.
        /// De telle sorte que le seul critère de remplacement est celui des fonctions qui doivent concorder entre les devices d'origine et de remplacement.
        /// Critères de fonction semblable soit :
        /// 1) même EEP grâce à l'attribut <seealso cref="Channel.Identity"/>,
        /// 2) même <seealso cref="ChannelTypePreset.Semantic"/> grâce à l'attribut <seealso cref="CatalogChannel.Semantics"/>.
        /// </remarks>
        /// <returns>Le score de similarité (0 si le remplacement est impossible).</returns>
        internal static int CanReplace(this BusDevice replacedDev, CatalogProduct newDef, Dictionary<string, BusFunction> functions = null)
        {
            // Pouvoir remplacer un device par un autre
            // Le but est le remplacement par un équipement similaire en vertue des fonctions du device et de leurs correspondances.
            // Le remplacement pourra copier les valeurs des paramètres des fonctions.

            // La première condition est d'avoir le même BusType.

            // Le score est eu final une estimation de la qualité du rempacement
            // ie : Pour un device ayant 2 fonctions ; 2 pour la compatibilité presque total, mais 1 point pour une seule fonction concordante.

            int sim = 0;

            // Products on another bus type always score 0.
            if (replacedDev.BusType == newDef.BusType)
            {
                switch (replacedDev.BusType)
                {
                    case BusType.AuxiliaryPowerSupply:
                        Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct replacedProduct = (Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct)replacedDev.Product.Extension;
                        Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct newProduct = (Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct)newDef.Extension;
                        // Auxiliary power supplies score 1 when their supply types match, and 0
                        // otherwise.
                        sim = replacedProduct.Type == newProduct.Type ? 1 : 0;
                        break;

                    default:

                        // Each function of the replaced device is compared with every channel of
                        // the new product that has the same identity. A function matching several
                        // such channels scores once for each of them. For example, two matching
                        // functions give a score of 2, and one gives 1.
                        foreach (BusFunction busFunc in replacedDev.GetAllFunctions())
                        {
                            // Functions without an identity never score.
                            if (!string.IsNullOrWhiteSpace(busFunc.Channel.Identity)) // on ne traite pas les canal sans EEP défini.
                            {
                                foreach (CatalogChannel chan in newDef.Channels)
                                {
                                    if (busFunc.Channel.Identity == chan.Identity)
                                    {
                                        ChannelTypePreset chanPhysicalPreset = null;

                                        // Simple EEP macthing.
                                        foreach (ChannelTypePreset chanLogicalPreset in busFunc.Channel.Type.Presets)
                                        {
                                            // Presets without a semantic are ignored. The first
                                            // preset whose semantic appears in the channel's
                                            // semantics scores the point and stops the search.
                                            if (!string.IsNullOrWhiteSpace(chanLogicalPreset.Semantic)) // Canal à assignation par défaut. Pas de prise en compte des cas sans semantic
                                            {
                                                foreach (string semantic in chan.Semantics)
                                                {
                                                    if (chanLogicalPreset.Semantic == semantic)
                                                    {
                                                        sim++;
                                                        chanPhysicalPreset = chanLogicalPreset;
                                                        break;
                                                    }
                                                }

                                                if (chanPhysicalPreset != null)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // Si on peut estimer un bon remplaçage on ajout cette fonction à la liste
                                        if (chanPhysicalPreset != null && functions != null && busFunc.PresetId != null)
                                        {
                                            // First() expects the stored PresetId to exist among
                                            // the channel type's presets; if it does not, it
                                            // throws.
                                            ChannelTypePreset chanLogicalPreset = busFunc.Channel.Type.Presets.First(p => p.Id == busFunc.PresetId);

                                            if (!string.IsNullOrWhiteSpace(chanLogicalPreset.Semantic)) // Canal à assignation par défaut. Pas de prise en compte des cas sans semantic
                                            {
                                                foreach (string semantic in chan.Semantics)
                                                {
                                                    if (chanPhysicalPreset.Semantic == semantic)
                                                    {
                                                        if (!functions.ContainsKey(busFunc.InstKey))
                                                        {
                                                            functions.Add(busFunc.InstKey, busFunc);
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            return sim;
        }

        /// <summary>
        /// Remplace un device par un autre.
        /// </summary>
        /// <param name="product">La définition du nouveau device.</param>
        /// <returns>Le nouveau device.</returns>
        public static BusDevice ReplaceProduct(this BusDevice device, CatalogProduct product)
        {
            // The new device is created, filled and the old one deleted in a single transaction,
            // so a failure at any step leaves the original device intact.
            Db.BeginTrans();

            BusDevice newDev;

            try
            {
                if (device.IsUsingKnxLine())
                {
                    Line line;
                    int segment;
                    int? ia = null;

                    // SMode devices keep their individual address. A Tp1PowerSupply keeps only its
                    // line and segment, and its ia stays null.
                    if (device.BusType == BusType.SMode)
                    {
                        SModeDevice dev = (SModeDevice)device.PhysicalDevice;
                        line = dev.Line;
                        segment = dev.Segment;
                        ia = dev.Ia;
                    }
                    else
                    {
                        Tp1PowerSupplyDevice dev = (Tp1PowerSupplyDevice)device.PhysicalDevice;
                        line = dev.Line;
                        segment = dev.Segment;
                    }

                    newDev = DomainDesigner.CreateKnxDevice(device.Domain, product, device.Name, line, segment, ia);
                }
                else if (device.BusType == BusType.Modbus)
                {
                    ModbusDevice dev = (ModbusDevice)device.PhysicalDevice;
                    newDev = DomainDesigner.CreateModbusDevice(device.Domain, product, device.Name, dev.Address);
                }
                else if (device.BusType == BusType.CBus)
                {
                    CBusDevice dev = (CBusDevice)device.PhysicalDevice;
                    newDev = DomainDesigner.CreateCBusDevice(device.Domain, product, device.Name, dev.Network, dev.Address);
                }
                else
                {
                    newDev = DomainDesigner.CreateBusDevice(device.Domain, product, device.Name);
                }

                // On conserve les coordonnées du device dans tous les domaines ou il apparait.
                foreach (Domain domain in DeviceDesigner.GetMappedDomains(device))
                {
                    // The new device takes the old device's X and Y in every domain where the old
                    // one was placed.
                    DeviceDesigner.SetMap(newDev, domain, device.GetMap(domain).X, device.GetMap(domain).Y);
                }

                #region ALIMENTATION AUXILIAIRE / ALIMENTATION

                // Powered devices are rewired only when the bus type has not changed.
                if (newDev.BusType == device.BusType)
                {
                    bool updatePowerSupply = false;

                    switch (newDev.BusType)
                    {
                        case BusType.Tp1PowerSupply:

                            Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct replacedProduct = (Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct)device.Product.Extension;
                            Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct newProduct = (Library.Products.AuxiliaryPowerSupply.AuxiliaryPowerSupplyProduct)product.Extension;

                            // A TP1 supply is rewired only when both the old and the new product
                            // supply power, that is, both Power values are greater than 0.
                            updatePowerSupply = replacedProduct.Power > 0 && newProduct.Power > 0;
                            break;

                        case BusType.AuxiliaryPowerSupply:
                            updatePowerSupply = true;
                            break;
                    }

                    // Les équipements alimentés par le device remplacé doivent pointer sur le nouveau device.
                    if (updatePowerSupply)
                    {
                        // Every bus device in the installation that pointed at the replaced supply
                        // is moved to the new device before the old one is deleted.
                        foreach (BusDevice candidateDevice in device.Installation.GetDevices(DeviceType.Bus))
                        {
                            if (candidateDevice.AuxiliaryPowerSupply != null)
                            {
                                if (candidateDevice.AuxiliaryPowerSupply.Equals(device))
                                {
                                    candidateDevice.AuxiliaryPowerSupply = newDev;
                                    candidateDevice.Save();
                                }
                            }
                        }
                    }
                }

                #endregion

                // On recrée les liens suivant sur le même membre et on conserve la configuration des paramètres et attributs.
                foreach (BusFunction replacedFunc in device.GetAllFunctions())
                {
                    // Only functions with an identity and an applied preset are carried over.
                    // Their settings are transferred to the first new function that has the same
                    // identity and a preset with the same semantic.
                    if (replacedFunc.Channel.Identity != null && replacedFunc.PresetId != null)
                    {
                        ChannelTypePreset replacedPreset = replacedFunc.Channel.Type.Presets.First(p => p.Id == replacedFunc.PresetId);

                        if (replacedPreset.Semantic != null)
                        {
                            var list = newDev.GetAllFunctions().Where(f => f.Channel.Identity != null && f.Channel.Identity == replacedFunc.Channel.Identity);
                            bool matched = false;

                            foreach (BusFunction newFunc in list)
                            {
                                foreach (ChannelTypePreset newPreset in newFunc.Channel.Type.Presets.Where(p => p.Semantic == replacedPreset.Semantic))
                                {
                                    // In panel domains the new function keeps its own name.
                                    if (device.Domain.DomainType != DomainType.Panel)
                                    {
                                        newFunc.Name = replacedFunc.Name;
                                    }

                                    newFunc.Invariance = replacedFunc.Invariance;

                                    // On transfère les valeurs des actuels paramètres activés vers le preset.
                                    // Tous les presets ne sont pas encore définis donc les paramètres définissant la cible ne sont pas forcément les mêmes que ceux de l'origine.
                                    ActivationProcessor processor = new ActivationProcessor(newDev);

                                    // Parameter values are copied only between functions of the
                                    // same channel type, since only then do the definition ids
                                    // correspond.
                                    if (newFunc.Channel.Type.Id == replacedFunc.Channel.Type.Id)
                                    {
                                        foreach (BusParameter replacedParam in replacedFunc.GetAllParameters().Values)
                                        {
                                            ProcessingParameter procParam = processor.GetProcessingParameter(newFunc.Channel.Id, replacedParam.DefinitionId);
                                            procParam.Value = replacedParam.Value;
                                            processor.AddUpdatedParameter(procParam, false);
                                        }
                                    }

                                    // On applique le preset de la fonction cible.
                                    BusFunctionDesigner.ApplyPreset(newFunc, newPreset, processor);

                                    // On recrée les liens.
                                    // Le device peut ne pas comporter tous les membres des fonctions d'origine (exemple DALI vers machine à laver)
                                    BusLinkMember lastLinkMember = new BusLinkMember();
                                    lastLinkMember.Function = newFunc;

                                    foreach (Link link in replacedFunc.GetLinks())
                                    {
                                        AbstractLinkMember replacedLinkMember = link.GetMember(replacedFunc);
                                        if (replacedLinkMember != null)
                                        {
                                            lastLinkMember.Direction = replacedLinkMember.Direction;
                                            LinkDesigner.AddConnectionMember(link, lastLinkMember);
                                        }
                                    }

                                    // On recrée les liaisons avec des modules de controles d'accès.
                                    if (device.Domain.DomainType == DomainType.Panel)
                                    {
                                        foreach (PanelConnector connector in replacedFunc.GetPanelConnectors())
                                        {
                                            // Panel connectors are moved by deleting the old
                                            // connection before the new one is created.
                                            PanelDesigner.DeleteConnection(connector, replacedFunc, false);
                                            PanelDesigner.CreateConnection(connector, newFunc);
                                        }
                                    }

                                    // La première fonction concordante suffit
                                    matched = true;
                                    break;
                                }

                                if (matched)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // On supprime le device remplacé.
                DomainDesigner.DeleteDevice(device.Domain, device, true);

                Db.CommitTrans();
            }
            catch (System.Exception)
            {
                Db.RollbackTrans();
                throw;
            }

            return newDev;
        }

        /// <summary>
        /// Tester si un produit est connecté au bus KNX TP1 ou PL110
        /// </summary>
        /// <param name="product">Le produit catalogue</param>
        /// <returns></returns>
        public static bool IsUsingKnxLine(this CatalogProduct product)
        {
            // Only SMode and Tp1PowerSupply products sit on a KNX line; ReplaceProduct relies on
            // this to read line and segment.
            return product.BusType == BusType.SMode || product.BusType == BusType.Tp1PowerSupply;
        }

        /// <summary>
        /// Tester si un device est connecté au bus KNX TP1 ou PL110
        /// </summary>
        /// <param name="dev">Le device.</param>
        /// <returns></returns>
        public static bool IsUsingKnxLine(this BusDevice dev)
        {
            return dev.CatalogProduct.IsUsingKnxLine();
        }

        /// <summary>
        /// Retourne les périphériques obligatoires qui doivent être créés automatiquement avec le device.
        /// </summary>
        /// <param name="dev">Le device</param>
        /// <returns>La liste des définitions des produits obligatoires</returns>
        public static IReadOnlyCollection<CatalogProduct> GetRequiredAutoDevices(this BusDevice dev)
        {
            List<CatalogProduct> list = new List<CatalogProduct>();
            string value = dev.GetAttributeValue("required-auto-devices");

            if (value != null)
            {
                // The value is a space-separated list of references. References that resolve to no
                // catalogue product are skipped.
                foreach (string refId in value.Split(' '))
                {
                    CatalogProduct def = LibraryManager.GetRequiredDevice(refId);

                    if (def != null)
                    {
                        list.Add(def);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Retourne la liste des devices exclusifs requis pour monter le device donné.
        /// </summary>
        /// <param name="dev">Le device</param>
        /// <returns>Une liste de reférences.</returns>
        public static string[] GetRequiredExclusiveDevices(this BusDevice dev, ref bool isOrLogicOperation)
        {
            string value = dev.GetAttributeValue("required-exclusive-devices");

            // A '|' in the value means any one of the listed references is enough. Otherwise the
            // references are space-separated and all are required. For example, "A|B" gives {A, B}
            // with isOrLogicOperation true, and "A B" gives {A, B} with it false.
            isOrLogicOperation = value.Contains('|');

            if (!isOrLogicOperation)
                return value.Split(' ');

            return value.Split(new char[] { '|' });
        }

        public static string[] GetRequiredDevices(this BusDevice dev, ref bool isOrLogicOperation)
        {
            string value = dev.GetAttributeValue("required-devices");

            // Same format as required-exclusive-devices: '|' separates alternatives and spaces
            // separate references that are all required.
            isOrLogicOperation = value.Contains('|');

            if (!isOrLogicOperation)
                return value.Split(' ');

            return value.Split(new char[] { '|' });
        }

        public static string GetRequiredDeviceType(this BusDevice dev)
        {
            return dev.GetAttributeValue("required-device-type");
        }

        internal static string GetParameterValue(this BusDevice dev, string paramId)
        {
            return dev.GetParameter(paramId, true)?.Value;
        }

        internal static string GetAttributeValue(this BusDevice dev, string attrId)
        {
            return dev.GetAttribute(attrId, true)?.Value;
        }

        /// <summary>
        /// Synchronise le device avec la librairie (paramètres, attributs, etc.).
        /// </summary>
        /// <param name="dev">Le device à synchroniser.</param>
        /// <remarks>Cette opération est en particulier appelée lors d'operation d'import et d'export XML</remarks>
        internal static void SyncWithLibrary(this BusDevice dev)
        {
            bool sync = false;

            Db.BeginTrans();

            try
            {
                // Mise à jour du product si nécessaire.
                if (dev.ProductRev < dev.Product.Revision)
                {
                    LOG.Info("Upgrading device {0} from revision {1} to {2}", dev.Id, dev.ProductRev, dev.Product.Revision);

                    // Mise à jour des paramètres.
                    IReadOnlyCollection<BusParameter> params1 = dev.GetParameters(false);
                    var params2 = dev.Product.Parameters;

                    //Cas 1 : la définition du produit a été ajoutée de nouveaux paramètres : on les ajoute donc à la liste
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where DEV_ID = " + dev.Id))
                    {
                        foreach (Parameter def in params2)
                        {
                            // Parameters missing from the device are added with their default
                            // value. Existing values are kept.
                            if (params1.FirstOrDefault(param => param.DefinitionId == def.Id) == null)
                            {
                                rs.AddNew();
                                rs["DEV_ID"] = dev.Id;
                                rs["PRMD_ID"] = def.Id;
                                rs["PRM_VALUE"] = def.DefaultValue;
                                rs.Update();
                            }
                        }
                    }

                    //Cas 2 : la définition du produit a supprimer des paramètres, il faut donc les liste pour les supprimer
                    foreach (BusParameter param in params1)
                    {
                        // Parameters whose definition no longer exists in the product are deleted.
                        if (!params2.Any(p => p.Id == param.DefinitionId))
                        {
                            param.Delete();
                        }
                    }

                    var attrs1 = dev.GetAttributes(false);
                    var attrs2 = dev.Product.Attributes;

                    // Cas 1 : la définition du produit a été ajoutée de nouveaux attributs : on les ajoute donc à la liste
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where DEV_ID = " + dev.Id))
                    {
                        foreach (Library.Commons.Attribute def in attrs2)
                        {
                            if (attrs1.FirstOrDefault(attr => attr.DefinitionId == def.Id) == null)
                            {
                                rs.AddNew();
                                rs["DEV_ID"] = dev.Id;
                                rs["ATTRD_ID"] = def.Id;
                                rs["ATTR_VALUE"] = def.Value;
                                rs.Update();
                            }
                        }
                    }

                    // Cas 2 : la définition du produit a supprimer des attributs, il faut donc les liste pour les supprimer
                    foreach (BusAttribute attr in attrs1)
                    {
                        if (!attrs2.Any(a => a.Id == attr.DefinitionId))
                        {
                            attr.Delete();
                        }
                    }

                    // Suppression des onglets plus supportés par la librairie
                    string list = string.Join(",", dev.Product.Sections.Select(s => Db.Str(s.Id)));

                    if (list.Length > 0)
                    {
                        Db.Exec("delete from BUS_DEVICE_SECTION where DEV_ID = " + dev.Id + " and SECT_ID not in (" + list + ")");
                    }

                    // Suppression des traductions sur des instructions qui n'apparaissent plus dans la version actuelle de la librairie
                    list = string.Join(",", dev.Product.Instructions.Select(i => Db.Str(i.Id)));
                    // The same guard applies to instructions: with no instructions in the product,
                    // none of the device's instruction rows are removed.
                    if (list.Length > 0)
                    {
                        Db.Exec("delete from BUS_DEVICE_INSTRUCTION where DEV_ID = " + dev.Id + " and INSTR_ID not in (" + list + ")");
                    }

                    // Mise à jour du widget de groupes
                    WidgetGroupDesigner.UpdateWidgetGroups(dev, dev.Product.WidgetGroups);

                    // The revision is stored only after every structural update, so a rollback
                    // leaves the old revision in place and the upgrade runs again next time.
                    dev.ProductRev = dev.Product.Revision;
                    dev.Save();

                    sync = true;
                }

                foreach (BusFunction busFunc in dev.GetAllFunctions())
                {
                    // Synchronisation de la fonction (paramètres, etc.)
                    if (busFunc.SyncWithLibrary())
                        sync = true;
                }

                // Activation is recomputed once, and only when the device or one of its functions
                // actually changed.
                if (sync)
                {
                    ActivationProcessor processor = new ActivationProcessor(dev);
                    processor.ComputeActivation(false);
                    processor.Commit();
                }

                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        //////////////////////////////////////////
        // MISC
        //////////////////////////////////////////

        /// <summary>
        /// Donne la consommation lorsque un device est connecté sur un bus KNX TP1 ou PL110.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static double GetConsumption(this BusDevice device)
        {
            return device.CatalogProduct.Consumption;
        }

        internal static bool IsDummy(this BusDevice device)
        {
            return device.CatalogProduct.IsDummy();
        }

        internal static bool IsDummy(this CatalogProduct prod)
        {
            return prod.HasTag("dummy");
        }

        internal static bool IsStandardSupervision(this BusDevice dev)
        {
            // SpaceLYnk devices always count as standard supervision; other bus types count only
            // when their product is tagged "standard-supervision".
            return dev.BusType == BusType.SpaceLYnk || dev.Product.HasTag("standard-supervision");
        }

        public static bool IsLineCoupler(this BusDevice dev)
        {
            return dev.CatalogProduct.IsLineCoupler();
        }

        public static bool IsLineCoupler(this CatalogProduct prod)
        {
            return prod.HasTag("line-coupler");
        }

        public static LineCouplerType GetLineCouplerType(this BusDevice dev)
        {
            string attr = dev.GetAttributeValue("line-coupler");

            if (attr != null)
            {
                // The attribute holds the integer value of LineCouplerType; int.Parse throws if
                // the text is not an integer. A missing attribute gives Unknown.
                return (LineCouplerType)int.Parse(attr);
            }

            return LineCouplerType.Unknown;
        }

        public static bool IsIpCoupler(this BusDevice dev)
        {
            return dev.CatalogProduct.IsIpCoupler();
        }

        public static bool IsIpCoupler(this CatalogProduct prod)
        {
            return prod.HasTag("ip-coupler");
        }

        public static int GetMeterCurrentMin(this CatalogProduct prod)
        {
            return GetMeterCurrent(prod, false);
        }

        public static int GetMeterCurrentMax(this CatalogProduct prod)
        {
            return GetMeterCurrent(prod, true);
        }

        private static int GetMeterCurrent(CatalogProduct prod, bool max)
        {
            // A missing attribute gives 0. The attribute name is built as "meter-current-max" or
            // "meter-current-min".
            if (prod.Attributes.TryGetValue("meter-current-" + (max ? "max" : "min"), out string current))
            {
                return int.Parse(current);
            }

            return 0;
        }

        public static IEnumerable<string> GetMeterWiringTypes(this CatalogProduct prod)
        {
            if (prod.Attributes.TryGetValue("meter-wiring-types", out string wiringTypes))
            {
                // The wiring types are space-separated. A missing attribute gives an empty
                // sequence.
                return wiringTypes.Split(' ');
            }

            return Enumerable.Empty<string>();
        }

        public static string Model(this BusDevice device)
        {
            // The reference's model takes precedence; the catalogue model is used when there is no
            // reference or its model is null.
            return device.Reference?.Model ?? device.CatalogProduct.Model;
        }

        public static string GetBusinessCategory(this BusDevice dev)
        {
            // A null device gives null instead of throwing.
            if (dev == null)
            {
                return null;
            }

            return dev.GetAttributes(true).FirstOrDefault(a => a.Definition.Id == "business-category")?.Value;
        }
    }
}
