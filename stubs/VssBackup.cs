// Stand-in for VssSample.VssBackup, which wraps the Windows Volume Shadow Copy service: no snapshot is
// made, and the snapshot path of a file is the file itself.
namespace VssSample
{
    public class VssBackup
    {
        public void Setup(string volume)
        {
        }

        public string GetSnapshotPath(string file)
        {
            return file;
        }
    }
}
