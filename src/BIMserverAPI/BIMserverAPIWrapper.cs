namespace BIMserverAPI
{
    /// <summary>
    /// Stand-in for the wrapper over the BIMserver.center platform's desktop API, a program the
    /// user installs apart from Lanravio and that is not here. It reports the API as not
    /// installed; the setters keep nothing and every other call answers ERROR.
    /// </summary>
    public static class BIMserverAPIWrapper
    {
        private const string NotInstalled = "Error - API not found";

        private static BIMserverAPIResponse Error()
        {
            return new BIMserverAPIResponse { type = BIMserverAPIResponseType.ERROR, responseText = NotInstalled };
        }

        public static bool isApiInstalled() { return false; }

        public static void setLanguage(BIMserverAPILanguage language) { }

        public static void setDatabasePath(string path) { }

        public static void setLoginPath(string path) { }

        public static BIMserverAPIResponse createDatabase() { return Error(); }

        public static BIMserverAPIResponse isLogged() { return Error(); }

        public static BIMserverAPIResponse loginForm() { return Error(); }

        public static BIMserverAPIResponse selectCurrentProject() { return Error(); }

        public static BIMserverAPIResponse getAbsoluteCurrentProjectPath() { return Error(); }

        public static BIMserverAPIResponse selectIfcFileFromCurrectProject() { return Error(); }

        public static BIMserverAPIResponse getLoggedUserName() { return Error(); }

        public static BIMserverAPIResponse getLoggedUserEmail() { return Error(); }

        public static BIMserverAPIResponse getLoggedUserImage() { return Error(); }
    }
}
