using System;
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Interface used to store functions activation status of a bus device
    /// </summary>
    internal interface IActivableDevice : Model.IWithWidgetGroups
    {
        /// <summary>
        ///     Catalog product
        /// </summary>
        Product Product { get; }

        /// <summary>
        ///     Network context
        /// </summary>
        Installation Installation { get; }

        /// <summary>
        ///     Retrieve all functions of the product, including inactive ones
        /// </summary>
        /// <returns></returns>
        IEnumerable<IActivableFunction> GetAllFunctions();

        /// <summary>
        ///     Retrieve all parameters of the product, including inactive ones
        /// </summary>
        /// <returns></returns>
        IEnumerable<BusParameter> GetAllParameters();

        /// <summary>
        ///     Retrieve product attributes
        /// </summary>
        /// <returns></returns>
        IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true);

        /// <summary>
        ///     Retrieve activation status of all bus device sections (product basic and customs)
        /// </summary>
        /// <returns></returns>
        Recordset GetActiveSections();

        /// <summary>
        ///     Store activation status of a bus device section
        /// </summary>
        /// <param name="id"></param>
        void InsertSection(string id);

        /// <summary>
        ///     Clear activation status of all bus device sections
        /// </summary>
        void DeleteSections();

        /// <summary>
        ///     Retrieve activation status of all bus device instructions (product basic and customs)
        /// </summary>
        /// <returns></returns>
        Recordset GetActiveInstructions();

        /// <summary>
        ///     Store activation status of a bus device instruction
        /// </summary>
        /// <param name="instrId"></param>
        void InsertInstruction(string instrId);

        /// <summary>
        ///     Clear activation status of all bus device instructions
        /// </summary>
        void DeleteInstructions();

        /// <summary>
        ///     Retrieve activation status of all function sections
        /// </summary>
        /// <returns></returns>
        Recordset GetActiveFunctionSections();

        /// <summary>
        ///     Store activation status of a function section
        /// </summary>
        /// <param name="funcId"></param>
        /// <param name="sectionId"></param>
        void InsertFunctionSection(int funcId, string sectionId);

        /// <summary>
        ///     Retrieve activation status of all function instructions
        /// </summary>
        /// <returns></returns>
        Recordset GetActiveFunctionInstructions();

        /// <summary>
        ///     Store activation status of a function instruction
        /// </summary>
        /// <param name="funcId"></param>
        /// <param name="instrId"></param>
        void InsertFunctionInstruction(int funcId, string instrId);

        /// <summary>
        ///     Retrieve active datapoints
        /// </summary>
        /// <returns>A pair (function id, datapoint id) containing all active datapoints</returns>
        IEnumerable<Tuple<string, string>> GetActiveDatapoints();

        /// <summary>
        ///     Store activation status of a datapoint
        /// </summary>
        /// <param name="funcId"></param>
        /// <param name="dpId"></param>
        void InsertDatapoint(int funcId, string dpId);

        /// <summary>
        ///     Clear activation status of all datapoints
        /// </summary>
        void DeleteDatapoints();

        /// <summary>
        ///     Mise a jour de la table des adresses de groupes désactivées
        ///     Si le datapoint est désactivé, mise a jour en ajoutant l'adresse de groupe correspondante (devra être réactivée
        ///     lors de la prochaine compute)
        /// </summary>
        /// <param name="funcId">the functionId to check</param>
        /// <param name="dpId">the datapointId to check</param>
        void UpdateDeactivatedGroupAddresses(int funcId, string dpId);
    }

    /// <summary>
    ///     Base interface for activable objects (bus device and bus functions)
    /// </summary>
    internal interface IActivableFunction : Model.IWithWidgetGroups
    {
        /// <summary>
        ///     Target function
        /// </summary>
        IFunction Function { get; }

        /// <summary>
        ///     Activation status
        ///     If the object is inactive and in a link, its bound coupling has been removed
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        ///     Set function activation status
        ///     Inactive function can't be linked and coupling with them are removed (disconnection)
        /// </summary>
        /// <param name="active">true if the function is activated</param>
        void SetActive(bool active);

        /// <summary>
        ///     Catalog channel used by the function
        /// </summary>
        Channel Channel { get; }

        /// <summary>
        ///     Retrieve function attributes
        /// </summary>
        /// <returns></returns>
        IEnumerable<BusAttribute> GetAttributes(bool activeOnly = true);
    }
}
