/*
 * Enumerates the five language options offered in the BIMserverAPI namespace.
 */
namespace BIMserverAPI
{
    public enum BIMserverAPILanguage
    {
        SPANISH,
        ENGLISH,
        FRENCH,
        ITALIAN,
        DEUSTCH
    }
}
