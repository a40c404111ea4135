/*
 * Declares a single yes-or-no query that reports whether access is allowed.
 */
namespace Checks {
    
    
    internal interface IAccessCheck {
        bool IsAllowed();
    }
}
