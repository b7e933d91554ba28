// Stand-in for the fitting host's server wrapper; no registry here serves it. This project calls
// neither type, so neither has members.
namespace Dgs.Imc.ServerWrapper
{
    public interface IImcControlServer { }

    public class ImcServerWrapper { }
}
