/*
 * Creates, deletes and edits scenes, and keeps each scene's stored per-function values in step as
 * functions join, leave or are reconnected. A member's value type comes from GetSceneValueType,
 * and that type decides how many default values AddSceneMember seeds and which stored values
 * PowerDeviceConnected keeps. Work that depends on the engine goes to the SceneEngine that
 * CreateEngine picks from the scene's SceneEngineType. Deleting a scene and switching to the KNX
 * engine run in one database transaction that is rolled back and rethrown on failure.
 */
using System;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
	public static class SceneDesigner
	{
		/// <summary>
		/// Default values seeded by AddSceneMember, stored as strings like every scene value.
		/// </summary>
		private const string OO_DEFAULT = "0";
		private const string SHUTTER_DEFAULT = "1";
		private const string SLAT_DEFAULT = "100";
		private const string HM_DEFAULT = "3";

		public static Scene CreateScene(this Installation inst, string name)
		{
			var sc = new Scene { Name = name };
			inst.AddScene(sc);
			return sc;
		}

		public static Scene CreateScene(this Domain domain, string name)
		{
			var sc = new Scene { Name = name };
			domain.AddScene(sc);
			return sc;
		}

		public static void DeleteScene(this Installation inst, Scene sc)
		{
			Db.BeginTrans();
			try
			{
				// The linked functional domain and the scene are removed in one transaction, so a
				// failure in either leaves neither change applied.
				inst.RemoveFunctionalDomain(sc.Link);
				inst.DeleteScene(sc);
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		public static void DeleteScene(this Domain domain, Scene sc)
		{
			// Goes through the installation overload, so the domain's installation does the
			// removal.
			DeleteScene(domain.Installation, sc);
		}

		public static void ModifyScene(this Scene sc)
		{
			sc.Save();
		}

		internal static void AddSceneMember(this Scene sc, IFunction func)
		{
			// One value at index 1 for on/off, dimming and HVAC mode, and two values at indexes 1
			// and 2 for shutter, simple shutter and blind. NoValue and 0 get no values.
			var type = func.GetSceneValueType();
			if (type == SceneValueType.OnOff || type == SceneValueType.Dimming)
			{
				AddValue(sc, func, 1, OO_DEFAULT);
			}
			else if (type == SceneValueType.Shutter || type == SceneValueType.ShutterSimple || type == SceneValueType.Blind)
			{
				AddValue(sc, func, 1, SHUTTER_DEFAULT);
				AddValue(sc, func, 2, SLAT_DEFAULT);
			}
			else if (type == SceneValueType.HvacMode)
			{
				AddValue(sc, func, 1, HM_DEFAULT);
			}
		}

		private static void AddValue(Scene sc, IFunction func, int index, string value)
		{
			var ssc = new SceneValue { Scene = sc, Function = func, Index = index, Slot = -1, Value = value };
			// Each value is saved as soon as it is built.
			ssc.Save();
		}

		internal static void RemoveSceneMember(this Scene sc, IFunction func)
		{
			// The engine is told first, while the function's values still exist, and then every
			// one of them is deleted.
			sc.CreateEngine().RemovingMember(func);
			foreach (var val in sc.GetFuncValues(func))
			{
				val.Delete();
			}
		}

		public static SceneEngine CreateEngine(this Scene scene)
		{
			if (scene.SceneEngineType == SceneEngineType.Knx)
			{
				return new KnxSceneEngine(scene);

			}
			else
			{
				// Any engine type other than Knx gives a ControllerSceneEngine.
				return new ControllerSceneEngine(scene);
			}
		}

		public static KnxSceneEngine ApplyKnxEngine(this Scene scene)
		{
			Db.BeginTrans();
			try
			{
				scene.SceneEngineType = SceneEngineType.Knx;
				scene.Save();
				// Each power function in the linked domain is prepared inside the same transaction
				// as the type change, so a failed preparation also undoes the new engine type.
				foreach (var func in scene.Link.GetFunctions(FunctionType.Power))
				{
					KnxSceneEngine.PrepareForScene(func);
				}
				var engine = (KnxSceneEngine)scene.CreateEngine();
				Db.CommitTrans();
				return engine;
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		public static ControllerSceneEngine ApplyControllerEngine(this Scene scene)
		{
			// Unlike ApplyKnxEngine, this only saves the type, with no transaction and no
			// per-function preparation.
			scene.SceneEngineType = SceneEngineType.Controller;
			scene.Save();
			return (ControllerSceneEngine)scene.CreateEngine();
		}

		internal static void PowerDeviceConnected(this Scene sc, PowerDevice pow)
		{
			var values = sc.GetFuncValues(pow);
			if (values.Count == 0) // There are no values (so scene is not initialized for this device) --> add one.
			{
				AddSceneMember(sc, pow);
			}
			else
			{
				// Stored values are kept only if their count and first value fit the current type.
				// Otherwise all are deleted and defaults seeded again. For example, a Dimming
				// member holding one value "5" fails val0 == 0 || val0 >= 10, so it is reset to
				// "0". int.Parse throws if the first value is not an integer.
				var type = pow.GetSceneValueType();
				var keep = false;
				var val0 = int.Parse(values.ElementAt(0).Value);
				if (values.Count == 2)
				{
					// With two values, Shutter and Blind always keep them, ShutterSimple keeps
					// them only when the first is 0 or 1, and any other type loses them.
					switch (type)
					{
						case SceneValueType.Shutter:
						case SceneValueType.Blind:
							keep = true;
							break;
						case SceneValueType.ShutterSimple:
							keep = (val0 == 0 || val0 == 1);
							break;
					}
				}
				else
				{
					// Any count other than two is judged on its first value alone.
					switch (type)
					{
						case SceneValueType.OnOff:
							keep = (val0 == 0 || val0 == 1);
							break;
						case SceneValueType.Dimming:
							keep = (val0 == 0 || (val0 >= 10));
							break;
						case SceneValueType.Shutter:
							keep = (val0 == 0 || val0 == 1 || (val0 >= 10 && val0 <= 100));
							break;
						case SceneValueType.HvacMode:
							keep = (val0 >= 1 && val0 <= 4);
							break;
					}
				}
				if (!keep)
				{
					foreach (var val in values)
					{
						val.Delete();
					}
					AddSceneMember(sc, pow);
				}
			}
		}

		internal static void PowerDeviceDisconnected(this Scene sc, PowerDevice pow)
		{
			sc.CreateEngine().PowerDeviceDisconnected(pow);
			// Unlike RemoveSceneMember, the values are kept and saved with their bus function
			// cleared.
			foreach (var val in sc.GetFuncValues(pow))
			{
				val.BusFunction = null;
				val.Save();
			}
		}

		public static SceneValueType GetSceneValueType(this IFunction func)
		{
			// A power actuator takes its type from its first connected bus function and uses the
			// device's "scene-value-type" attribute only when none is connected. A power sensor or
			// a function of any other type yields 0.
			BusFunction bfunc = null;
			if (func.FunctionType == FunctionType.Power)
			{
				if (func.Direction == FunctionDirection.Actuator)
				{
					bfunc = GetSceneBusFunction(func);
					if (bfunc == null)
					{
						return GetPowerSceneValueType((PowerDevice)func);
					}
				}
			} 
			else if (func.FunctionType == FunctionType.Bus)
			{
				bfunc = (BusFunction)func;
			}
			if (bfunc != null)
			{
				return GetBusSceneValueType(bfunc);
			}
			return 0;
		}

		private static SceneValueType GetPowerSceneValueType(this PowerDevice pow)
		{
			var attr = pow.GetAttribute("scene-value-type", true)?.Value;
			if (attr != null)
			{
				return GetSceneValueType(attr);
			}
			return 0;
		}

		private static SceneValueType GetBusSceneValueType(this BusFunction func)
		{
			// Only the first selected scene widget group counts.
			var widget = func.GetSelectedWidgetGroups(SupervisionType.Scene, true).FirstOrDefault();
			if (widget != null)
			{
				return GetSceneValueType(widget.WidgetType.SupervisionId);
			}
			return 0;
		}

		private static SceneValueType GetSceneValueType(string typeId)
		{
			// Unknown ids yield 0, not an exception.
			switch (typeId)
			{
				case "oo":
					return SceneValueType.OnOff;
				case "dimmer":
					return SceneValueType.Dimming;
				case "shutter":
					return SceneValueType.Shutter;
				case "shutter-simple":
					return SceneValueType.ShutterSimple;
				case "blind":
					return SceneValueType.Blind;
				case "hm":
					return SceneValueType.HvacMode;
				case "novalue":
					return SceneValueType.NoValue;
			}
			return 0;
		}

		public static void SetActuatorValue(this Scene sc, IFunction func, int index, string value)
		{
			var sca = sc.GetValue(func, index);
			// Does nothing when the scene has no value at that index for the function.
			if (sca != null)
			{
				sca.Value = value;
				sca.Save();
			}
		}

		public static void ApplyScenes(this Installation inst)
		{
			// Applies the whole installation's scenes through a KnxSceneEngine built without a
			// scene.
			new KnxSceneEngine(null).ApplyScenes(inst);
		}

		public static BusFunction GetSceneBusFunction(IFunction func)
		{
			if (func.FunctionType == FunctionType.Power)
			{
				// The first connected function is cast to BusFunction. The result is null when
				// nothing is connected.
				return (BusFunction) func.GetConnectedFunctions().FirstOrDefault();
			}
			else if (func.FunctionType == FunctionType.Bus)
			{
				return (BusFunction)func;
			}
			else
			{
				return null;
			}
		}
	}
}
