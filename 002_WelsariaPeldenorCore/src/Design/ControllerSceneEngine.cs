/*
 * Stores a controller scene's configuration object in the scene's Configuration text and reads it
 * back. The text holds the object's assembly-qualified type name on the first line, followed by
 * its XML serialization. The parsed object is cached in a field: writing sets the cache, and
 * reading fills it on first use. The static helpers sort scene functions by the widget groups
 * selected for scene supervision. Inputs carry a simulation widget type, and outputs have such
 * groups but none of them is a simulation.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    public class ControllerSceneEngine : SceneEngine
    {
        #region Fields

        /// <summary>
        /// GetConfiguration parses only while this is null, so once it is set, changes to
        /// Scene.Configuration made without SetConfiguration are not seen.
        /// </summary>
        private ControllerSceneConfiguration m_configCache;

        #endregion

        #region Constructor

        internal ControllerSceneEngine(Model.Scene scene) : base(scene)
        {
        }

        #endregion

        #region Methods

        public void SetConfiguration(ControllerSceneConfiguration config)
        {
            using (StringWriter sw = new StringWriter())
            {
                // Writing the concrete type name first lets GetConfiguration build an
                // XmlSerializer for the actual subclass rather than the base type.
                sw.WriteLine(config.GetType().AssemblyQualifiedName);
                XmlSerializer serializer = new XmlSerializer(config.GetType());
                serializer.Serialize(sw, config);
                Scene.Configuration = sw.ToString();
            }
            Scene.Save();
            // The cache is assigned only after Save returns, so if saving throws, the cache keeps
            // its earlier value.
            m_configCache = config;
        }

        public ControllerSceneConfiguration GetConfiguration()
        {
            if (m_configCache == null &&
                Scene.Configuration != null)
            {
                using (StringReader sr = new StringReader(Scene.Configuration))
                {
                    string typeName = sr.ReadLine();
                    // Passing true makes an unresolvable type name throw instead of returning
                    // null.
                    System.Type objType = System.Type.GetType(typeName, true);
                    XmlSerializer serializer = new XmlSerializer(objType);
                    // The as cast yields null when the stored object is not a
                    // ControllerSceneConfiguration; the cache then stays null and the text is
                    // parsed again on the next call.
                    m_configCache = serializer.Deserialize(sr) as ControllerSceneConfiguration;
                }
            }

            return m_configCache;
        }

        internal override void RemovingMember(IFunction func)
        {
        }

        internal override void PowerDeviceDisconnected(PowerDevice pow)
        {
        }

        internal override bool CheckHasValidSensor(Model.Scene sc)
        {
            // A scene is valid when at least one function of its link is a scene input.
            return sc.Link.GetFunctions(FunctionType.Unknown).Any(f => IsSceneInput(f));
        }

        public static bool IsSceneInput(IFunction func)
        {
            BusFunction busFunc = SceneDesigner.GetSceneBusFunction(func);
            if (busFunc != null)
            {
                return busFunc.GetSelectedWidgetGroups(SupervisionType.Scene, true).Any(swg => swg.WidgetType.IsSimulation);
            }
            return false;
        }

        public static bool IsSceneOutput(IFunction func)
        {
            BusFunction busFunc = SceneDesigner.GetSceneBusFunction(func);
            if (busFunc != null)
            {
                var swg = busFunc.GetSelectedWidgetGroups(SupervisionType.Scene, true);
                // A function whose scene groups include any simulation type counts as an input,
                // never as an output.
                return swg.Any() &&
                       !swg.Any(w => w.WidgetType.IsSimulation);
            }
            return false;
        }

        public override bool IsValidSceneFunction(IFunction func)
        {
            BusFunction busFunc = SceneDesigner.GetSceneBusFunction(func);
            if (busFunc == null)
            {
                // Functions with no scene bus function are accepted without further checks.
                return true;
            }
            return busFunc.GetSelectedWidgetGroups(SupervisionType.Scene, true).Any();
        }
        #endregion
    }
}
