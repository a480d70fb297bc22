/*
 * Event data holding one game object, which is set in the constructor and can only be read
 * afterwards.
 */
using System;

namespace Peldenor.Bots.GameEngine
{
	public class ViewScreenEventArgs : EventArgs
	{
		private ObjectBase _obj;

		public ObjectBase Obj
		{
			get { return _obj; }
		}

		public ViewScreenEventArgs(ObjectBase obj) 
		{
			_obj = obj;
		}
	}
}
