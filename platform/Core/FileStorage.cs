using System;
using System.IO;
using TrackIt.Utility.Common;

namespace TrackIt.Core.FileStorage
{
    public class FileContent
    {
        public FileContent(byte[] rawBytes)
        {
            RawBytes = rawBytes;
        }

        public byte[] RawBytes { get; private set; }
    }

    public static class FileStoragePath
    {
        /// <summary>
        /// Where an entity's saved file lies in its repository: ENTITYID/NAME.
        /// </summary>
        public static string GetFileStoragePath(int entityId, string name)
        {
            return Path.Combine(entityId.ToString(), name);
        }
    }

    public static class FileStorageFactory
    {
        public static FileStorage GetInstance(object credentials)
        {
            return new FileStorage(SettingsUtility.GetPath("TrackIt.FileStorageRoot"));
        }
    }

    /// <summary>
    /// Files kept in repositories, each a folder under the storage root; locations are relative
    /// paths inside the repository.
    /// </summary>
    public class FileStorage : IDisposable
    {
        private readonly string _root;

        public FileStorage(string root)
        {
            _root = root;
        }

        public void Create(FileContent content, string repository, string location)
        {
            var path = GetPath(repository, location);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content.RawBytes);
        }

        public FileContent Get(string repository, string location)
        {
            return new FileContent(File.ReadAllBytes(GetPath(repository, location)));
        }

        /// <summary>
        /// Deletes a file, or a folder with all it holds. A missing one is no error.
        /// </summary>
        public void Delete(string repository, string location)
        {
            var path = GetPath(repository, location);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Copies a file into a folder of the same repository, replacing a file of that name.
        /// </summary>
        public void Copy(string repository, string sourceLocation, string destinationFolder)
        {
            var folder = GetPath(repository, destinationFolder);
            Directory.CreateDirectory(folder);
            File.Copy(GetPath(repository, sourceLocation), Path.Combine(folder, Path.GetFileName(sourceLocation)), true);
        }

        private string GetPath(string repository, string location)
        {
            return Path.Combine(_root, repository, location);
        }

        public void Dispose()
        {
        }
    }
}
