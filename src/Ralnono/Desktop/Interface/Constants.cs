namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// Constants
    /// </summary>
    public static class Constants
    {
        #region Constants

        /// <summary>
        /// The namespace URL
        /// </summary>
        public const string NamespaceUrl = "http://companyweb/integration/10/accesscontrol";

        #endregion Constants
    } // class Constants
} // namespace Ralnono.Desktop.Interface
