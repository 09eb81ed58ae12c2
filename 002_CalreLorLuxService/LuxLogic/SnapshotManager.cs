using Device.Interfaces;

namespace CalreLor.LuxLogic.Files.Interfaces
{
    public interface ISnapshotManager
    {
    }
}

namespace CalreLor.LuxLogic.Files
{
    public class SnapshotManager : Interfaces.ISnapshotManager
    {
    }
}
