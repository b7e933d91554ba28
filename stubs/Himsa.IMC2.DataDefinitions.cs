// Stand-in for the IMC2 data definitions that the fitting host ships; no registry here serves them.
namespace Himsa.IMC2.DataDefinitions
{
    public enum IMC2RetParam { IMC2_COMMAND_NOT_SUPPORTED }

    public enum IMCErrorType { General, Timeout }

    public enum TSide { Left, Right }

    public class CouplerCodes { }

    public class MeasurementConditions
    {
        public TSide Side;
    }

    public class MeasurementPoint
    {
        public double Frequency;
        public double Value;
    }
}
