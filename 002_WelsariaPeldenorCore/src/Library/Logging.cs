using NLog;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// This class holds logger instances for all Library logging. 
    /// </summary>
    internal static class Logging
    {
        #region LibraryActivity
        /// <summary>
        /// Gets the logger used for general activity in the Library.
        /// </summary>
        public static Logger LibraryActivity
        {
            get { return libraryActivityLogger; }
        } 
        /// <summary>
        /// A single logger named "Library.Activity" is created once and shared, so logging rules
        /// must target that name.
        /// </summary>
        private static Logger libraryActivityLogger = LogManager.GetLogger("Library.Activity");

        #endregion
    }
}
