namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Base of the programs that drive smart objects. A bot's AI lives in its own app domain and
    /// reaches its object through a proxy.
    /// </summary>
    public abstract class AIBase : GameMarshalByRefObject
    {
        private ObjectBase _obj;

        internal ObjectBase Obj
        {
            get { return _obj; }
            set { _obj = value; }
        }

        internal NavigationBase NavigationBase
        {
            get { return ((SmartObjectBase)_obj).NavigationBase; }
        }

        /// <summary>
        /// Runs once before the game starts, e.g. to subscribe to events.
        /// </summary>
        protected internal virtual void Init()
        {
        }

        /// <summary>
        /// Runs on the AI thread once the game starts; the AI ends when this returns.
        /// </summary>
        protected internal abstract void Run();
    }
}
