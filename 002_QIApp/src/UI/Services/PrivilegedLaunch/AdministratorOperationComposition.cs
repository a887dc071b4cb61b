using Microsoft.Extensions.DependencyInjection;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>Registers the host that this client adopted during an elevated launch as its privileged operations.</summary>
public static class AdministratorOperationComposition
{
    public static IServiceCollection AddAdoptedPrivilegedOperationClient(IServiceCollection services, PrivilegedOperationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        services.AddSingleton<IPrivilegedOperationClient>(client);
        services.AddSingleton<IPrivilegedHostHandoffClient>(new PrivilegedHostHandoffClient(client));
        return services;
    }
}
