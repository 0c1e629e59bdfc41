namespace GalreVo.Interface
{
    /// <summary>Closes the app, as the platform head does it.</summary>
    public interface ICloseApplication
    {
        /// <summary>
        /// Returns nothing, so callers cannot tell whether the app actually closed.
        /// </summary>
        void Close();
    }
}
