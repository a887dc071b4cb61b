using System.Security.Principal;

namespace QI.PrivilegedOperations;

/// <summary>Accounts as Task Scheduler reports them.</summary>
public static class TaskSchedulerAccount
{
    /// <summary>Task Scheduler may give an account name back for the SID it was given: this gives the SID again.</summary>
    public static string? ToSid(string? account)
    {
        try
        {
            return string.IsNullOrEmpty(account) || account.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                ? account
                : new NTAccount(account).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return account;
        }
    }
}
