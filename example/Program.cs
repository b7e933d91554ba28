// Plays the fitting host's part: starts the server, has the stand-in module measure one curve, stops it.
using System;
using System.Threading;
using Himsa.IMC2.DataDefinitions;

CIMCServer server = new CIMCServer();
ManualResetEventSlim beat = new ManualResetEventSlim();
// Points can be null, so the handler prints a marker instead of iterating.
server.NewCurveReady += (Points, Conditions, Name) =>
{
    Console.WriteLine("Curve " + Name + ", side " + Conditions.Side + (Points == null ? ", points: null" : ":"));
    if (Points != null)
    {
        foreach (MeasurementPoint point in Points)
        {
            Console.WriteLine("  " + point.Frequency + " Hz: " + point.Value);
        }
    }
};
server.Heartbeat += () =>
{
    Console.WriteLine("Heartbeat");
    beat.Set();
};
server.Create();
Console.WriteLine("IsCreated: " + server.IsCreated() + ", IsOpened: " + server.IsOpened());
unsafe
{
    // Measure lays the curve out on its own stack and reports it synchronously, so the curve
    // prints before this call returns.
    server.GetCtrl()->Measure("REUR", TSide.Left, new double[] { 500, 1000, 2000 }, new double[] { 4.5, 12, 18.25 });
}
CouplerCodes codes = null;
Console.WriteLine("GetCouplerCodes: " + server.GetCouplerCodes(ref codes));
// Create started a heartbeat timer with a 1000 ms interval; this gives it up to 5 seconds to tick
// before Dispose.
beat.Wait(5000);
server.Dispose();
Console.WriteLine("IsCreated: " + server.IsCreated());
