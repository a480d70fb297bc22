/*
 * Fluent switches for an object's model cache. WithCache turns caching on and WithoutCache turns
 * it off, also emptying the cache. Cache and NoCache set a one-shot override that applies only to
 * the object's next cache lookup.
 */
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Model
{
    public static class ModelCacheExtensions
    {
	internal static IModelCache NewInstance()
	{
		return new ModelCache();
	}

	public static T WithCache<T>(this T item) where T : IWithModelCache
	{
		item.Cache.IsUsed = true;
		return item;
	}

	public static T WithoutCache<T>(this T item) where T : IWithModelCache
	{
		item.Cache.Clear();
		item.Cache.IsUsed = false;
		return item;
	}
	
	public static T Cache<T>(this T item) where T : IWithModelCache
	{
		item.Cache.UseOnce();
		return item;
	}

	public static T NoCache<T>(this T item) where T : IWithModelCache
	{
		item.Cache.DoNotUseOnce();
		return item;
	}
    }
}
