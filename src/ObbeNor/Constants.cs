namespace ObbeNor
{
    public class Constants
    {
        /// <summary>
        /// The program's name.
        /// </summary>
        public static string InstallationProgramName
        {
            get { return "linkbox-tool"; }
        }
    }
}
