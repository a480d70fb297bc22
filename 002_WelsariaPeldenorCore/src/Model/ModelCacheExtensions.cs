using System;


namespace Welsaria.Peldenor.Core.Model
{
    public static class ModelCacheExtensions
    {
        /// <summary>
        /// Instancie un nouveau cache.
        /// </summary>
        /// <returns></returns>
        internal static IModelCache NewInstance()
        {
            // A new cache starts disabled: IsUsed stays false until WithCache is called.
            return new ModelCache();
        }

        /// <summary>
        /// Execute l'action demandée en utilisant le cache.
        /// </summary>
        /// <typeparam name="T">Le type de l'objet.</typeparam>
        /// <param name="item">L'objet.</param>
        /// <returns>L'objet.</returns>
        /// <example>
        /// 
        ///     using System.Diagnostics;
        ///     
        ///     Domain domain = Db.Main.Installations[0].RootDomain.WithCache();
        ///     var sw = Stopwatch.StartNew();
        ///     int devicesCount = domain.Devices.Count;
        ///     TimeSpan swTimeSpan = sw.Elapsed;
        ///     
        /// </example>
        /// <seealso cref="IWithModelCache"/>
        public static T WithCache<T>(this T item) where T : IWithModelCache
        {
            // Enables the cache for every later access on this object until WithoutCache is
            // called. Entries already stored are kept and served.
            item.Cache.IsUsed = true;

            // Each of these methods returns the same item, so calls can be chained before the
            // property access.
            return item;
        }

        /// <summary>
        /// Execute l'action demandée sans utiliser le cache.
        /// </summary>
        /// <typeparam name="T">Le type de l'objet.</typeparam>
        /// <param name="item">L'objet.</param>
        /// <returns>L'objet.</returns>
        /// <example>
        /// 
        ///     using System.Diagnostics;
        ///     
        ///     Domain domain = Db.Main.Installations[0].RootDomain.WithoutCache();
        ///     var sw = Stopwatch.StartNew();
        ///     int devicesCount = domain.Devices.Count;
        ///     TimeSpan swTimeSpan = sw.Elapsed;
        ///     
        /// </example>
        /// <seealso cref="ModelCacheExtensions.WithCache{T}(T)"/>
        public static T WithoutCache<T>(this T item) where T : IWithModelCache
        {
            // Entries are dropped first, so a later WithCache starts empty instead of serving
            // values stored earlier.
            item.Cache.Clear();
            item.Cache.IsUsed = false;

            return item;
        }

        /// <summary>
        /// Execute l'action demandée en utilisant le cache.
        /// </summary>
        /// <typeparam name="T">Le type de l'objet.</typeparam>
        /// <param name="item">L'objet.</param>
        /// <returns>L'objet.</returns>
        /// <example>
        /// 
        ///     using System.Diagnostics;
        ///     
        ///     Domain domain = Db.Main.Installations[0].RootDomain;
        ///     var sw = Stopwatch.StartNew();
        ///     int devicesCount = domain.Cache().Devices.Count;
        ///     TimeSpan swTimeSpan = sw.Elapsed;
        ///     
        /// </example>
        /// <seealso cref="IWithModelCache"/>
        public static T Cache<T>(this T item) where T : IWithModelCache
        {
            // Affects only the next Get on this cache, because the flag is cleared afterwards.
            // Later accesses follow IsUsed again.
            item.Cache.UseOnce();

            return item;
        }

        /// <summary>
        /// Execute l'action demandée sans utiliser le cache.
        /// </summary>
        /// <typeparam name="T">Le type de l'objet.</typeparam>
        /// <param name="item">L'objet.</param>
        /// <returns>L'objet.</returns>
        /// <example>
        /// 
        ///     using System.Diagnostics;
        ///     
        ///     Domain domain = Db.Main.Installations[0].RootDomain.WithCache();
        ///     var sw = Stopwatch.StartNew();
        ///     int devicesCount = domain.NoCache().Devices.Count;
        ///     TimeSpan swTimeSpan = sw.Elapsed;
        ///     
        /// </example>
        public static T NoCache<T>(this T item) where T : IWithModelCache
        {
            // The next Get always calls its generator, even when the cache is enabled, and
            // refreshes an existing entry. Later accesses use the cache as before.
            item.Cache.DoNotUseOnce();

            return item;
        }
    }
}
