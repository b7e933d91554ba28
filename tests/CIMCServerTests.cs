using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Himsa.IMC2.DataDefinitions;
using ModuleAPI;
using Xunit;

public unsafe class CIMCServerTests
{
    [Fact]
    public void CreateOpensAndDisposeDestroys()
    {
        CIMCServer server = new CIMCServer();
        Assert.False(server.IsCreated());
        Assert.False(server.IsOpened());
        server.Create();
        Assert.True(server.IsCreated());
        Assert.True(server.IsOpened());
        server.Dispose();
        Assert.False(server.IsCreated());
        // A second Dispose is expected not to throw; Destroy null-checks the control, sink and
        // timers and clears each after freeing it.
        server.Dispose();
    }

    [Fact]
    public void HeartbeatTicks()
    {
        CIMCServer server = new CIMCServer();
        ManualResetEventSlim beat = new ManualResetEventSlim();
        server.Heartbeat += beat.Set;
        server.Create();
        // The heartbeat interval is 1000 ms, so a five-second wait leaves room for the first tick.
        Assert.True(beat.Wait(5000));
        server.Dispose();
    }

    [Fact]
    public void MeasuredCurvesArriveConverted()
    {
        CIMCServer server = new CIMCServer();
        List<(MeasurementPoint[], TSide, string)> curves = new List<(MeasurementPoint[], TSide, string)>();
        server.NewCurveReady += (Points, Conditions, Name) => curves.Add((Points == null ? null : Points.ToArray(), Conditions.Side, Name));
        server.Create();
        // Frequency i pairs with value i, giving 500:1, 1000:2 and 2000:3.
        server.GetCtrl()->Measure("REUR", TSide.Right, new double[] { 500, 1000, 2000 }, new double[] { 1, 2, 3 });
        // An empty curve is expected to arrive with null Points, not an empty array.
        server.GetCtrl()->Measure("Empty", TSide.Left, new double[0], new double[0]);
        // Two frequencies against three values: the counts differ, and the test expects null
        // Points rather than a partial curve.
        server.GetCtrl()->Measure("Short", TSide.Left, new double[] { 500, 1000 }, new double[] { 1, 2, 3 });
        // Disposing before the assertions is fine because every Measure call raised its event
        // before returning.
        server.Dispose();
        Assert.Equal(new[] { "500:1", "1000:2", "2000:3" }, curves[0].Item1.Select(p => p.Frequency + ":" + p.Value));
        Assert.Equal((TSide.Right, "REUR"), (curves[0].Item2, curves[0].Item3));
        Assert.Null(curves[1].Item1);
        Assert.Null(curves[2].Item1);
    }

    [Fact]
    public void ReportsRaiseTheirEvents()
    {
        CIMCServer server = new CIMCServer();
        // The interface members are explicit implementations, so this cast is what lets the test
        // act as the module.
        CRemIMCif.IEvents module = server;
        List<string> raised = new List<string>();
        server.MeasurementEnded += Text => raised.Add("measured " + Text);
        server.TubeCalibrationEnded += (Side, Text) => raised.Add(Side + " tube " + Text);
        server.InSituCalibrationEnded += Text => raised.Add("in situ " + Text);
        server.PrepareSystemEnded += () => raised.Add("prepared");
        server.ErrorOccurred += (Error, Text) => raised.Add(Error + " " + (Text == null ? "null" : Text));
        // Fixing both strings gives char pointers like the native text the module passes.
        fixed (char* text = "ok", empty = "")
        {
            module.MeasurementEnded(text);
            module.TubeCalibrationEnded(TSide.Left, text);
            module.InSituCalibrationEnded(text);
            module.PrepareSystemEnded();
            module.Error(IMCErrorType.General, text);
            // Empty native text is expected to reach ErrorOccurred as null.
            module.Error(IMCErrorType.General, empty);
        }
        Assert.Equal(new[] { "measured ok", "Left tube ok", "in situ ok", "prepared", "General ok", "General null" }, raised);
    }

    [Fact]
    public void SystemPreparationEndsOrTimesOut()
    {
        CIMCServer server = new CIMCServer();
        CRemIMCif.IEvents module = server;
        List<string> raised = new List<string>();
        server.PrepareSystemEnded += () => raised.Add("prepared");
        server.ErrorOccurred += (Error, Text) => raised.Add(Error.ToString());
        module.PrepareSystemStarted();
        // Calling the elapsed handler directly simulates the 30-second timeout without waiting; a
        // Timeout error and a cleared field are expected.
        CIMCServer.SystemPreparedTimerHandle(server.m_SystemPreparedTimer, null);
        Assert.Equal(new[] { "Timeout" }, raised);
        Assert.Null(server.m_SystemPreparedTimer);
        module.PrepareSystemStarted();
        // PrepareSystemEnded disposes the pending timer before raising, so no timeout follows.
        module.PrepareSystemEnded();
        Assert.Equal(new[] { "Timeout", "prepared" }, raised);
        Assert.Null(server.m_SystemPreparedTimer);
    }

    [Fact]
    public void UnsupportedCommandsSaySo()
    {
        CIMCServer server = new CIMCServer();
        CouplerCodes codes = null;
        object data = null;
        int result = -1;
        // The server was never created, so these answers must come without a native control.
        Assert.Equal(IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED, server.GetCouplerCodes(ref codes));
        Assert.Equal(IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED, server.CustomCommand(ref data));
        server.UnhandledByWrapperCommand(1, 0, ref data, ref result);
        // result started at -1, so this shows the call wrote the not-supported code into it.
        Assert.Equal((int)IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED, result);
    }
}
