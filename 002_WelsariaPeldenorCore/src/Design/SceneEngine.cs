/*
 * Base for scene engines, each bound at construction to one scene, plus installation-wide checks
 * that build one engine per scene. Subclasses supply the sensor check, the member-function check
 * and the hooks for member removal and power-device disconnection.
 */
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
	public abstract class SceneEngine
	{
		protected Scene Scene { get; }

		internal SceneEngine(Scene scene)
		{ 
			Scene = scene;
		}

		public static IReadOnlyCollection<Scene> CheckScenesHaveValidSensor(Installation inst)
		{
			// The result is empty when every scene passes.
			return inst.GetScenes().Where(sc => !sc.CreateEngine().CheckHasValidSensor()).ToList();
		}

		abstract internal void RemovingMember(IFunction func);

		abstract internal void PowerDeviceDisconnected(PowerDevice pow);

		public bool CheckHasValidSensor()
		{
			return CheckHasValidSensor(Scene);
		}

		abstract internal bool CheckHasValidSensor(Scene sc);

		public static IReadOnlyDictionary<Scene, IReadOnlyCollection<IFunction>> CheckFunctionsCompatibleWithScenes(Installation inst)
		{
			// Only scenes with at least one rejected power function become keys.
			var result = new Dictionary<Scene, IReadOnlyCollection<IFunction>>();
			foreach (var sc in inst.GetScenes())
			{
				var engine = sc.CreateEngine();
				foreach (var func in sc.Link.GetFunctions(FunctionType.Power))
				{
					if (!engine.IsValidSceneFunction(func))
					{
						IReadOnlyCollection<IFunction> existing;
						// When no entry exists, existing stays null, so the cast gives null and a
						// new list is created and stored.
						result.TryGetValue(sc, out existing);
						var list = existing as List<IFunction>;
						if (list == null)
						{
							list = new List<IFunction>();
							result[sc] = list;
						}
						list.Add(func);
					}
				}
			}
			return result;
		}

		public abstract bool IsValidSceneFunction(IFunction func);

	}

}
