/*
 * Declares asynchronous account operations: reading the profile and the settings (both as
 * AccountProfile), signing in, requesting password resets and checking whether an email is
 * registered.
 */
using System.Threading.Tasks;
using ePlmgf6qlXfNBFSVFLD;

namespace Accounts
{
    interface IAccountService
    {
        Task<AccountProfile> GetProfileAsync();
        Task<AccountProfile> GetSettingsAsync();
        Task<bool> SignInAsync(string username, string password);
        Task<bool> RequestPasswordResetAsync(string email);
        Task<bool> IsEmailRegisteredAsync(string email);
    }
}
