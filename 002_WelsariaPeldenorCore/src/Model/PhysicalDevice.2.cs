namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	///  Represents a device or a schematic equipment
	/// </summary>
	public abstract class PhysicalDevice : IDatabaseObject
    {
        /// <summary>
        /// Identifier of the device this object represents.
        /// </summary>
        public int DeviceId { get; internal set; }


        /// <summary>
        /// Each concrete device decides how its key is built and how it is loaded, saved and
        /// deleted.
        /// </summary>
        public abstract string InstKey { get; }
        public abstract void Load(Recordset rs);
        public abstract void LoadFromKey(int deviceId);
        public abstract void Save();
        public abstract void Delete();
    }
}
