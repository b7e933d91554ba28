// Stand-in for the native real-ear measurement module's API, a device that these machines lack.
// Its structures keep the module's 32-bit packing, with pointers of the process's own size.
using System;
using System.Runtime.InteropServices;
using Himsa.IMC2.DataDefinitions;

namespace ModuleAPI
{
    public enum ShowMode { ShowModelessDialog }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MModulePoint
    {
        public double m_Frequency, m_Value, m_Phase;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct tagMModuleData
    {
        public fixed char m_Name[94];
        public MModulePoint* m_First, m_Last;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct ArrayArray
    {
        public fixed char m_Name[94];
        public tagMModuleData* m_Measured, m_Frequencies;
    }

    public static unsafe class Module1
    {
        public static tagMModuleData* ps(ArrayArray* Data) => Data->m_Frequencies;

        public static tagMModuleData* pt(ArrayArray* Data) => Data->m_Measured;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CRemIMCif
    {
        public CSink* m_Sink;

        public struct CSink
        {
            public IntPtr m_Owner;
        }

        public interface IEvents
        {
            void Opened();
            void Error(IMCErrorType Error, char* Text);
            void NewCurve(ArrayArray* Data, TSide Side);
            void MeasurementEnded(char* Text);
            void TubeCalibrationEnded(TSide Side, char* Text);
            void PrepareSystemStarted();
            void PrepareSystemEnded();
            void InSituCalibrationEnded(char* Text);
        }

        public static CRemIMCif* Create(CSink* Sink)
        {
            CRemIMCif* ctrl = (CRemIMCif*)NativeMemory.AllocZeroed((nuint)sizeof(CRemIMCif));
            ctrl->m_Sink = Sink;
            return ctrl;
        }

        public static void Destroy(CRemIMCif* Ctrl) => NativeMemory.Free(Ctrl);

        private IEvents Events() => (IEvents)GCHandle.FromIntPtr(m_Sink->m_Owner).Target;

        /// <summary>
        /// Opens the module; there is no dialog to show, so it reports Opened at once
        /// </summary>
        public void Open(ShowMode Mode) => Events().Opened();

        /// <summary>
        /// Takes one curve: lays it out natively on the stack and reports it for the length of the call
        /// </summary>
        public void Measure(string Name, TSide Side, double[] Frequencies, double[] Values)
        {
            MModulePoint* frequencies = stackalloc MModulePoint[Frequencies.Length];
            MModulePoint* values = stackalloc MModulePoint[Values.Length];
            for (int i = 0; i < Frequencies.Length; i++)
            {
                frequencies[i].m_Frequency = Frequencies[i];
            }
            for (int i = 0; i < Values.Length; i++)
            {
                values[i].m_Value = Values[i];
            }
            tagMModuleData measured = new tagMModuleData { m_First = values, m_Last = values + Values.Length };
            tagMModuleData arrays = new tagMModuleData { m_First = frequencies, m_Last = frequencies + Frequencies.Length };
            ArrayArray data = new ArrayArray { m_Measured = &measured, m_Frequencies = &arrays };
            Name.AsSpan(0, Math.Min(Name.Length, 93)).CopyTo(new Span<char>(data.m_Name, 94));
            Events().NewCurve(&data, Side);
        }
    }
}
