/*
 * Covers the client side of owned-task setup. OwnedTaskReconciliation.Apply runs the limited
 * configuration first and calls the elevated one only when the limited run reports
 * RequiresAdministrator and elevation is allowed. ElevatedAutomaticUpdateTaskConfigurator forwards
 * the choices to a privileged host through an IPrivilegedOperationClient. A recording fake client
 * captures the request so that its operation name, lifetime and JSON payload can be checked.
 */
using System.Text.Json;
using QI.App.UI.Services;
using QI.PrivilegedOperations;
using Xunit;
using static QuickInstaller.Tests.OwnedTasks.OwnedTaskConfigurationPolicyTests;

namespace QuickInstaller.Tests.OwnedTasks;

public sealed class OwnedTaskReconciliationTests
{
    private static readonly OwnedTaskConfigurationReadback Readback =
        new(OwnedTaskReadback.Absent(OwnedTaskKind.AutoStart), OwnedTaskReadback.Absent(OwnedTaskKind.DailyUpdates));

    /// <summary>
    /// Cancelled is used because no limited outcome maps to it, so getting it back proves the
    /// elevated delegate's result was returned.
    /// </summary>
    private static readonly PrivilegedExecutionResult Elevated = new(PrivilegedExecutionOutcome.Cancelled);

    /// <summary>
    /// Healthy maps to Completed. RequiresAdministrator without permission maps to Failed, and so
    /// does Unhealthy. Only RequiresAdministrator with permission reaches the elevated delegate.
    /// </summary>
    [Theory]
    [InlineData(OwnedTaskConfigurationOutcome.Healthy, true, PrivilegedExecutionOutcome.Completed, false)]
    [InlineData(OwnedTaskConfigurationOutcome.RequiresAdministrator, true, PrivilegedExecutionOutcome.Cancelled, true)]
    [InlineData(OwnedTaskConfigurationOutcome.RequiresAdministrator, false, PrivilegedExecutionOutcome.Failed, false)]
    [InlineData(OwnedTaskConfigurationOutcome.Unhealthy, true, PrivilegedExecutionOutcome.Failed, false)]
    public void The_elevated_configuration_runs_only_when_the_users_own_needs_an_administrator(
        OwnedTaskConfigurationOutcome limited, bool allowElevation, PrivilegedExecutionOutcome expected, bool elevatedExpected)
    {
        var elevated = false;

        var result = OwnedTaskReconciliation.Apply(
            allowElevation,
            () => new OwnedTaskConfigurationResult(limited, Readback),
            () =>
            {
                elevated = true;
                return Elevated;
            });

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(elevatedExpected, elevated);
        // When no elevation ran, the limited configuration result is carried on the returned
        // result.
        if (!elevatedExpected)
            Assert.Equal(limited, result.OwnedTaskConfigurationResult!.Outcome);
    }

    /// <summary>
    /// Answers every request with the given result and records the last request and whether it was
    /// disposed.
    /// </summary>
    private sealed class RecordingClient(PrivilegedExecutionResult result) : IPrivilegedOperationClient
    {
        public PrivilegedOperationRequest? Request;
        public bool Disposed;

        public Task<PrivilegedOperationResponse> SendAsync(PrivilegedOperationRequest request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new PrivilegedOperationResponse(result));
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    [Fact]
    public void The_elevated_configurator_sends_the_choices_to_the_hosts_ConfigureOwnedTasks_and_keeps_a_given_client_open()
    {
        var hostResult = new PrivilegedExecutionResult(
            PrivilegedExecutionOutcome.Completed, 0,
            OwnedTaskConfigurationResult: new OwnedTaskConfigurationResult(OwnedTaskConfigurationOutcome.Healthy, Readback));
        var client = new RecordingClient(hostResult);
        var choices = Choices(OwnedTaskDesiredState.Enabled, OwnedTaskDesiredState.Absent);

        var result = new ElevatedAutomaticUpdateTaskConfigurator(client)
            .ConfigureOwnedTasks(choices, PrivilegedHostLifetime.RetainForCurrentOperation);

        Assert.Same(hostResult, result);
        Assert.Equal("ConfigureOwnedTasks", client.Request!.Operation);
        Assert.Equal(PrivilegedHostLifetime.RetainForCurrentOperation, client.Request.Lifetime);
        // The payload is JSON that must deserialize back to choices equal to the ones sent.
        Assert.Equal(choices, client.Request.Payload.Deserialize<OwnedTaskConfigurationChoices>());
        // A client passed in by the caller stays open, so the configurator must not dispose it.
        Assert.False(client.Disposed);
    }
}
