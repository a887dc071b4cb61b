using Microsoft.Extensions.DependencyInjection;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>Registers the client's privileged operations.</summary>
public static class AdministratorOperationComposition
{
    /// <summary>Without an adopted host, the elevated host is started when an operation first needs it.</summary>
    public static IServiceCollection AddOnDemandPrivilegedOperationClient(IServiceCollection services) =>
        Add(services, new OnDemandPrivilegedOperationClient(PrivilegedOperationClient.StartElevatedHostAsync));

    /// <summary>Registers an on-demand client holding the host that this client adopted during an elevated launch; it replaces the one without.</summary>
    public static IServiceCollection AddAdoptedPrivilegedOperationClient(IServiceCollection services, PrivilegedOperationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        var holder = new OnDemandPrivilegedOperationClient(PrivilegedOperationClient.StartElevatedHostAsync);
        holder.Adopt(client);
        return Add(services, holder);
    }

    private static IServiceCollection Add(IServiceCollection services, OnDemandPrivilegedOperationClient client)
    {
        services.AddSingleton(client);
        services.AddSingleton<IPrivilegedOperationClient>(client);
        services.AddSingleton<IPrivilegedHostHandoffClient>(new PrivilegedHostHandoffClient(client));
        return services;
    }
}
