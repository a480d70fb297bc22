using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;

using Peldenor.Bots.AI;
using Peldenor.Core.Runtime.Serialization;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Settings for initalizing a game of bots.
    /// </summary>
    [Serializable]
    public class GameSetup
    {
        string _name = string.Empty;
        /// <summary>
        /// Gets/sets the name of this game setup.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        string _desc = string.Empty;
        /// <summary>
        /// Gets/sets the description of this game setup.
        /// </summary>
        public string Desc
        {
            get { return _desc; }
            set { _desc = value; }
        }

        BotStartPosition _botStartPosition;
        /// <summary>
        /// Gets/sets the strategy to use when placing bots in their starting
        /// positions.
        /// </summary>
        public BotStartPosition BotStartPosition
        {
            get { return _botStartPosition; }
            set { _botStartPosition = value; }
        }

        WorldLayoutBase _worldLayout;
        internal WorldLayoutBase WorldLayout
        {
            get
            {
                // Built on first read: an embedded resource named by WorldLayoutName wins, then a
                // user world file, then the Woods resource. The result is cached until Reset
                // clears it.
                if (_worldLayout == null)
                {
                    byte[] worldBytes = null;
                    if (_worldLayoutName != null)
                    {
                        worldBytes = (byte[])WorldResources.ResourceManager.GetObject(_worldLayoutName);
                        // If there were no world bytes with this name, check if it's a user world.
                        if (worldBytes == null)
                        {
                            try
                            {
                                // A user world is read from "<UserWorldsDir>/<name>.world"; for
                                // example "Arena2" resolves to "Arena2.world" in that folder.
                                _worldLayout = _serializer.Deserialize<CustomWorldLayout>(Path.Combine(Game.UserWorldsDir, _worldLayoutName + ".world"));
                            }
                                // This may happen when deserializing an old type.
                            catch (Exception ex)
                            {
                                Tracer.WriteWarning("Failed to deserialize world layout {0} (type may be old/incompatible version): {1}", _worldLayoutName, ex);
                                // Clearing the name makes the getter report "Woods", which matches
                                // the layout about to be loaded below, so a later save names the
                                // world actually used.
                                _worldLayoutName = null;
                            }
                        }
                    }
                    // Still null when the name was null, named an embedded resource, or the user
                    // file failed; worldBytes is non-null only in the embedded case.
                    if (_worldLayout == null)
                    {
                        if (worldBytes == null)
                            worldBytes = WorldResources.Woods;
                        string layout = System.Text.Encoding.UTF8.GetString(worldBytes);
                        _worldLayout = _serializer.DeserializeFromString<CustomWorldLayout>(layout);
                    }
                }
                return _worldLayout;
            }
        }

        string _worldLayoutName;
        public string WorldLayoutName
        {
            get
            {
                // An empty name counts as unset, and the default is written back so later reads
                // and serialization see "Woods".
                if (String.IsNullOrEmpty(_worldLayoutName))
                    _worldLayoutName = "Woods";
                return _worldLayoutName;
            }
            set { _worldLayoutName = value; }
        }

        Peldenor.Core.Runtime.Serialization.XmlFileSerializer _serializer = new Peldenor.Core.Runtime.Serialization.XmlFileSerializer();

        List<BotBase> _bots;
        /// <summary>
        /// Clients should reference this only when it is already serialized (not
        /// big deal because java clients would generally never use this class.
        /// The <see cref="Game"/> class uses this, so technically you can pass in objects for
        /// testing/whatever.
        /// </summary>
        internal List<BotBase> Bots
        {
            get
            {
                // Bots are built from BotInfos only once; each later read returns the same list
                // until Reset or the setter drops it.
                if (_bots == null && _botInfos != null)
                {
                    _bots = new List<BotBase>(_botInfos.Count);
                    foreach (BotInfo botInfo in _botInfos)
                    {
                        try
                        {
                            // One failing bot does not abort the loop: it is replaced by a
                            // StandardBot at the origin, so the list keeps one entry per BotInfo.
                            _bots.Add(botInfo.CreateInstance());
                        }
                            // This may happen when deserializing an old type.
                        catch (Exception ex)
                        {
                            Tracer.WriteWarning("Failed to deserialize instance of bot {0} of type {1} (serialized type may be old/incompatible version): {2}", botInfo.CreationInfo != null ? botInfo.CreationInfo.Name : "<unknown name>", botInfo.CreationInfo != null && botInfo.CreationInfo.TypeInfo != null ? botInfo.CreationInfo.TypeInfo.TypeFullName : "<unknown type>", ex);
                            // Dropping the infos makes the BotInfos getter rebuild them from the
                            // bot list, so the substituted StandardBot is what gets saved next.
                            _botInfos = null;

                            // Create a "standard bot" for this task.
                            string botName = "Bot 1";
                            string botTeam = "Team 1";
                            // The substitute keeps the stored name and team when creation info
                            // exists; otherwise it falls back to "Bot 1" / "Team 1".
                            if (botInfo.CreationInfo != null)
                            {
                                botName = botInfo.CreationInfo.Name;
                                botTeam = botInfo.CreationInfo.TeamName;
                            }
                            _bots.Add(new StandardBot(botName, botTeam, null, Vector.Origin, 0));
                        }
                    }
                }
                return _bots;
            }
            set
            {
                // Assigning a different list invalidates the serialized form so it is regenerated
                // from the new bots; reassigning the same list keeps the infos.
                if (_bots != value)
                {
                    _bots = value;
                    _botInfos = null;
                }
            }
        }

        List<BotInfo> _botInfos;
        /// <summary>
        /// This is how we actually serialize the bots.  Clients (e.g. .py clients)
        /// should reference this class though (not BotBase), because this might
        /// prove not to be perfect... i.e. Bot base wouldn't work if Version
        /// changes.
        /// </summary>
        public List<GameSetup.BotInfo> BotInfos
        {
            get
            {
                // This is the inverse of Bots: infos are derived from live bots only when no infos
                // exist. The casts require every bot's CreationInfo and State to be the
                // BotCreationInfo and BotState types.
                if (_botInfos == null && _bots != null)
                {
                    _botInfos = new List<BotInfo>(_bots.Count);
                    foreach (BotBase bot in _bots)
                        _botInfos.Add(new BotInfo((BotCreationInfo)bot.CreationInfo, (BotState)bot.State));
                }
                return _botInfos;
            }
            set { _botInfos = value; }
        }

        /// <summary>
        /// Resets this game setup, stripping any bots/world layout generated from
        /// serialized data so they are recreated on next use.
        /// </summary>
        internal void Reset()
        {
            // Only objects that can be rebuilt are dropped. A layout with no name, or bots with no
            // infos, were passed in directly, and clearing them would lose them.
            if (_worldLayoutName != null)
                _worldLayout = null;
            if (_botInfos != null)
                _bots = null;
        }

        /// <summary>
        /// Bots is assigned last, and its setter clears any BotInfos, so bots passed here become
        /// the source for serialization.
        /// </summary>
        internal GameSetup(string name, string desc, string worldLayoutFile, BotStartPosition botStartPos, List<BotBase> bots)
        {
            this.Name = name;
            this.Desc = desc;
            this.WorldLayoutName = worldLayoutFile;
            this.BotStartPosition = botStartPos;
            this.Bots = bots;
        }

        /// <summary>
        /// Generic constructor.
        /// </summary>
        public GameSetup()
        {
        }

        /// <summary>
        /// Returns an xml string representation of the passed in instance.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        internal static string ToXml(GameSetup instance)
        {
            // The runtime type is serialized, so a subclass instance writes its own extra members;
            // FromXml, however, always reads back a plain GameSetup.
            XmlSerializer xs = new XmlSerializer(instance.GetType());
            StringWriter sw = new StringWriter();
            xs.Serialize(sw, instance);
            sw.Close();
            return sw.ToString();
        }

        /// <summary>
        /// Returns a new GameSetup instance generated from the passed in
        /// xml (which must be generated by ToXml).
        /// </summary>
        internal static GameSetup FromXml(string xml)
        {
            XmlSerializer xs = new XmlSerializer(typeof(GameSetup));
            StringReader sr = new StringReader(xml);
            GameSetup instance = (GameSetup)xs.Deserialize(sr);
            sr.Close();
            return instance;
        }

        /// <summary>
        /// Represents a newly generated bot and its current state at the point it is
        /// serialized.  Clients only need reference this class if they:
        /// 1. Serialize using this class the Python way (XmlFileSerializer does
        /// not work because Python doesn't handle the Version very well)
        /// 2. OR if they need to create a new game setup.  
        /// To create a new game setup, create a new instance of this class and add
        /// it to a game setup's BotInfos list
        /// </summary>
        [Serializable]
        public class BotInfo
        {
            BotCreationInfo _creationInfo;
            /// <summary>
            /// Type of constructor to call to create a new instance of this bot.
            /// </summary>
            public BotCreationInfo CreationInfo
            {
                get { return _creationInfo; }
                set { _creationInfo = value; }
            }

            BotState _state;
            /// <summary>
            /// State of this bot for this game (use a bot's State.InitialState
            /// if it has never been used before).
            /// </summary>
            public BotState State
            {
                get { return _state; }
                set { _state = value; }
            }

            /// <summary>
            /// Generic constructor.
            /// </summary>
            public BotInfo()
            {
            }

            /// <summary>
            /// Constructors.
            /// </summary>
            /// <param name="creationInfo"></param>
            /// <param name="state"></param>
            internal BotInfo(BotCreationInfo creationInfo, BotState state)
            {
                this.CreationInfo = creationInfo;
                this.State = state;
            }

            /// <summary>
            /// Creates a bot of this type.
            /// </summary>
            /// <returns></returns>
            internal BotBase CreateInstance()
            {
                // Throws when CreationInfo or its TypeInfo is null or the stored type cannot be
                // built; the Bots getter catches this and substitutes a default bot.
                return (BotBase)CreationInfo.TypeInfo.CreateInstance(CreationInfo, State);
            }
        }
    }
}
