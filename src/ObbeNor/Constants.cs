namespace ObbeNor
{
    public class Constants
    {
        /// <summary>
        /// Property returns a new string per read; the same literal every time.
        /// </summary>
        public static string InstallationProgramName
        {
            get { return "linkbox-tool"; }
        }
    }
}
