using Microsoft.Extensions.DependencyInjection;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>Registers the client's privileged operations.</summary>
public static class AdministratorOperationComposition
{
    /// <summary>Without an adopted host, the elevated host is started when an operation first needs it.</summary>
    public static IServiceCollection AddOnDemandPrivilegedOperationClient(IServiceCollection services)
    {
        var client = new OnDemandPrivilegedOperationClient(PrivilegedOperationClient.StartElevatedHostAsync);
        services.AddSingleton<IPrivilegedOperationClient>(client);
        services.AddSingleton<IPrivilegedHostHandoffClient>(new PrivilegedHostHandoffClient(client));
        return services;
    }

    /// <summary>Registers the host that this client adopted during an elevated launch; it replaces the on-demand one.</summary>
    public static IServiceCollection AddAdoptedPrivilegedOperationClient(IServiceCollection services, PrivilegedOperationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        services.AddSingleton<IPrivilegedOperationClient>(client);
        services.AddSingleton<IPrivilegedHostHandoffClient>(new PrivilegedHostHandoffClient(client));
        return services;
    }
}
