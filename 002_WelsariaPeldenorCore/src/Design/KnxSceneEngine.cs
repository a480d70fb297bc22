using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
	/// This is the Scene Engine for KNX.
	/// </summary>
    /// 
    /// <remarks>
    /// A scene is composed of a set of scene input functions and scene output functions.
    /// 
    /// Each input function has an input scene number.
    /// Each output function has several values, one for each scene in which it is used.
    /// 
    /// When a scene input receives the scene number sent by a scene controller, it activates all the output functions linked to this scene.
    /// 
    /// The settings of the scene input and scene outputs functions are done in runtime through group addresses.
    /// </remarks>
    /// 
	public class KnxSceneEngine : SceneEngine
	{
		internal KnxSceneEngine(Scene scene) : base(scene)
		{			
		}

		/// <summary>
		/// Gets the scene number.
		/// </summary>
		/// <returns>The scene number.</returns>
		/// <remarks>
		/// The input functions have an input scene number, whereas output functions have a output scene number.
		/// In the user interface, the numbers are displayed from 1 to 64.
		/// Internally, some inputs or outputs may have intructions with numbers from 0 to 63.
		/// </remarks>
		public int GetNumber()
		{
            return Scene.Number;
        }

		/// <summary>
		/// Sets the scene number.
		/// </summary>
		/// <param name="number">Number of the scene in the installation. Has the same value for all the functions part of the scene.</param>
		public void SetNumber(int number)
		{
            Scene.Number = number;
			Scene.Save();
		}

        internal override void RemovingMember(IFunction func)
        {
            DeactivateSlots(Scene, func);
        }

        internal override void PowerDeviceDisconnected(PowerDevice pow)
        {
            DeactivateSlots(Scene, pow);
        }

        #region static methods

        /// <summary>
        /// Tests if the function can be managed as the input of a scene.
        /// </summary>
        /// <param name="func">Function to test.</param>
        /// <returns>True if the function can be added in the scene, otherwise, false.</returns>
        /// <remarks>
        /// The function can be a bus operation (button, detector, weather station) or a power operation (switch, light sensor).
        /// </remarks>
        public static bool IsManageableSensor(IFunction func)
        {
            // Actuator-direction functions are never inputs, even when they carry scene
            // datapoints.
            if (func.Direction == FunctionDirection.Actuator) return false;

            if (func is PowerDevice pow)
            {
                BusFunction binaryBus = SceneDesigner.GetSceneBusFunction(pow);
                // A power device with a scene bus function is judged by that bus function.
                // Otherwise it qualifies when its channel type has a scene preset.
                if (binaryBus != null) return IsManageableSensor(binaryBus);

                return pow.Channel.Type.Presets.Any(p => p.IsScene);
            }
            else if (func is BusFunction bus)
            {
                // An input needs an outgoing datapoint in main class 8, and also a scene-number
                // parameter of a known type.
                if (!bus.Channel.Type.Datapoints.Any(dp => (dp.MainCC.Id == 8) && dp.IsOutput)) return false;
                return bus.Channel.Type.Parameters.Any(p => p?.Type.Id == "FFFF.scene64" ||
                                                            p?.Type.Id == "FFFF.scene64-start1" ||
                                                            p?.Type.Id == "FFFF.scene32" ||
                                                            p?.Type.Id == "FFFF.scene32-start1" ||
                                                            p?.Type.Id == "FFFF.scene8" ||
                                                            p?.Type.Id == "FFFF.scene8-start1");
            }
            return false;
        }

        /// <summary>
        /// Tests if the function can be managed as the output of a scene.
        /// </summary>
        /// <param name="func">Function to test.</param>
        /// <returns>True if the function can be added in the scene, otherwise, false.</returns>
        /// <remarks>
        /// The function can be a bus operation (switch, dimmer, shutter) or a power operation (heating floor body, lighting floor body (Ecolux valve)).
        /// </remarks>
        public static bool IsManageableActuator(IFunction func)
        {
            if (func.Direction == FunctionDirection.Sensor) return false;

            if (func is PowerDevice pow)
            {
                BusFunction binaryBus = SceneDesigner.GetSceneBusFunction(pow);
                if (binaryBus != null) return IsManageableActuator(binaryBus);

                return SceneDesigner.GetSceneValueType(pow) != SceneValueType.Undefined;
            }
            else if (func is BusFunction bus)
            {
                // A NoConfig channel is never an output here, even though ApplyScene handles
                // NoConfig slots.
                if (bus.Channel.Type.SceneType == SceneType.NoConfig) return false;

                if (!bus.Channel.Type.WidgetGroups.Any(wg => wg.SupervisionType == SupervisionType.Scene)) return false;

                // An output needs an incoming datapoint in main class 8. This mirrors the outgoing
                // datapoint required of inputs.
                return bus.Channel.Type.Datapoints.Any(dp => (dp.MainCC.Id == 8) && !dp.IsOutput);
            }
            return false;
        }

        /// <summary>
        /// Override all output sensors to ensure that they are all configured for scenes.
        /// </summary>
        /// <param name="func">Function to modify.</param>
        public static void PrepareForScene(IFunction func)
        {
            ChannelTypePreset preset = GetSensorScenePreset(func);
            if (preset != null)
                BusFunctionDesigner.ApplyPreset(func, preset, null, true);
        }

        /// <summary>
        /// Return an unused scene number in the installation.
        /// </summary>
        /// <param name="inst">Installation.</param>
        /// <returns>Scene number, or -1 if no free scene number is found.</returns>
        public static int GetUnusedSceneNumber(Installation inst)
        {
            IReadOnlyCollection<Scene> scenes = inst.GetScenes();
            // With no scenes yet, 1 is returned without running the search.
            if (scenes.Count > 0)
            {
                // The search runs over 1..64 and gives the lowest free number. If all 64 are taken
                // it returns -1.
                for (int number = 1; number <= 64; number++)
                {
                    Scene sc = scenes.FirstOrDefault(s => (s.Number == number));
                    if (sc == null) return number;
                }

                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Tests if the function can be configured as a scene input.
        /// </summary>
        /// <param name="func">Function to test.</param>
        /// <returns>True if the function is a scene input, otherwise false.</returns>
        /// <remarks>
        /// To be a valid input, a function must have a scene number, which depends on its type.
        /// </remarks>
        public static bool IsSceneInput(IFunction func) { return (KnxSceneEngine.GetSceneNumber(func) != -1); }

        /// <summary>
        /// Finds the sensor with an invalid scene number.
        /// </summary>
        /// <param name="sn">Scene number.</param>
        /// <returns>The first sensor with an scene number that is different from the one of the scene. Null, if all sensors have the correct scene number.</returns>
        public IFunction CheckValidSceneNumber(int sn)
        {
            return Scene.Link.GetFunctions(FunctionType.Bus).FirstOrDefault(func => !IsValidFunctionSceneNumber(func, sn));
        }

        /// <summary>
        /// Tests if the function has a valid scene number.
        /// </summary>
        /// <param name="func">Function to test.</param>
        /// <param name="sn">Scene number to test.</param>
        /// <returns>True if the scene number is valid. That means the scene number belongs to the available list of scene number of the function.</returns>
        public static bool IsValidFunctionSceneNumber(IFunction func, int sn)
        {
            BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
            // Functions without a scene bus function put no limit on the number.
            if (bus == null) return true;

            int max = GetMaxSceneNumber(bus);
            // A maximum of 1000 is checked before the signed cases. Only scene numbers 1, 3, 5 and
            // 7 are accepted for it.
            if (max == 1000) // Two sensors with different scene number, ok if it includes scene number 1, 3, 5 or 7
            {
                switch (sn)
                {
                    case 1:
                    case 3:
                    case 5:
                        return true;
                    case 7:
                        return true;
                }
                return false;
            }
            else if (max < 0) // Fixed scene number
            {
                // A negative maximum carries a fixed scene number, so -5 accepts only scene 5.
                return (sn == -max);
            }
            else if (max == 0) // Unlimited
                return true;

            // Any other maximum allows 1..max. A max of 32 rejects scene 33.
            return (sn >= 1) && (sn <= max);
        }

        /// <summary>
        /// Returns the maximum value for this function as a sensor.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <returns>Maximum value or 0 if function has no scene numbers.</returns>
        public static int GetMaxSceneNumber(BusFunction func)
        {
            // For actuators the maximum comes from the channel's range. Both zero-based and
            // one-based ranges of the same width give the same count; for example Range_0_31 and
            // Range_1_32 both give 32.
            if (HasSceneManagement(func))
            {
                switch (func.Channel.Type.SceneNumberRange)
                {
                    case SceneNumberRange.Range_0_7:
                        return 8;
                    case SceneNumberRange.Range_1_7:
                        return 7;
                    case SceneNumberRange.Range_1_16:
                        return 16;
                    case SceneNumberRange.Range_1_32:
                    case SceneNumberRange.Range_0_31:
                        return 32;
                    case SceneNumberRange.Range_1_63:
                        return 63;
                    case SceneNumberRange.Range_1_64:
                    case SceneNumberRange.Range_0_63:
                        return 64;
                }
            }
            else
            {
                BusParameter param = GetSensorSceneParameter(func);
                if (param != null)
                {
                    if (!IsModifiableSceneNumber(param))
                        return -GetSceneNumberFromParameter(param);

                    switch (param.Definition.Type.Id)
                    {
                        case "FFFF.scene8":
                        case "FFFF.scene8-start1":
                            return 8;
                        case "FFFF.scene32":
                        case "FFFF.scene32-start1":
                            return 32;
                        case "FFFF.scene64":
                        case "FFFF.scene64-start1":
                            return 64;
                    }
                }
            }

            // Also reached when a managed range has no case here, so such a function counts as
            // unlimited in IsValidFunctionSceneNumber.
            return 0;
        }

        public override bool IsValidSceneFunction(IFunction func)
        {
            BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
            if (bus == null) return true;
            return bus.GetDatapoints(null).Any(dp => dp.MainCC.Id == 8);
        }

        /// <summary>
        /// Gets the scene number associated to a function.
        /// </summary>
        /// <param name="func">Function whose scene number is getting.</param>
        /// <param name="sceneIndex">Optional index of scene number if the function has more than one.</param>
        /// <returns>Scene number (1 to 64) or -1 if the function is not a scene input or if it has an invalid value.</returns>
        private static int GetSceneNumber(IFunction func, int sceneIndex = 1)
        {
            BusParameter param = GetSensorSceneParameter(func, sceneIndex);
            if (param != null)
                return GetSceneNumberFromParameter(param);

            return -1;
        }

        /// <summary>
        /// Gets the scene number associated to a parameter.
        /// </summary>
        /// <param name="param">Function whose scene number is getting.</param>
        /// <returns>Scene number (1 to 64) or -1 if the function is not a scene input or if it has an invalid value.</returns>
        private static int GetSceneNumberFromParameter(BusParameter param)
        {
            if (IsZeroBasedScene(param))
            {
                // Zero-based storage: a stored 0 is scene 1, a stored 63 is scene 64. int.Parse
                // throws on a non-numeric value; it is not caught here.
                return int.Parse(param.Value) + 1;
            }
            else if (IsOneBasedScene(param))
            {
                return int.Parse(param.Value);
            }
            else if (Is256BasedScene(param))
            {
                if (param.Value != "0")
                    return int.Parse(param.Value) - 255;
            }
            return -1;
        }

        /// <summary>
        /// Gets the value of the internal parameter corresponding to a scene number for a sensor.
        /// </summary>
        /// <param name="param">Function.</param>
        /// <param name="sn">Scene number.</param>
        /// <returns>Internal value or -1 if not found.</returns>
        private static string GetSensorParameterValueFromSceneNumber(BusParameter param, int sn)
        {
            if (IsZeroBasedScene(param))
            {
                // Inverse of the zero-based read: scene 1 is stored as "0", scene 64 as "63".
                return (sn - 1).ToString();
            }
            else if (IsOneBasedScene(param))
            {
                // The instruction is the group address on which a telegram is sent by the detector.
                // The group address is received by the actuator as a scene number.
                return sn.ToString();
            }
            else if (Is256BasedScene(param))
            {
                // Inverse of the 256-based read: scene 1 is stored as "256". It is never reached
                // while Is256BasedScene returns false.
                return (sn + 255).ToString();
            }

            return "-1";
        }

        /// <summary>
        /// Gets the value of the internal parameter corresponding to a scene number for an actuator.
        /// </summary>
        /// <param name="func">Function.</param>
        /// <param name="sn">Scene number.</param>
        /// <returns>Internal value or -1 if not found.</returns>
        private static string GetActuatorParameterValueFromSceneNumber(BusFunction func, int sn)
        {
            switch (func.Channel.Type.SceneNumberRange)
            {
                case SceneNumberRange.Range_0_7:
                case SceneNumberRange.Range_0_31:
                case SceneNumberRange.Range_0_63:
                    // Zero-based actuator ranges store scene 1 as "0", so scene 8 in Range_0_7 is
                    // stored as "7".
                    return (sn - 1).ToString();
                case SceneNumberRange.Range_1_7:
                case SceneNumberRange.Range_1_16:
                case SceneNumberRange.Range_1_32:
                case SceneNumberRange.Range_1_63:
                case SceneNumberRange.Range_1_64:
                    // In that case, the scene number parameter is directly the group address on which the telegram is received by the actuator.
                    return (sn).ToString();
            }

            // Any other range gives "-1", and that string is still written to the scene-number
            // parameters by SetActuatorSceneNumber.
            return "-1";
        }

        /// <summary>
        /// Gets the value of the internal parameter corresponding to a scene value.
        /// </summary>
        /// <param name="valueType">Type of value.</param>
        /// <param name="param">Function.</param>
        /// <param name="value">Scene number.</param>
        /// <returns>Internal value or -1 if not found.</returns>
        private static string GetActuatorParameterValueFromSceneValue(SceneValueType valueType, BusParameter param, string value)
        {
            if (valueType == SceneValueType.Blind || valueType == SceneValueType.Shutter || valueType == SceneValueType.ShutterSimple || valueType == SceneValueType.Dimming)
            {
                // For blind, shutter and dimming values, "1" is taken as fully on and becomes 100
                // before conversion.
                if (value == "1") value = "100";
            }

            // Scene values are percentages 0..100 here. int.Parse throws on a non-numeric value,
            // which ends ApplyScenes with a rollback.
            int ivalue = int.Parse(value);
            switch (param.Definition.SceneValueConverter)
            {
                case SceneValueConverter.SVC_0_255:
                    // Percent to byte: 50 % gives 127.5, rounded by RoundAsymArith with step 1.
                    return Utils.RoundAsymArith(ivalue * 255.0 / 100.0, 1).ToString();

                case SceneValueConverter.SVC_OO_0_5:
                    // Any non-zero percentage becomes the fixed on-value "5".
                    return ivalue == 0 ? "0" : "5";

                case SceneValueConverter.SVC_0_180_Step10:
                    // Percent to 0..180 with step 0.1: 50 % gives 90.
                    return Utils.RoundAsymArith(ivalue * 180.0 / 100.0, 0.1).ToString();

                case SceneValueConverter.SVC_MTN6003_0003:
                    // Only multiples of 10 have a table entry. Any other percentage breaks out and
                    // the unconverted value is returned.
                    switch (ivalue)
                    {
                        case 0: return "0";
                        case 10: return "25";
                        case 20: return "51";
                        case 30: return "77";
                        case 40: return "102";
                        case 50: return "127";
                        case 60: return "154";
                        case 70: return "179";
                        case 80: return "204";
                        case 90: return "230";
                        case 100: return "255";
                    }
                    break;

                case SceneValueConverter.SVC_HM_0_3:
                    // Shifts the value down by one, so 1 becomes 0 and 3 becomes 2.
                    return (ivalue - 1).ToString();
            }

            // Converters without a case, and table misses, keep the percentage as it is.
            return value;
        }

        /// <summary>
		/// Tests if the last sensor can have its scene number modified.
		/// </summary>
		/// <param name="func">The sensor to test.</param>
		/// <returns>True, if the function has a scene number, otherwise, false.</returns>
		/// <remarks>
		/// Some devices (binary inputs like switch or pushbutton) have a scene number that is defined for the entire device, 
		/// and that cannot be set for a specific KNX channel.
		/// Only the devices with a scene number parameter can have it set on a channel.
		/// </remarks>
		internal static bool HasModifiableSceneNumber(BusFunction func)
        {
            BusParameter param = GetSensorSceneParameter(func);
            return (param != null) && (IsModifiableSceneNumber(param));
        }

        /// <summary>
		/// Tests if a scene number parameter is modifiable.
		/// </summary>
		/// <param name="param">The parameter to test.</param>
		/// <returns>True, if the parameter is a scene number, otherwise, false.</returns>
		/// <remarks>
		/// Some devices (binary inputs like switch or pushbutton) have a scene number that is defined for the entire device, 
		/// and that cannot be set for a specific KNX channel.
		/// Only the devices with a scene number parameter can have it set on a channel.
		/// </remarks>
		private static bool IsModifiableSceneNumber(BusParameter param)
        {
            return (!param.Definition.IsReadOnly);
        }

        /// <summary>
        /// Gets the preset that makes a function active as a scene input.
        /// </summary>
        /// <param name="func">Function to test.</param>
        /// <returns>The preset of the first sensor parameter with a scene number.</returns>
        private static ChannelTypePreset GetSensorScenePreset(IFunction func)
        {
            return func.Channel.Type.Presets.FirstOrDefault(p => p.IsScene);
        }

        /// <summary>
        /// Gets the scene number parameter of a function.
        /// </summary>
        /// <param name="func">Input function.</param>
        /// <param name="sceneIndex">Optional index of scene number if the function has more than one. 1..2.</param>
        /// <returns>The first sensor parameter with a scene number.</returns>
        private static BusParameter GetSensorSceneParameter(IFunction func, int sceneIndex = 1)
        {
            // Only sensors, or functional channels with an outgoing main class 8 datapoint, are
            // searched. Actuators always return null.
            if (IsSensor(func))
            {
                int count = 0;
                foreach (BusParameter param in func.GetParameters(true))
                {
                    // Hidden parameters are skipped, so they never count toward sceneIndex.
                    if (param.Definition.IsVisible)
                    {
                        if (IsOneBasedScene(param) || IsZeroBasedScene(param) || Is256BasedScene(param))
                        {
                            count++;
                            // sceneIndex is 1-based: 2 returns the second visible scene-number
                            // parameter.
                            if (count == sceneIndex)
                                return param;
                        }
                    }
                }
            }

            return null;
        }

        internal static bool IsSensor(IFunction func)
        {
            // A Functional channel counts as a sensor only through an outgoing main class 8
            // datapoint.
            if (func.Direction == FunctionDirection.Sensor) return true;
            if (func.Direction == FunctionDirection.Functional)
            {
                foreach(Datapoint dp in func.GetDatapoints(null))
                { 
                    if ((dp.MainCC.Id == 8) && dp.IsOutput) return true;
                }
            }
            return false;
        }

        private static bool IsZeroBasedScene(BusParameter param)
        {
            return param.Definition.Type.Id == "FFFF.scene32" ||
                   param.Definition.Type.Id == "FFFF.scene64" ||
                   param.Definition.Type.Id == "FFFF.scene8";
        }

        private static bool IsOneBasedScene(BusParameter param)
        {
            return param.Definition.Type.Id == "FFFF.scene32-start1" ||
                   param.Definition.Type.Id == "FFFF.scene64-start1" ||
                   param.Definition.Type.Id == "FFFF.scene8-start1";
        }

        /// <summary>
        /// Tests if the scene number in V1 64 is a 256 based scene number.
        /// </summary>
        /// <param name="param">Parameter.</param>
        /// <returns>Always returned as false. Not supported.</returns>
        private static bool Is256BasedScene(BusParameter param)
        {
            return false;
        }

        /// <summary>
        /// Computes and sets the scene values and send the corresponding instructions.
        /// </summary>
        /// <param name="inst">Installation.</param>
        /// <remarks>The values of outputs may come from other scenes.</remarks>
        internal void ApplyScenes(Installation inst)
        {
            // The same query is enumerated several times below, once for each loop, so it is
            // re-evaluated each time.
            IEnumerable<Scene> scenes = inst.GetScenes().Where(sc => sc.SceneEngineType == SceneEngineType.Knx);
            // All slot and parameter changes across every scene share one transaction. Any
            // exception rolls all of them back and is rethrown.
            DB.Db.BeginTrans();
            try
            {
                // Deactivate existing slot computation
                foreach (Scene sc in scenes)
                {
                    foreach (SceneValue sv in sc.GetValues())
                    {
                        sv.BusFunction = SceneDesigner.GetSceneBusFunction(sv.Function);
                        // Every slot is cleared first, so GetFreeSlot and IsFreeSlot see only the
                        // slots assigned in this pass.
                        sv.Slot = -1;
                        sv.Save();
                    }
                }

                // Step 1 Activate sensors first to compute the addresses they send
                {
                    HashSet<AbstractDevice> devs = new HashSet<AbstractDevice>();
                    foreach (Scene sc in scenes)
                    {
                        // Sensors and actuator slots are assigned for all scenes before any unused
                        // slot is deactivated. Otherwise a slot claimed by a later scene could be
                        // switched off and then on again.
                        IReadOnlyCollection<AbstractDevice> localDevs = ApplyScene(sc);
                        devs.UnionWith(localDevs);
                    }

                    // Deactivate the unused slot
                    foreach (Scene sc in scenes)
                    {
                        // Runs after every scene has its slot, so only slots no scene value holds
                        // are deactivated.
                        IReadOnlyCollection<AbstractDevice> localDevs = DeactivateSceneSlots(sc);
                        devs.UnionWith(localDevs);
                    }

                    // Activation is computed once per device after all parameter edits. A device
                    // touched by several scenes is processed only once, because it is kept in a
                    // HashSet.
                    foreach (AbstractDevice dev in devs)
                    {
                        ActivationProcessor ap = new ActivationProcessor((BusDevice)dev);
                        ap.ComputeActivation(false);
                        ap.Commit();
                    }
                }

                // Step 2 Change the scene values in actuators 
                {
                    // Values are written only after activation. The value parameters are looked up
                    // by slot with GetParameters(true), which may rely on the activation just
                    // computed.
                    foreach (Scene sc in scenes)
                    {
                        ApplySceneValues(sc);
                    }
                }

                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        private static IReadOnlyCollection<AbstractDevice> ApplyScene(Scene sc)
        {
            void ApplySensor(IFunction sensor)
            {
                BusParameter sensorParam = GetSensorSceneParameter(sensor);
                if (sensorParam != null)
                {
                    SetSensorSceneNumber(sensor, sc.Number);
                }
            }

            List<AbstractDevice> devs = new List<AbstractDevice>();

            foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
            {
                // Sensor power devices get their scene number set directly, in addition to the
                // handling through their bus function below.
                if (func is PowerDevice && func.Direction == FunctionDirection.Sensor) ApplySensor(func);

                BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
                if (bus != null)
                {
                    if (HasSceneManagement(bus))
                    {
                        SceneType sceneType = bus.Channel.Type.SceneType;
                        int slot = 0;
                        // Slot and NoConfig types tie the slot to the scene number, so scene 5
                        // uses slot 5. The other types take the first slot that no scene value
                        // holds yet.
                        if ((sceneType == SceneType.Slot) || (sceneType == SceneType.NoConfig)) // Slot and scene number are incremented at the same time
                            slot = sc.Number;
                        else
                            slot = GetFreeSlot(bus);

                        bool hasChanged = false;
                        // When no slot is free (-1), the scene values keep slot -1 and the device
                        // is not recalculated.
                        if (slot != -1)
                        {
                            IReadOnlyCollection<SceneValue> scvs = sc.GetFuncValues(func);
                            // PowerAct does not support Scene Feature
                            if (sceneType == SceneType.NoConfig)
                            {
                                hasChanged = false;
                            }
                            else
                            {
                                hasChanged = SetActuatorSceneNumber(bus, slot, sc.Number);
                            }
                            foreach (SceneValue scv in scvs)
                            {
                                // The slot is saved immediately so the next GetFreeSlot query sees
                                // it as taken.
                                scv.Slot = slot;
                                scv.Save();
                            }
                        }
                        if (hasChanged)
                        {
                            // Only parameters that drive activation or affect other parameters add
                            // the device to the recalculation set.
                            devs.Add(bus.Device);
                        }
                    }
                    else
                    {
                        ApplySensor(bus);
                    }
                }
            }

            return devs;
        }

        private void ApplySceneValues(Scene sc)
        {
            foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
            {
                BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
                if (bus != null)
                {
                    if (HasSceneManagement(bus))
                    {
                        IReadOnlyCollection<SceneValue> values = sc.GetFuncValues(func);
                        foreach (SceneValue sv in values)
                        {
                            SetActuatorParameterValue(bus, sv);
                        }
                    }
                }
            }
        }

        private IReadOnlyCollection<AbstractDevice> DeactivateSceneSlots(Scene sc)
        {
            List<AbstractDevice> devs = new List<AbstractDevice>();
            foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
            {
                BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
                if (bus != null)
                {
                    if (HasSceneManagement(bus))
                    {
                        if (bus.Channel.Type.SceneType != SceneType.NoConfig)
                        {
                            bool deactivated = false;
                            // The slot count comes from the channel type. Each free slot is reset
                            // to the deactivation value.
                            for (int num = 1; num <= GetNbSceneSlots(bus); num++)
                            {
                                if (IsFreeSlot(bus, num))
                                {
                                    if (DeactivateBusSlot(bus, num))
                                    {
                                        deactivated = true;
                                    }
                                }
                            }
                            if (deactivated)
                            {
                                devs.Add(bus.Device);
                            }
                        }
                    }
                }
            }

            return devs;
        }

        private void DeactivateSlots(Scene sc, IFunction func)
        {
            BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
            if (bus != null)
            {
                if (DeactivateBusSlots(sc, bus))
                {
                    ActivationProcessor ap = new ActivationProcessor((BusDevice)bus.Device);
                    ap.ComputeActivation(false);
                    ap.Commit();
                }
            }
        }

        private static bool DeactivateBusSlots(Scene sc, BusFunction func)
        {
            bool hasDeactivated = false;
            if (func.Channel.Type.SceneType != SceneType.NoConfig)
            {
                foreach (SceneValue sv in sc.GetValues())
                {
                    if (sv.BusFunction != null)
                    {
                        if (sv.BusFunction.Equals(func))
                        {
                            // Slots of 0 or below were never assigned, so only positive slots are
                            // deactivated and then reset to -1.
                            if (sv.Slot > 0)
                            {
                                // Short-circuit: once true, later slots are still reset to -1 but
                                // DeactivateBusSlot is no longer called for them.
                                hasDeactivated = hasDeactivated || DeactivateBusSlot(func, sv.Slot);
                                sv.Slot = -1;
                                sv.Save();
                            }
                        }
                    }
                }
            }
            return hasDeactivated;
        }

        /// <summary>
        /// For an actuator with slot, for a scene, deletes the slot associated to the scene.
        /// This should not be done for the last scene, because the other scenes may use it.
        /// </summary>
        /// <param name="func">Function that is an actuator that has slots.</param>
        /// <param name="slot">The number of the slot instance.</param>
        private static bool DeactivateBusSlot(BusFunction func, int slot)
        {
            switch (func.Channel.Type.SceneType)
            {
                case SceneType.SlotAndNumber:
                case SceneType.Number:
                case SceneType.Slot:
                    BusParameter busParam = GetActuatorSlotParameter(func, slot);
                    if ((busParam != null) && (BusFunctionDesigner.ModifyParameter(busParam, func.Channel.Type.SceneDeactivationValue, true)))
                    {
                        // A changed slot parameter triggers recalculation only if it drives
                        // activation or affects other parameters.
                        return IsTriggeringActivationComputation(busParam);
                    }
                    break;
                case SceneType.NoConfig:
                    // PowerAct does not support the scene feature.
                    break;
            }
            return false;
        }

        private static bool HasSceneManagement(BusFunction actuator)
        {
            return (actuator.Channel.Type.SceneType != SceneType.NoConfig);
        }

        /// <summary>
        /// Changes the scene number for a sensor.
        /// </summary>
        /// <param name="func">Sensor whose scene number parameter must be set.</param>
        /// <param name="sn">Scene number.</param>
        private static void SetSensorSceneNumber(IFunction func, int sn)
        {
            // Up to two scene-number parameters are written, matching the largest sceneIndex that
            // GetSensorSceneParameter is given.
            for (int index = 1; index <= 2; index++)
            {
                BusParameter param = GetSensorSceneParameter(func, index);
                if (param != null)
                {
                    // Read-only parameters are left as they are. Their number is fixed by the
                    // device, and GetMaxSceneNumber reports it as fixed.
                    if (IsModifiableSceneNumber(param))
                    {
                        string internalSceneNumber = GetSensorParameterValueFromSceneNumber(param, sn);
                        BusFunctionDesigner.ModifyParameter(param, internalSceneNumber, true);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first free slot in the actuator.
        /// </summary>
        /// <param name="actuator">Actuator.</param>
        /// <returns>First free slot. -1 if all slots are taken.</returns>
        private static int GetFreeSlot(BusFunction actuator)
        {
            // The slot list is read once. For each index the cursor is rewound and searched; EOF
            // after Find means no scene value uses that slot.
            DynaRecordset rowList = DB.Db.Browse("select SV_SLOT from SCENE_VALUE where SV_FNBUS_ID = " + actuator.Id);
            try
            {
                for (int index = 1; index <= actuator.Channel.Type.SceneSlots; index++)
                {
                    // MoveFirst is called only on a non-empty set. For an empty set the first
                    // index is returned at once.
                    if (!rowList.EOF) rowList.MoveFirst();
                    rowList.Find((row) => (int)DB.ConvertADOValue(row["SV_SLOT"]) == index);
                    if (rowList.EOF) return index;
                }
                return -1;
            }
            finally
            {
                // The recordset is closed even when a slot is returned early or the conversion
                // throws.
                rowList.Close();
            }
        }

        /// <summary>
        /// Tests if a slot is free.
        /// </summary>
        /// <param name="func">Bus function.</param>
        /// <param name="slot">Slot number.</param>
        /// <returns>True, if the slot is not used. False, if the slot is used.</returns>
        private static bool IsFreeSlot(BusFunction func, int slot)
        {
            // A slot is free when no scene value of this bus function holds it, across all scenes.
            return (!DB.Db.HasAny("select SV_SLOT from SCENE_VALUE where SV_FNBUS_ID = " + func.Id + " and SV_SLOT = " + slot));
        }

        /// <summary>
        /// Changes the value of a scene number parameter in an actuator.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <param name="slot">Slot number.</param>
        /// <param name="sn">Scene number.</param>
        private static bool SetActuatorSceneNumber(BusFunction func, int slot, int sn)
        {
            bool hasChanged = false;

            bool hasSceneSlot = false, hasSceneNumber = false;
            switch (func.Channel.Type.SceneType)
            {
                case SceneType.SlotAndNumber:
                    hasSceneSlot = true;
                    hasSceneNumber = true;
                    break;
                case SceneType.Slot:
                    hasSceneSlot = true;
                    hasSceneNumber = false;
                    break;
                case SceneType.Number:
                    hasSceneSlot = false;
                    hasSceneNumber = true;
                    break;
            }

            if (hasSceneSlot)
            {
                BusParameter actuatorParam = GetActuatorSlotParameter(func, slot);
                // Only the parameter with value index 0 receives the activation value. Some
                // actuators have several slot parameters, but a scene value shows only one.
                if ((actuatorParam != null)
                    // Only one value in a scene value from the graphic point of view
                    // Several parameters with that special features in some actuators
                    && (actuatorParam.Definition.SceneValueIndex == 0)
                    && (BusFunctionDesigner.ModifyParameter(actuatorParam, func.Channel.Type.SceneActivationValue, true)))
                {
                    hasChanged = IsTriggeringActivationComputation(actuatorParam);
                }
            }

            if (hasSceneNumber)
            {
                string internalSceneNumber = GetActuatorParameterValueFromSceneNumber(func, sn);
                // Several parameters may store the number of one slot, and each receives the same
                // converted value.
                IReadOnlyCollection<BusParameter> actuatorParams = GetActuatorSceneNumberParameter(func, slot);
                foreach (BusParameter actuatorParam in actuatorParams)
                {
                    if (BusFunctionDesigner.ModifyParameter(actuatorParam, internalSceneNumber, true))
                    {
                        // Short-circuit: after the first triggering change,
                        // IsTriggeringActivationComputation is no longer called, though the
                        // parameters are still modified.
                        hasChanged = hasChanged || IsTriggeringActivationComputation(actuatorParam);
                    }
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Changes the value of a scene value parameter in an actuator.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <param name="sv">Scene value.</param>
        private void SetActuatorParameterValue(BusFunction func, SceneValue sv)
        {
            BusParameter param = GetActuatorValueParameter(func, sv.Slot, sv.Index);
            if (param != null)
            {
                string internalSceneValue = GetActuatorParameterValueFromSceneValue(SceneDesigner.GetSceneValueType(func), param, sv.Value);
                // Inactive parameters are passed with their own active flag instead of forced
                // true.
                BusFunctionDesigner.ModifyParameter(param, internalSceneValue, param.IsActive);
            }
        }

        /// <summary>
        /// Gets the parameter that stores the scene slot.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <param name="slot">Slot number.</param>
        /// <returns>Parameter storing the scene slot.</returns>
        private static BusParameter GetActuatorSlotParameter(BusFunction func, int slot)
        {
            return func.GetParameters(true).FirstOrDefault(param => param.Definition.IsSceneSlot && param.Definition.SceneSlotNumber == slot);
        }

        /// <summary>
        /// Gets the parameters that store the scene number.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <param name="slot">Slot number.</param>
        /// <returns>Parameters storing the scene number.</returns>
        private static IReadOnlyCollection<BusParameter> GetActuatorSceneNumberParameter(BusFunction func, int slot)
        {
            return func.GetAllParameters().Values.Where(param => param.Definition.IsSceneNumber && param.Definition.SceneSlotNumber == slot).ToList();
        }

        /// <summary>
        /// Gets the parameter that stores the scene value.
        /// </summary>
        /// <param name="func">Actuator.</param>
        /// <param name="slot">Slot number.</param>
        /// <param name="index">Index of the value.</param>
        /// <returns>Parameter storing the scene value</returns>
        private static BusParameter GetActuatorValueParameter(BusFunction func, int slot, int index)
        {
            return func.GetParameters(true).FirstOrDefault(param => param.Definition.SceneSlotNumber == slot && param.Definition.SceneValueIndex == index);
        }

        /// <summary>
        /// Tests if the parameter has an impact on the activation of other parameters.
        /// </summary>
        private static bool IsTriggeringActivationComputation(BusParameter param)
        {
            // Either activating or affecting other parameters means the device must be
            // recalculated after a change.
            if (param.ProductParameter.Activateds != null && param.ProductParameter.Activateds.Count > 0)
            {
                return true;
            }
            if (param.ProductParameter.Affecteds != null && param.ProductParameter.Affecteds.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if a scene number is available in the installation.
        /// </summary>
        /// <param name="inst">Installation.</param>
        /// <param name="sn">Scene number.</param>
        /// <param name="forScene">Optional scene to exclude from the list of scenes that are tested. For example, the current scene.</param>
        /// <returns>True, if the scene number is already used. False, otherwise.</returns>
        public static bool IsSceneNumberUsed(Installation inst, int sn, Scene forScene = null)
        {
            foreach (Scene sc in inst.GetScenes())
            {
                bool carryOut = false;
                // With no scene to exclude, every scene is compared. Otherwise the scene with the
                // same Id is skipped so it does not count against itself.
                if (forScene == null)
                {
                    carryOut = true;
                }
                else
                {
                    carryOut = (forScene.Id != sc.Id);
                }
                if (carryOut)
                {
                    if (sc.Number == sn)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal override bool CheckHasValidSensor(Scene sc)
        {
            foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
                if (GetSensorSceneParameter(func) != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Checks if all sensors (touch sensors normally) has the same scene number.
        /// </summary>
        /// <param name="inst">Installation.</param>
        /// <returns>Scenes with sensors that has a different scene number.</returns>
        public static IReadOnlyDictionary<Scene,IReadOnlyCollection<IFunction>> CheckCompatibleSceneNumber(Installation inst)
        {
            Dictionary<Scene, IReadOnlyCollection<IFunction>> errorsByScene = new Dictionary<Scene, IReadOnlyCollection<IFunction>>();
            foreach (Scene sc in inst.GetScenes())
            {
                foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
                {
                    if (!IsValidFunctionSceneNumber(func, sc.Number))
                    {
                        errorsByScene.TryGetValue(sc, out IReadOnlyCollection<IFunction> existing);
                        // The list is created on the first invalid function of a scene and then
                        // filled in place through the dictionary entry.
                        if (!(existing is List<IFunction> funcs))
                        {
                            funcs = new List<IFunction>();
                            errorsByScene[sc] = funcs;
                        }
                        funcs.Add(func);
                    }
                }
            }

            return errorsByScene;
        }

        /// <summary>
        /// Checks if an actuator is in more scenes that its maximum value of channels.
        /// </summary>
        /// <param name="inst">The installation in which the scenes are.</param>
        /// <returns>All already set actuators that exceeded the number of possible scene slots.</returns>
        public static IReadOnlyCollection<IFunction> CheckUsedSceneSlots(Installation inst)
        {
            // Each function is checked once, even when it belongs to several scenes.
            return inst.GetScenes().SelectMany(sc => sc.Link.GetFunctions(FunctionType.Bus)).Distinct().Where(func => HasTooFewSceneSlots(func, false)).ToList();
        }

        public static bool HasTooFewSceneSlots(IFunction actuator, bool beforeAdding = true)
        {
            BusFunction func = SceneDesigner.GetSceneBusFunction(actuator);
            if (func != null)
            {
                if (HasSceneManagement(func))
                {
                    int nb_slots = GetNbSceneSlots(func);
                    int currentScenesNumber = 0;

                    IReadOnlyCollection<Scene> scenes = actuator.Device.Installation.GetScenes();
                    // When the installation has fewer scenes than slots, the limit cannot be
                    // exceeded, so the count is skipped.
                    if (scenes.Count >= nb_slots)
                    {
                        foreach (Scene sc in scenes)
                        {
                            if (sc.Link.HasFunction(actuator))
                            {
                                currentScenesNumber += 1;

                                if (beforeAdding)
                                {
                                    // Before adding, reaching the slot count already means no
                                    // room. With 4 slots, a 4th existing scene returns true.
                                    if (currentScenesNumber < nb_slots) continue;
                                    return true;
                                }
                                else
                                {
                                    // After adding, only more scenes than slots is an error. With
                                    // 4 slots, a 5th scene returns true.
                                    if (currentScenesNumber > nb_slots) return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        public static int GetNbSceneSlots(BusFunction actuator)
        {
            return actuator.Channel.Type.SceneSlots;
        }

        /// <summary>
        /// Checks if each scene has a unique number.
        /// </summary>
        /// <param name="inst">Installation containing the scenes.</param>
        /// <returns>For each pb, a tuple made of the two scenes with the same number.</returns>
        public static IReadOnlyCollection<Tuple<Scene, Scene>> CheckUniqueSceneNumbers(Installation inst)
        {
            List<Tuple<Scene, Scene>> errors = new List<Tuple<Scene, Scene>>();
            IReadOnlyCollection<Scene> scenes = inst.GetScenes();
            // Each pair is compared once. Three scenes with the same number give three tuples.
            for (int num1 = 0; num1 <= scenes.Count - 1; num1++)
            {
                Scene sc1 = scenes.ElementAt(num1);
                for (int num2 = num1 + 1; num2 <= scenes.Count - 1; num2++)
                {
                    Scene sc2 = scenes.ElementAt(num2);
                    if (sc1.Number == sc2.Number)
                    {
                        errors.Add(new Tuple<Scene, Scene>(sc1, sc2));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Checks if each actuator in the scenes has a unique number within this scene.
        /// </summary>
        /// <param name="inst">Installation containing the scenes.</param>
        /// <returns>Actuators in scenes that have a number that is not unique within this scene.</returns>
        public static IReadOnlyCollection<IFunction> CheckActuatorsInScenesWithDifferentNumbers(Installation inst)
        {
            List<IFunction> handled = new List<IFunction>();
            Dictionary<int, Dictionary<string, IFunction>> data = new Dictionary<int, Dictionary<string, IFunction>>();

            foreach (Scene sc in inst.GetScenes())
            {
                Dictionary<string, IFunction> funcsInScene;
                if (data.ContainsKey(sc.Number))
                {
                    funcsInScene = data[sc.Number];
                }
                else
                {
                    funcsInScene = new Dictionary<string, IFunction>();
                    data[sc.Number] = funcsInScene;
                }

                foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
                {
                    BusFunction bus = SceneDesigner.GetSceneBusFunction(func);
                    if (bus != null)
                    {
                        if (HasSceneManagement(bus))
                        {
                            // Scenes are grouped by number. A function that appears twice under
                            // the same number is reported once for each repeat.
                            if (funcsInScene.ContainsKey(func.InstKey))
                            {
                                handled.Add(func);
                            }
                            else
                            {
                                funcsInScene.Add(func.InstKey, func);
                            }
                        }
                    }
                }
            }
            return handled;
        }

        public static IReadOnlyCollection<IFunction> CheckSensorsInScenesWithSameNumber(Installation inst)
        {
            List<IFunction> handled = new List<IFunction>();

            foreach (Scene sc in inst.GetScenes())
            {
                foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
                {
                    // Each sensor is reported at most once, even if it appears in several scenes.
                    if (!handled.Contains(func))
                    {
                        if (IsSensorInSceneWithDifferentNumber(func, sc.Number))
                        {
                            handled.Add(func);
                        }
                    }
                }
            }
            return handled;
        }

        public static bool IsSensorInSceneWithDifferentNumber(IFunction sensor, int sn)
        {
            // Only real scene inputs are checked. A sensor with no scene-number parameter may
            // appear under any number.
            if (IsSceneInput(sensor))
            {
                foreach (Scene sc in sensor.Device.Installation.GetScenes())
                {
                    if (sc.Number != sn)
                    {
                        foreach (IFunction func in sc.Link.GetFunctions(FunctionType.Bus))
                        {
                            if (func.Equals(sensor))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
