// Runs the stand-in server by itself (see StubServer.cs): it writes its CA to a PEM file, prints
// the two lines that point a process at it, then serves until stopped, printing each telemetry
// event that it receives.
using PrileRo.Stubs;

using var stub = new StubServer(Path.Combine(AppContext.BaseDirectory, "data"));
var pem = Path.Combine(Path.GetTempPath(), "prilero-stub-ca.pem");
File.WriteAllText(pem, stub.CaPem);
stub.TelemetryReceived += body => Console.WriteLine("telemetry " + body);
Console.WriteLine("HTTPS_PROXY=http://127.0.0.1:" + stub.Port);
Console.WriteLine("SSL_CERT_FILE=" + pem);
await Task.Delay(Timeout.Infinite);
