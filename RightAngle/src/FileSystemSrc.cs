/*
 * Program source over a local folder: the constructor's type picks the profile or program folder,
 * files are listed, opened, saved and deleted there directly, and check-out, check-in and setup
 * calls do nothing or succeed at once.
 */
namespace RightAngle
{
    public class FileSystemSrc : IProgramSrc
    {
        public enum EPgmType { Profile, Program }

        private readonly EPgmType mType;

        public FileSystemSrc(EPgmType type) => mType = type;

        /// <summary>
        /// The extension argument is passed as the search pattern; Folder is read on every call, so
        /// it follows the current RALib folder settings.
        /// </summary>
        public IEnumerable<string> Enumerate(string extension) => Directory.EnumerateFiles(Folder, extension);
        public IEnumerable<string> EnumerateSetups() => null!;

        public IEnumerable<string> Sort(IEnumerable<string> files, ESortBy sort)
        {
            switch (sort) {
               case ESortBy.AtoZ:
                  // Name sorts compare file names without extension through CybeleticOrder.It;
                  // date sorts use last write time; any other sort value returns the input order.
                  files = files.OrderBy(a => Path.GetFileNameWithoutExtension(a), CybeleticOrder.It);
                  break;
               case ESortBy.ZtoA:
                  files = files.OrderByDescending(a => Path.GetFileNameWithoutExtension(a), CybeleticOrder.It);
                  break;
               case ESortBy.Newest:
                  files = files.OrderByDescending(a => File.GetLastWriteTime(a));
                  break;
               case ESortBy.Oldest:
                  files = files.OrderBy(a => File.GetLastWriteTime(a));
                  break;
            }
            return files;
        }
        public IEnumerable<string> Search(string searchString) => Array.Empty<string>();
        /// <summary>
        /// A missing file gives null instead of an exception.
        /// </summary>
        public Stream? Open(string pathOrUrl) => File.Exists(pathOrUrl) ? File.OpenRead(pathOrUrl) : null;

        public void SaveFX(Flux.API.Part part, string pathOrUrl, Flux.API.ESaveFX flags) => part.SaveFX(pathOrUrl, flags);

        public bool Checkout(string fileName, ECheckoutReason reason) => true;

        public void Checkin(string fileName) { }

        public void Delete(string pathOrUrl) => File.Delete(pathOrUrl);

        public void Init() { if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder); }
        public string GetPartName(string pathOrUrl) => Path.GetFileNameWithoutExtension(pathOrUrl);
        public void ReportProgress(string pathOrUrl, int done, int damaged) { }
        public void SyncConfig() { }
        public void SetCurrentSetup(string solution) { }
        public void OptimizeSetups(bool yes, IEnumerable<string> urls) { }
        string Folder => mType == EPgmType.Profile ? RALib.ProfileFolder : RALib.ProgramFolder;
    }
}
