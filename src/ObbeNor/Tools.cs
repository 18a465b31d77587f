namespace ObbeNor
{
    public static class Tools
    {
        /// <summary>
        /// Set once an error has been logged.
        /// </summary>
        public static bool IsError;
    }

    public static class Localization
    {
        /// <summary>
        /// No translations ship, so the text is returned as it is.
        /// </summary>
        public static string Translate(string text)
        {
            return text;
        }
    }
}
