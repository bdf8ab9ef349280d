using JaldaTec.Contracts;

namespace JaldaTec.Tests;

/// <summary>Plain module context for tests: platform "Test", a settable document kind, services from a table.</summary>
public sealed class TestModuleContext : IModuleContext, IDocumentEnvironmentContext
{
    public Dictionary<Type, object> ServiceTable { get; } = new();
    public string Platform { get; set; } = "Test";
    public object? Application { get; set; }
    public object? ActiveModel { get; set; }
    public IServiceProvider? Services => this;
    public ModuleDocumentScope ActiveDocument { get; set; } = ModuleDocumentScope.Model;

    /// <summary>
    /// The table wins. Otherwise the context answers for any type it implements itself, and null
    /// for the rest.
    /// </summary>
    public object? GetService(Type serviceType) =>
        ServiceTable.TryGetValue(serviceType, out var service) ? service : serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose() { }
}
