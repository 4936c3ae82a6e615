// Stand-in for a TORRILIO storage system (not the real system): volume, host and mapping commands.
namespace XcliServer
{
    public partial class StorageSystem
    {
        private void AddVolumeCommands()
        {
        }
    }
}
