 using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library;
 using Welsaria.Peldenor.Core.Library.ChannelTypes;
 using Welsaria.Peldenor.Core.Library.Commons;
 using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    /// <name>Functionality block of a bus device</name>
    public interface IFunction : IDatabaseObjectWithIntId
    {
        /// <summary>
        /// Function type
        /// </summary>
        FunctionType FunctionType { get; }

        /// <name>Fonction name</name>
        string Name { get; set; }

        /// <name>Status de la fonction</name>
        FunctionState State { get; set; }

        /// <name>Use invariance Flag of the function</name>
        FunctionInvariance Invariance { get; set; }

        ///<name>Flow direction of the function</name>
        FunctionDirection Direction { get; }

        /// <name>catalog Channel revision, to check compatibility cf TEL</name>
        int ChannelRev { get; }

        /// <name>console channel</name>
        Channel Channel { get; }

        /// <name>preset identifier</name>
        string PresetId { get; set; }   

        /// <name>sub-function</name>
        ChannelTypePreset Preset { get; }

        /// <name>nom du sous-bloc fonctionnel correspondant catalog</name>
        string Connector { get; set; }

        /// <name>Cache for device</name>
        AbstractDevice Device { get; }

        /// <name>Device id owning this function</name>
        int DeviceId { get; }

        /// <summary>
        ///     Obtenir l'appareil associé à cette fonction
        /// </summary>
        /// <returns></returns>
        AbstractDevice GetDevice();

        /// <summary>
        ///     Obtenir toutes les fonctions qui ont une relation physique avec celle-ci
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<IFunction> GetConnectedFunctions();

        /// <summary>
        ///     Obtenir la liste des liens
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<Link> GetLinks();

        /// <summary>
        ///     Obtenir la liste des connecteurs
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<PanelConnector> GetPanelConnectors();
        
        /// <summary>
        /// Obtenir les paramètres
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<BusParameter> GetParameters(bool activeOnly = true);

        /// <summary>
        /// Obtenir un paramètre par son identifiant
        /// </summary>
        /// <returns></returns>
        BusParameter GetParameter(string id, bool activeOnly = true);

        /// <summary>
        /// Obtenir les datapoints d'un sous-bloc fonctionnel
        /// </summary>
        /// <returns></returns>
        IReadOnlyCollection<Datapoint> GetDatapoints(string subunit = null);

        /// <summary>
        /// Vérifier si une fonction est connectée à une autre 
        /// </summary>
        /// <returns></returns>
        bool IsConnected { get; }

        /// <summary>
        ///     Vérifier si une fonction appartient à un lien, 
        ///     si Elec, pas de fonction logique, que des couplages
        /// </summary>
        /// <returns></returns>
        bool IsInLink(int linkId = 0);
        /// <summary>
        /// Electrical variant of IsInLink: checks coupling membership only, with no logical
        /// functions involved.
        /// </summary>
        bool IsInLinkElec(int linkId = 0);

        /// <summary>
        /// Function is in a link
        /// </summary>
        bool IsLinked { get; }
       
        /// <summary>
        ///     Test function equality by identityId
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        bool Equals(object func);
    }
}
