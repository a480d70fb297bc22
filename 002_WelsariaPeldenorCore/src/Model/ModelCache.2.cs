/*
 * Caches model objects by string key and decides on each Get call whether to reuse a stored value.
 * IsUsed turns caching on until changed. UseOnce and DoNotUseOnce are one-shot overrides that Get
 * clears after its next call; DoNotUseOnce wins when both are set.
 */
using System.Collections.Generic;
using System;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	///  Cache for model object
	/// </summary>
	internal class ModelCache : IModelCache
    {
		private IDictionary<string, object> m_cache;
		public bool IsUsed { get; set; }
		private bool m_useOnce; 
		private bool m_doNotUseOnce;
		
	    /// <summary>
	    ///  Give a new instance
	    /// </summary>
	    public ModelCache()
	    {
		m_cache = new Dictionary<string, object>();
	    }
	    
	    public void UseOnce()
	    {
		m_useOnce = true;
	    }
	    
	    public void DoNotUseOnce()
	    {
		m_doNotUseOnce = true;
	    }

	    public T Get<T>(string key, Func<T> generator) where T : class
	    {
		T getter = null;
		object valueSaved;
		if (m_cache.TryGetValue(key, out valueSaved))
			getter = (T)valueSaved;
				    
		// With caching on, a null or missing entry is generated and stored. With caching off, the
		// generator always runs and only an existing entry is refreshed, so a missing key stays
		// missing.
		if ((IsUsed || m_useOnce) && !m_doNotUseOnce)
		{
			if (getter == null)
			{
				getter = generator();
				m_cache[key] = getter;
			}
		}
		else
		{
			bool containsValue = (getter != null);
			getter = generator();
			if (containsValue)
				m_cache[key] = getter;
		}
	
		m_useOnce = false;
		m_doNotUseOnce = false;
	
		return getter;
	    }
	    
	    public void Clear()
	    {
		m_cache.Clear();
	    }
    }
}
