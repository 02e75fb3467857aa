[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace DalvaRa.Bridge.Tests;

/// <summary>
/// One headless bridge for a test class. Every bridge of this user shares one job log, so the
/// tests run one at a time and clear the log where they count jobs.
/// </summary>
public sealed class BridgeFixture : IAsyncLifetime
{
    public BridgeProcess Bridge { get; private set; } = null!;

    public async ValueTask InitializeAsync() => Bridge = await BridgeProcess.StartHeadlessAsync();

    public ValueTask DisposeAsync()
    {
        Bridge.Dispose();
        return ValueTask.CompletedTask;
    }
}
