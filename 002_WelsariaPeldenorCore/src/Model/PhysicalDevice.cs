using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Base pour tout les type de materiel ou appareil physique
    /// </summary>
    public abstract class PhysicalDevice : IDatabaseObject
    {
        /// <summary>Ne pas utiliser : propriété utilisé par la base de données. Ne pas supprimer</summary>
        /// <remarks role="propdesign">Cette propriété est implémentée dans les classes héritées.</remarks>
        public abstract String InstKey { get; }

        /// <summary>Ne pas utiliser : propriété utilisé par la base de données. Ne pas supprimer</summary>
        /// <remarks role="propdesign">ID du Devie sur base</remarks>
        public int DeviceId { get; internal set; }

        /// <summary>
        /// Constructeur interne
        /// </summary>
        protected PhysicalDevice() { }

        /// <summary>
        /// Permet de faire les chargement sur la base de données
        /// </summary>
        /// <param name="rs">Parametre de chargement</param>
        public abstract void Load(Recordset rs);

        /// <summary>
        /// Permet de faire les chargement sur la base de données
        /// </summary>
        /// <param name="deviceId">Parametre de chargement</param>
        public abstract void LoadFromKey(int deviceId);

        /// <summary>
        /// Permet de faire les enregistremet sur la base de données
        /// </summary>
        public abstract void Save();

        /// <summary>
        /// Permet de faire les supression sur la base de données
        /// </summary>
        public abstract void Delete();
    }
}
