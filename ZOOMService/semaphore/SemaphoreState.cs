using System.Security.AccessControl;
using System.Security.Principal;

namespace ZOOMService.semaphore
{
    /// <summary>
    /// Invalid comes first, so a default-initialized state is Invalid.
    /// </summary>
    public enum SemaphoreState
    {
        Invalid,
        Unowned,  // either I don't own a semaphore yet, or it has been released
        Owned     // I hold the semaphore, and no-one else holds it
    }
}
