// Stand-in for Windows.Storage and Windows.ApplicationModel: real files and folders. The installed
// folder (ms-appx:///) is the folder the program runs from; ms-appdata:///local/, /temp/ and
// /roaming/ are three folders of this user, made on first use. '\' in paths becomes '/' before
// the file system is touched.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private static readonly Package current = new Package();

        public static Package Current
        {
            get { return current; }
        }

        public Windows.Storage.StorageFolder InstalledLocation
        {
            get { return new Windows.Storage.StorageFolder(AppContext.BaseDirectory.TrimEnd('/')); }
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3,
    }

    public interface IStorageFile
    {
    }

    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current
        {
            get { return current; }
        }

        private static string AppName
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                return entry == null ? "app" : entry.GetName().Name;
            }
        }

        private static StorageFolder MakeFolder(string root, string name)
        {
            return new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(root, AppName, name)).FullName);
        }

        public StorageFolder LocalFolder
        {
            get { return MakeFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LocalState"); }
        }

        public StorageFolder RoamingFolder
        {
            get { return MakeFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RoamingState"); }
        }

        public StorageFolder TemporaryFolder
        {
            get { return MakeFolder(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Environment.UserName), "TempState"); }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        internal static string ToLocalPath(string path)
        {
            return path.Replace('\\', '/');
        }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncInfo.Run(token =>
            {
                // A relative path is accepted here and resolved against the current directory,
                // while the Windows Runtime rejects a path that is not absolute with
                // ArgumentException; GetFileFromPathAsync below does the same.
                string local = ToLocalPath(path);
                if (!Directory.Exists(local))
                {
                    throw new FileNotFoundException("The system cannot find the path specified.", path);
                }
                return Task.FromResult(new StorageFolder(local));
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token =>
            {
                string file = System.IO.Path.Combine(Path, ToLocalPath(desiredName));
                // GenerateUniqueName also falls to OpenOrCreate, so an existing file of that name
                // is opened and kept. The Windows Runtime would create a file under a new, unique
                // name instead.
                FileMode mode = FileMode.OpenOrCreate;
                if (options == CreationCollisionOption.ReplaceExisting)
                {
                    mode = FileMode.Create;
                }
                else if (options == CreationCollisionOption.FailIfExists)
                {
                    mode = FileMode.CreateNew;
                }
                new FileStream(file, mode, FileAccess.Write).Dispose();
                return Task.FromResult(new StorageFile(file));
            });
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(token =>
            {
                string local = StorageFolder.ToLocalPath(path);
                if (!File.Exists(local))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                }
                return Task.FromResult(new StorageFile(local));
            });
        }

        /// <summary>
        /// ms-appx:///name is a file of the installed folder, ms-appdata:///local|temp|roaming/name
        /// one of the user's folders.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            string root;
            string rest = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            if (string.Compare(uri.Scheme, "ms-appx", StringComparison.OrdinalIgnoreCase) == 0)
            {
                root = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            }
            else if (string.Compare(uri.Scheme, "ms-appdata", StringComparison.OrdinalIgnoreCase) == 0)
            {
                int slash = rest.IndexOf('/');
                string folder = slash == -1 ? rest : rest.Substring(0, slash);
                rest = slash == -1 ? "" : rest.Substring(slash + 1);
                if (string.Compare(folder, "local", StringComparison.OrdinalIgnoreCase) == 0)
                    root = ApplicationData.Current.LocalFolder.Path;
                else if (string.Compare(folder, "temp", StringComparison.OrdinalIgnoreCase) == 0)
                    root = ApplicationData.Current.TemporaryFolder.Path;
                else if (string.Compare(folder, "roaming", StringComparison.OrdinalIgnoreCase) == 0)
                    root = ApplicationData.Current.RoamingFolder.Path;
                else
                    throw new ArgumentException("Value does not fall within the expected range.", "uri");
            }
            else
            {
                throw new ArgumentException("Value does not fall within the expected range.", "uri");
            }
            return GetFileFromPathAsync(System.IO.Path.Combine(root, rest));
        }
    }

    public static class FileIO
    {
        /// <summary>
        /// Only a StorageFile made by this stub works in these methods, because each one casts the
        /// IStorageFile it is given.
        /// </summary>
        public static IAsyncOperation<IBuffer> ReadBufferAsync(IStorageFile file)
        {
            return AsyncInfo.Run(async token =>
                (IBuffer)new ByteBuffer(await File.ReadAllBytesAsync(((StorageFile)file).Path, token)));
        }

        public static IAsyncAction AppendTextAsync(IStorageFile file, string contents, Windows.Storage.Streams.UnicodeEncoding encoding)
        {
            // The encoding argument is ignored; the text is always appended as UTF-8 without a
            // byte-order mark.
            return AsyncInfo.Run(token => File.AppendAllTextAsync(((StorageFile)file).Path, contents, new UTF8Encoding(false), token));
        }

        public static IAsyncAction WriteBytesAsync(IStorageFile file, byte[] buffer)
        {
            return AsyncInfo.Run(token => File.WriteAllBytesAsync(((StorageFile)file).Path, buffer, token));
        }
    }
}
