namespace GalreVo.Interface
{
    /// <summary>The app's version as the platform head knows it.</summary>
    public interface IAppInfoProvider
    {
        /// <summary>
        /// Read-only, so shared code can show the version but never set it.
        /// </summary>
        string VersionName { get; }
    }
}
