namespace Dravodor.JalmeZo
{
    /// <summary>
    /// Assembly version information class
    /// </summary>
    internal static class VersionAssemblyInfo
    {
        #region assembly fields
        public const string InformationalVersion = "7.2 (Release build 7.2.61.1824)";
		public const long BuildTimestamp = 	133501788501724414;	// exact time, in system ticks, when the build of this assembly happened
        #endregion
    }
}
