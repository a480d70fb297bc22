using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Base interface for all model elements that could be part of a cached collection
    ///     The cached collection is tailored to persist the model (and all its associated collection and element)
    ///     between UI controller and core session
    /// </summary>
    public interface IModelCache
    {
        /// <summary>
        ///     Cache usage flag
        /// </summary>
        bool IsUsed { get; set; }

        /// <summary>
        ///     Cache the current model element and all its pointers to other model elements 
        ///     if the element is not yet used in the current running context
        /// </summary>
        void UseOnce();

        /// <summary>
        ///     Reset all caching flags (i.e. cache elements are free to be used in another running context)
        /// </summary>
        void DoNotUseOnce();

        /// <summary>
        ///     Use the specific cache generate to retrieve an element possibly cached
        /// </summary>
        /// <typeparam name="T">a model type</typeparam>
        /// <param name="key">the cached element key</param>
        /// <param name="generator">where the specific cache generator is used to get the element</param>
        /// <returns></returns>
        T Get<T>(string key, Func<T> generator) where T : class;

        /// <summary>
        ///     Remove all cached elements
        /// </summary>
        void Clear();
    }
}
