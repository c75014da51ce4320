/*
 * Enumerates four outcomes: true, false, blocked resource, or error.
 */
namespace BIMserverAPI
{
    public enum BIMserverAPIResponseType
    {
        TRUE,
        FALSE,
        BLOCKED_RESOURCE,
        ERROR
    }
}
