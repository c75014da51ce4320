namespace BIMserverAPI
{
    /// <summary>
    /// Answer of a BIMserverAPIWrapper call: its outcome and, on TRUE, the requested text (a path,
    /// a file name or user data); otherwise a message for the user.
    /// </summary>
    public class BIMserverAPIResponse
    {
        public BIMserverAPIResponseType type;
        public string responseText;
    }
}
