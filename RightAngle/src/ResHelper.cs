/*
 * Finds UI resources either in a plain folder or inside a zip archive, both behind IResLocator,
 * and loads theme-aware images from them. ResUtils chooses the locator once: a directory on
 * developer machines, otherwise the RightAngle.wad file. GetImage resolves a path for the colour
 * theme, falls back to shared and Dark folders, decodes a frozen bitmap and caches it by path. A
 * missing resource rethrows, and other failures yield a transparent placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RightAngle
{
    public class FileResource : IResLocator
    {
        public FileResource(string baseDir)
        {
            mBaseDir = baseDir;
        }


        public Stream Open(string name)
        {
            var filePath = Path.Combine(mBaseDir, name);
            // A missing file raises ResourceNotFoundException with the name and base folder. The
            // caller owns the returned stream.
            if (File.Exists(filePath) == false)
                throw new ResourceNotFoundException(name, mBaseDir);
            return File.OpenRead(filePath);
        }


        public bool Exists(string name)
        {
            var filePath = Path.Combine(mBaseDir, name);
            return File.Exists(filePath);
        }


        readonly string mBaseDir;
    }


    public sealed class ZipResource : IResLocator, IDisposable
    {
        public ZipResource(string zipFileName)
        {
            mZipFile = zipFileName;
        }


        public Stream Open(string name)
        {
            // Zip entry names use forward slashes, so "Res\Img\a.png" is looked up as
            // "Res/Img/a.png".
            var entryName = name.Replace("\\", "/");
            var s = Archive.Open(entryName);
            // A null result is treated as a missing entry.
            if (s == null)
                throw new ResourceNotFoundException(name, mZipFile);
            return s;
        }


        public bool Exists(string name)
        {
            name = name.Replace("\\", "/");
            var entry = Archive.OpenArchiveEntry(name);
            return entry != null;
        }


        public void Dispose()
        {
            // The archive is dropped after disposal, so a later Open or Exists reopens the file
            // through Archive.
            if (mArchive != null)
            {
                mArchive.Dispose();
                mArchive = null;
            }
        }


        ZipArchive Archive
        {
            // The zip file is opened on first use and stays open until Dispose.
            get { return mArchive ?? (mArchive = new ZipArchive(File.OpenRead(mZipFile))); }
        }

        ZipArchive mArchive;
        readonly string mZipFile;
    }


    public class ResUtils
    {
        public static bool Exists(string filename)
        {
            var name = GetResPath(filename);
            return ResProvider.Exists(name);
        }


        public static BitmapSource GetImage(string filename)
        {
            try
            {
                // The shared image folder is the default, and names are lowercased for lookup.
                string path = Path.Combine(@"Res\Img", filename.ToLower());

                string myPath;
                switch (UILib.Theme)
                {
                case EColorTheme.Dark: myPath = @"Res/UI/Dark/Img"; break;
                case EColorTheme.Light: myPath = @"Res/UI/Light/Img"; break;
                case EColorTheme.LORMETOR: myPath = @"Res/UI/LORMETOR/Img"; break;
                default: myPath = @"Res\Img"; break;
                }

                var newPath = Path.Combine(myPath, filename.ToLower());
                // The theme's own folder is used only when it holds the file.
                if (ResProvider.Exists(newPath))
                {
                    path = newPath;
                }

                // Outside the Light theme, an image missing from the shared folder falls back to
                // the Dark set. For example, a LORMETOR image found in neither place is taken from
                // Dark/Img.
                if (UILib.Theme != EColorTheme.Light)
                {
                    if (ResProvider.Exists(path) == false)
                    {
                        path = Path.Combine(@"Res/UI/Dark/Img", filename.ToLower());
                    }
                }

                // The cache is keyed by the resolved path, ignoring case, so each image is decoded
                // once.
                if (sImages.TryGetValue(path, out var bmp) == false)
                {
                    var img = new BitmapImage();
                    // All bytes are copied into memory, so the bitmap no longer needs the resource
                    // stream once it is loaded. Freezing lets the bitmap be shared across threads.
                    var ms = new MemoryStream(ResProvider.Open(path).ReadAllBytes());
                    img.BeginInit();
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                    sImages[path] = img;
                    bmp = img;
                }
                return bmp;
            }
            catch (ResourceNotFoundException)
            {
                // A missing resource reaches the caller. Any other error prints the stack trace
                // and returns the placeholder.
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                return Empty;
            }
        }


        /// <summary>
        /// Lazily created transparent placeholder image.
        /// </summary>
        static BitmapSource Empty
        {
            get
            {
                if (sEmpty == null)
                {
                    var basePalette = new List<Color> { Colors.Transparent };
                    // A 2x2 image at one bit per pixel whose palette holds only transparent, so
                    // the zero bytes make every pixel transparent.
                    sEmpty = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Indexed1, new BitmapPalette(basePalette), new byte[4], 1);
                }
                return sEmpty;
            }
        }
        static BitmapSource sEmpty;


        /// <summary>
        /// Creates the lock and the case-insensitive image cache before any member is used.
        /// </summary>
        static ResUtils()
        {
            sLockObj = new object();
            sImages = new Dictionary<string, BitmapSource>(StringComparer.InvariantCultureIgnoreCase);
        }


        static string GetResPath(string fileName)
        {
            return Path.Combine("Res", fileName);
        }


        public static Stream OpenRead(string filename)
        {
            // Opening through OpenRead is serialised on sLockObj.
            lock (sLockObj)
            {
                return ResProvider.Open(GetResPath(filename));
            }
        }


        static IResLocator ResProvider
        {
            get
            {
                if (sResProvider == null)
                {
                    string baseDir = null;
                    // on a developer machine we read resources from the folder directly
                    if (RA.DeveloperMC)
                        baseDir = Environment.GetEnvironmentVariable("RazorWAD") ?? @"I:/RightAngle";

                    sResProvider = baseDir != null
                                   ? new FileResource(baseDir) as IResLocator
                                   : new ZipResource(RA.GetLocalFile("RightAngle.wad"));
                }
                return sResProvider;
            }
        }
        static IResLocator sResProvider = null;
        static readonly object sLockObj;
        static readonly Dictionary<string, BitmapSource> sImages;
    }
}
