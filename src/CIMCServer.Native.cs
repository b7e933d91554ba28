using System;
using System.Runtime.InteropServices;
using Himsa.IMC2.DataDefinitions;
using ModuleAPI;

internal partial class CIMCServer : CRemIMCif.IEvents
{
    public CTimer m_SystemPreparedTimer;

    /// <summary>
    /// Creates the native control with its sink, opens it and starts the heartbeat
    /// </summary>
    public unsafe void Create()
    {
        PreStart();
        m_CtrlSink = (CRemIMCif.CSink*)NativeMemory.AllocZeroed((nuint)sizeof(CRemIMCif.CSink));
        m_CtrlSink->m_Owner = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        m_Ctrl = CRemIMCif.Create(m_CtrlSink);
        m_Ctrl->Open(m_activeShowMode);
        m_HeartBeatTimer = new CTimer { m_Server = this, Interval = 1000 };
        m_HeartBeatTimer.Elapsed += HeartbeatTimerHandle;
        m_HeartBeatTimer.Start();
    }

    /// <summary>
    /// Stops the timers, destroys the native control and frees its sink
    /// </summary>
    protected unsafe void Destroy()
    {
        DisposeTimer(ref m_HeartBeatTimer);
        DisposeTimer(ref m_SystemPreparedTimer);
        if (m_Ctrl != null)
        {
            CRemIMCif.Destroy(m_Ctrl);
            m_Ctrl = null;
        }
        if (m_CtrlSink != null)
        {
            GCHandle.FromIntPtr(m_CtrlSink->m_Owner).Free();
            NativeMemory.Free(m_CtrlSink);
            m_CtrlSink = null;
        }
        m_Opened = false;
        OnStop();
    }

    /// <summary>
    /// Disposes a timer, if there is one, and clears its field
    /// </summary>
    private static void DisposeTimer(ref CTimer Timer)
    {
        if (Timer != null)
        {
            Timer.Dispose();
            Timer = null;
        }
    }

    protected virtual void raise_ErrorOccurred(IMCErrorType Error, string Text)
    {
        Action<IMCErrorType, string> errorOccurred = ErrorOccurred;
        if (errorOccurred != null)
        {
            errorOccurred(Error, Text);
        }
    }

    /// <summary>
    /// Raises the heartbeat on each tick of the heartbeat timer
    /// </summary>
    protected void OnHeartbeatTimer()
    {
        raise_Heartbeat();
    }

    /// <summary>
    /// The module did not report the system prepared in time
    /// </summary>
    protected void OnSystemPreparedTimer(CTimer Timer)
    {
        Timer.Dispose();
        m_SystemPreparedTimer = null;
        raise_ErrorOccurred(IMCErrorType.Timeout, "System preparation timed out");
    }

    /// <summary>
    /// Pairs the frequencies of Arrays with the values of Measured into Result
    /// </summary>
    /// <returns>False when Arrays holds another number of points than Result</returns>
    protected unsafe bool ConvertArrays(tagMModuleData* Measured, tagMModuleData* Arrays, MeasurementPoint[] Result)
    {
        if (Arrays->m_Last - Arrays->m_First != Result.Length)
        {
            return false;
        }
        for (int i = 0; i < Result.Length; i++)
        {
            Result[i] = new MeasurementPoint { Frequency = Arrays->m_First[i].m_Frequency, Value = Measured->m_First[i].m_Value };
        }
        return true;
    }

    void CRemIMCif.IEvents.Opened()
    {
        m_Opened = true;
    }

    unsafe void CRemIMCif.IEvents.Error(IMCErrorType Error, char* Text)
    {
        ProcessError(Error, Text);
    }

    unsafe void CRemIMCif.IEvents.NewCurve(ArrayArray* Data, TSide Side)
    {
        raise_NewCurveReady(ConvertData(Data), new MeasurementConditions { Side = Side }, new string(Data->m_Name));
    }

    unsafe void CRemIMCif.IEvents.MeasurementEnded(char* Text)
    {
        raise_MeasurementEnded(new string(Text));
    }

    unsafe void CRemIMCif.IEvents.TubeCalibrationEnded(TSide Side, char* Text)
    {
        raise_TubeCalibrationEnded(Side, new string(Text));
    }

    /// <summary>
    /// Gives the module 30 seconds to report the system prepared
    /// </summary>
    void CRemIMCif.IEvents.PrepareSystemStarted()
    {
        m_SystemPreparedTimer = new CTimer { m_Server = this, AutoReset = false, Interval = 30000 };
        m_SystemPreparedTimer.Elapsed += SystemPreparedTimerHandle;
        m_SystemPreparedTimer.Start();
    }

    void CRemIMCif.IEvents.PrepareSystemEnded()
    {
        DisposeTimer(ref m_SystemPreparedTimer);
        raise_PrepareSystemEnded();
    }

    unsafe void CRemIMCif.IEvents.InSituCalibrationEnded(char* Text)
    {
        raise_InSituCalibrationEnded(new string(Text));
    }
}
