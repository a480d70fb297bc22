/*
 * Stores a scene's controller configuration and decides which functions count as scene inputs,
 * outputs or valid members. SetConfiguration writes the configuration's assembly-qualified type
 * name as a first line, followed by its XML form, into Scene.Configuration, saves the scene and
 * caches the object. GetConfiguration reads that text back, using the first line to choose the
 * serializer type. The input and output checks look at the Scene widget groups selected on the
 * function's scene bus function.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
    public class ControllerSceneEngine : SceneEngine
    {
        #region Private fields

        /// <summary>
        /// Null until a configuration is set or first read back, and it is then reused on every
        /// later GetConfiguration call.
        /// </summary>
        private ControllerSceneConfiguration m_configCache;

        #endregion
        #region Construction

        internal ControllerSceneEngine(Scene scene) : base(scene) 
        { 
        }

        #endregion
        #region Public properties

        public void SetConfiguration(ControllerSceneConfiguration config)
        {
            using(var strWriter = new StringWriter())
            {
                // The type name line lets GetConfiguration build a serializer for the exact
                // runtime type, which may be a subclass of ControllerSceneConfiguration.
                string typeName = config.GetType().AssemblyQualifiedName;
                strWriter.WriteLine(typeName);
                XmlSerializer serializer = new XmlSerializer(config.GetType());
                serializer.Serialize(strWriter, config);
                Scene.Configuration = strWriter.ToString();
            }
            Scene.Save();
            m_configCache = config;
        }

        public ControllerSceneConfiguration GetConfiguration()
        {
            // Reads only when nothing is cached; a null Configuration yields null.
            if(m_configCache == null && Scene.Configuration != null)
            {
                using (var strReader = new StringReader(Scene.Configuration))
                {
                    string typeName = strReader.ReadLine();
                    // Passing true makes an unresolvable type name throw instead of returning
                    // null.
                    Type type = Type.GetType(typeName, true);
                    XmlSerializer serializer = new XmlSerializer(type);
                    // If the object is not a ControllerSceneConfiguration, the cast yields null
                    // and the next call parses again.
                    m_configCache = serializer.Deserialize(strReader) as ControllerSceneConfiguration;
                }
            }
            return m_configCache;
        }

        #endregion
        #region Internal methods

        internal override void RemovingMember(IFunction func)
        {
           
        }

        internal override void PowerDeviceDisconnected(PowerDevice pow)
        {
            
        }

        internal override bool CheckHasValidSensor(Scene sc)
        {
            // A scene has a valid sensor when its link holds at least one ControllerInput function
            // that is a simulation input.
            return sc.Link.GetFunctions(FunctionType.ControllerInput).Any(f => IsSceneInput(f));
        }

        /// <summary>
        /// Checks whether the given function is a simulation input for the scene
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public static bool IsSceneInput(IFunction func)
        {
            BusFunction bunF = SceneDesigner.GetSceneBusFunction(func);
            if (bunF != null)
                return bunF.GetSelectedWidgetGroups(Core.Library.WidgetTypes.SupervisionType.Scene).Any(swg => swg.WidgetType.IsSimulation);
            return false;
        }

        /// <summary>
        /// Checks whether the given function is an output for the scene
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public static bool IsSceneOutput(IFunction func)
        {
            BusFunction bunF = SceneDesigner.GetSceneBusFunction(func);
            if(bunF != null)
            {
                var wgs = bunF.GetSelectedWidgetGroups(Core.Library.WidgetTypes.SupervisionType.Scene);
                // With groups {simulation, non-simulation} the function is an input but not an
                // output; with no groups it is neither.
                if (wgs.Any())
                    return !wgs.Any(swg => swg.WidgetType.IsSimulation);
                else
                    return false;
            }
            return false;
        }

        public override bool IsValidSceneFunction(IFunction func)
        {
            BusFunction bunF = SceneDesigner.GetSceneBusFunction(func);
            // Functions without a scene bus function are accepted; the others need at least one
            // Scene widget group.
            if (bunF == null)
                return true;
            return bunF.GetSelectedWidgetGroups(Core.Library.WidgetTypes.SupervisionType.Scene).Any();
        }

        #endregion
    }
}
