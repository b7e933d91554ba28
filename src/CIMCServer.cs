using System;
using System.Collections.Generic;
using System.Threading;
using Dgs.Imc.ServerWrapper;
using Himsa.IMC2.DataDefinitions;
using System.Runtime.InteropServices;
using ModuleAPI;
using Timer = System.Timers.Timer;

internal partial class CIMCServer : IImcControlServer, IDisposable
{
    public virtual event Action Heartbeat;
    public virtual event Action<IEnumerable<MeasurementPoint>, MeasurementConditions, string> NewCurveReady;
    public virtual event Action<string> MeasurementEnded;
    public virtual event Action<IMCErrorType, string> ErrorOccurred;
    public virtual event Action<TSide, string> TubeCalibrationEnded;
    public virtual event Action PrepareSystemEnded;
    public virtual event Action<string> InSituCalibrationEnded;
    public CTimer m_HeartBeatTimer;
    protected ImcServerWrapper m_ServerWrapper;
    protected unsafe CRemIMCif* m_Ctrl;
    protected unsafe CRemIMCif.CSink* m_CtrlSink;
    protected bool m_Opened;
    protected bool m_OpenFit;
    protected int m_OpenFitMode;
    protected int m_activeSide;
    protected ShowMode m_activeShowMode;
        
    public unsafe CIMCServer()
    {
        this.m_ServerWrapper = null;
        this.m_Ctrl = null;
        this.m_CtrlSink = null;
        this.m_Opened = false;
        this.m_OpenFit = false;
        this.m_OpenFitMode = 0;
        this.m_activeSide = 0;
        this.m_activeShowMode = ShowMode.ShowModelessDialog;
    }

    /// <summary>
    /// Stops the server
    /// </summary>
    private void StopServer()
    {
        this.Destroy();

    }

    public unsafe CRemIMCif* GetCtrl()
    {
        return this.m_Ctrl;
    }

    /// <summary>
    /// Checks if new IMC instance was created
    /// </summary>
    /// <returns></returns>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsCreated()
    {
        // True once a native control exists, even if it is not yet open.
        return this.m_Ctrl != null;
    }

    /// <summary>
    /// Checks if we are connected to the IMC server
    /// </summary>
    /// <returns>Is connected to IMC instance status</returns>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsOpened()
    {
        // Without a native control there is nothing to wait for, so this returns false at once.
        if (this.m_Ctrl == null)
        {
            return false;
        }
        if (this.m_Opened)
        {
            return true;
        }

        // Polls every 20 ms for up to 5000 ms (about 250 checks). m_Opened must be set from
        // another thread, or this blocks the caller for the full five seconds and returns false.
        int t = 0;
        do
        {
            Thread.Sleep(20);
            t += 20;
        }
        while ((!m_Opened) && (t < 5000));
        // Keeps this instance reachable until the wait ends, while native state is still being
        // read.
        System.GC.KeepAlive(this);
        return this.m_Opened;
    }

    /// <summary>
    /// Returns not supported by default; subclasses override this to support the command.
    /// </summary>
    public virtual IMC2RetParam GetCouplerCodes(ref CouplerCodes codes)
    {
        return IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED;
    }

    public virtual IMC2RetParam CustomCommand(ref object data)
    {
        return IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED;
    }

    public virtual void UnhandledByWrapperCommand(int commandId, int info, ref object data, ref int result)
    {
        // The status goes back through result, not a return value.
        result = (int)IMC2RetParam.IMC2_COMMAND_NOT_SUPPORTED;
    }

    protected virtual void raise_Heartbeat()
    {
        // Copying the delegate first means an unsubscribe between the null check and the call
        // cannot cause a NullReferenceException.
        Action heartbeat = Heartbeat;
        if (heartbeat != null)
        {
            heartbeat();
        }
    }

    protected virtual void raise_NewCurveReady(IEnumerable<MeasurementPoint> Points, MeasurementConditions Conditions, string Name)
    {
        Action<IEnumerable<MeasurementPoint>, MeasurementConditions, string> newCurveReady = NewCurveReady;
        if (newCurveReady != null)
        {
            newCurveReady(Points, Conditions, Name);
        }
    }

    protected virtual void raise_MeasurementEnded(string Text)
    {
        Action<string> measurementEnded = MeasurementEnded;
        if (measurementEnded != null)
        {
            measurementEnded(Text);
        }
    }

    protected virtual void raise_TubeCalibrationEnded(TSide Side, string Text)
    {
        Action<TSide, string> tubeCalibrationEnded = TubeCalibrationEnded;
        if (tubeCalibrationEnded != null)
        {
            tubeCalibrationEnded(Side, Text);
        }
    }

    protected virtual void raise_PrepareSystemEnded()
    {
        Action prepareSystemEnded = PrepareSystemEnded;
        if (prepareSystemEnded != null)
        {
            prepareSystemEnded();
        }
    }

    protected virtual void raise_InSituCalibrationEnded(string Text)
    {
        Action<string> inSituCalibrationEnded = InSituCalibrationEnded;
        if (inSituCalibrationEnded != null)
        {
            inSituCalibrationEnded(Text);
        }
    }

    /// <summary>
    /// Carries the owning server so the static timer handlers can reach it. Those handlers cast
    /// Sender to CTimer, so they may only be attached to CTimer instances.
    /// </summary>
    public class CTimer : Timer
    {
        public CIMCServer m_Server;
    }

    /// <summary>
    /// Handler for the heartbeat timer
    /// </summary>
    /// <param name="Sender">Timer instance</param>
    /// <param name="E">Timer arguments</param>
    public static void HeartbeatTimerHandle(object Sender, System.Timers.ElapsedEventArgs E)
    {
        ((CTimer)Sender).m_Server.OnHeartbeatTimer();
    }

    /// <summary>
    /// Handler for the timer after system prepare start event. If IMC failed to send the callback before 
    /// timer elapsed, we will terminate system preparation with an error.
    /// </summary>
    /// <param name="Sender">timer instance</param>
    /// <param name="E">timer arguments</param>
    public static void SystemPreparedTimerHandle(object Sender, System.Timers.ElapsedEventArgs E)
    {
        CTimer timer = (CTimer)Sender;
        timer.m_Server.OnSystemPreparedTimer(timer);
    }

    /// <summary>
    /// Server start sequence
    /// </summary>
    protected void PreStart()
    {

    }

    /// <summary>
    /// Server shut down sequence
    /// </summary>
    protected void OnStop()
    {
        System.GC.Collect();
    }

    /// <summary>
    /// Process error from the sink event handler
    /// </summary>
    /// <param name="Error">Error code</param>
    /// <param name="Text">Error text</param>
    protected unsafe void ProcessError(IMCErrorType Error, char* Text)
    {
        // A null pointer or an empty native string reaches handlers as null rather than as a
        // string.
        raise_ErrorOccurred(Error, (Text != null && *Text != '\0') ? new string(Text) : null);
    }



    /// <summary>
    /// Convert data from the IMC data structure to the common C# data structure
    /// </summary>
    /// <param name="Data">Data pointer</param>
    /// <returns>List of measured points</returns>
    protected unsafe IEnumerable<MeasurementPoint> ConvertData(ArrayArray* Data)
    {
        // The point count is the byte distance between two native pointers divided by 24; for example,
        // a distance of 72 gives 3 points. These offsets must match the native layout or the count
        // is garbage.
        byte* Points = *(byte**)((byte*)Data + 188) + 188;
        int Count = (int)(*(byte**)(Points + sizeof(byte*)) - *(byte**)Points) / 24;

        // Callers get null, not an empty sequence, both when there are no points and when
        // ConvertArrays fails.
        if (Count == 0)
        {
            System.GC.KeepAlive(this);
            return null;
        }
        MeasurementPoint[] Result = new MeasurementPoint[Count];
        tagMModuleData* Arrays = Module1.ps(Data);
        tagMModuleData* Measured = Module1.pt(Data);
        if (!ConvertArrays(Measured, Arrays, Result))
        {
            System.GC.KeepAlive(this);
            return null;
        }
        System.GC.KeepAlive(this);
        return Result;
    }

    /// <summary>
    /// Destructor implementation
    /// </summary>
    /// <param name="Disposing">whether do actual destruction</param>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing)
    {
        // Only a true argument stops the server; false does nothing.
        if (Disposing)
        {
            StopServer();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Cleanup has already run, so finalization is skipped.
        GC.SuppressFinalize(this);
    }
}
