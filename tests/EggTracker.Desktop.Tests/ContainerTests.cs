using EggTracker.Desktop.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace EggTracker.Desktop.Tests;

public sealed class ContainerTests
{
    [Fact]
    public void ContainerResolvesEveryRegisteredServiceWithNullOptions()
    {
        ServiceCollection services = new();
        services.AddEggTrackerDesktopInfrastructure();
        using ServiceProvider provider = services.BuildServiceProvider();

        foreach (ServiceDescriptor descriptor in services.Where(descriptor => !descriptor.ServiceType.ContainsGenericParameters))
        {
            Assert.NotNull(provider.GetService(descriptor.ServiceType));
        }
    }
}
