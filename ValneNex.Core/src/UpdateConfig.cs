namespace ValneNex.Core
{
    /// <summary>
    /// Allows you to set up update config settings
    /// </summary>
    public class UpdateConfig
    {
        /// <summary>
        /// The path where the update files will reside (this can be a file path or a URL)
        /// </summary>
        public string UpdatePath { get; set; }

        /// <summary>
        /// Determines whether the UpdatePath is a url
        /// </summary>
        public bool PathIsUrl
        {
            get
            {
                return UpdatePath.StartsWith("http://") || UpdatePath.StartsWith("https://");
            }
        }

        /// <summary>
        /// The main path of the application
        /// </summary>
        public string ApplicationPath { get; set; }
    }
}
