// Part of the stand-in server (see StubServer.cs): the public logo and artwork sources.
namespace PrileRo.Stubs;

public sealed partial class StubServer
{
    void AddSources() { }
}
