using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Classe permettant de mettre en cache des informations concernant un modèle.
    /// Cette classe n'est pas sécurisée multit-thread.
    /// </summary>
    class ModelCache : IModelCache
    {
        /// <summary>
        /// Liste des objets stockés dans le cache.
        /// La clé du dictionnaire dépend de l'objet du cache.
        /// </summary>
        private IDictionary<string, object> m_cache;

        /// <summary>
        /// Indique si le prochain accès au cache doit être pris en compte.
        /// </summary>
        private bool m_useOnce;

        /// <summary>
        /// Indique si le prochain accès au cache ne doit pas être pris en compte.
        /// </summary>
        private bool m_doNotUseOnce;

        /// <summary>
        /// Indique si le cache est activé.
        /// Par défaut le cache n'est pas actif.
        /// </summary>
        public bool IsUsed { get; set; }

        /// <summary>
        /// Constrcuteur par défaut.
        /// </summary>
        public ModelCache()
        {
            this.m_cache = new Dictionary<string, Object>();
        }

        /// <summary>
        /// Indique que le prochain accès au cache doit être pris en compte.
        /// </summary>
        public void UseOnce()
        {
            this.m_useOnce = true;
        }

        /// <summary>
        /// Indique que le prochain accès au cache ne doit pas être pris en compte.
        /// </summary>
        public void DoNotUseOnce()
        {
            this.m_doNotUseOnce = true;
        }

        /// <summary>
        /// Retourne la valeur de l'objet qui est associé à clé.
        /// </summary>
        /// <typeparam name="T">Le type de l'objet en cache.</typeparam>
        /// <param name="key">La clé associé à l'objet.</param>
        /// <param name="generator">Méthode permettant de générer l'objet si il n'est pas présent dans le cache.</param>
        /// <returns>La retourne la valeur associé à la valeur</returns>
        public T Get<T>(string key, Func<T> generator) where T : class
        {
            T item = null;

            // Get the object in cache if it exists.
            // Otherwise the result will be null.
            if (this.m_cache.TryGetValue(key, out Object cachedItem))
            {
                // Keys are shared across types, so an entry stored under the same key with another
                // type makes this cast throw.
                item = (T)cachedItem;
            }

            // Check if the cache should be used.
            if ((this.IsUsed || this.m_useOnce) && (!this.m_doNotUseOnce))
            {
                // This branch runs when the cache is enabled or UseOnce was called, and
                // DoNotUseOnce was not called; DoNotUseOnce overrides both. A stored null counts
                // as missing, so null results are generated again on every call.
                if (item == null)
                {
                    item = generator();
                    this.m_cache[key] = item;
                }
            }
            else
            {
                // Check if the cache should be actualized.
                bool actualizeCache = item != null;

                // Generates the object.
                item = generator();

                // Actualize the cache if necessary.
                if (actualizeCache == true)
                {
                    // When the cache is bypassed the generator always runs. An existing entry is
                    // refreshed with the new value, but a missing key is never added.
                    this.m_cache[key] = item;
                }
            }

            // Reset "next access" parameters.
            this.m_useOnce = false;
            // Both one-shot flags are cleared after every Get, whichever branch ran, so each
            // affects a single access only.
            this.m_doNotUseOnce = false;

            return item;
        }

        /// <summary>
        /// Efface le contenu du cache.
        /// </summary>
        public void Clear()
        {
            // Clear does not change IsUsed or the one-shot flags.
            this.m_cache.Clear();
        }
    }
}
