namespace cer_component.utils
{
    public static class PrivacyStatement
    {
        /// <summary>
        /// The privacy statement's address in the language of the locale.
        /// </summary>
        public static string Url(string localeId)
        {
            return $"https://errorreport.example/privacyStatement.jsp?language={localeId}";
        }
    }
}
