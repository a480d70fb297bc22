/*
 * Loads assets (meshes, bitmaps, textures and sounds) by name. A file of that name in the user's
 * graphics or sound directory is used first, and a resource embedded in the executable is the
 * fallback, found through the name GetResourceNameForFile derives. A texture built from an
 * embedded bitmap is first written to the user cache directory and then loaded from there. That
 * cached file is rewritten whenever it is older than the executable's last write time. An asset
 * that cannot be found is logged through Tracer and raised as a GameEngineException.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.DirectX.Direct3D;
using D3D = Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine
{
	public static class ResourceLoader
	{
        /// <summary>
        /// default(DateTime) means the executable's write time has not been read yet.
        /// </summary>
        private static DateTime _assemblyFileLastWriteTime;
        internal static DateTime AssemblyFileLastWriteTime
        {
            get
            {
                // The file is queried on the first call only and the value is reused afterwards.
                // It serves as the age of every embedded asset, both for GetMeshLastWriteTime and
                // for cache checks.
                if (_assemblyFileLastWriteTime == default(DateTime))
                {
                    _assemblyFileLastWriteTime =
                        new FileInfo(Application.ExecutablePath).LastWriteTime;
                }
                return _assemblyFileLastWriteTime;
            }
        }

        /// <summary>
        /// User .x files are listed by file name with their extension, and embedded byte-array
        /// resources are listed by resource name without one. A resource is skipped when a user
        /// file already maps to the same name, ignoring case. For example, a user file "Big Tank.x"
        /// maps to "Big_Tank", so a resource named "big_tank" is not listed a second time.
        /// </summary>
        public static string[] GetWorldObjectNames()
        {
            List<string> worldObjectNames = new List<string>();

            // If the user directory is missing, only embedded resources are listed.
            if (Directory.Exists(Game.UserGraphicsDir))
            {
                string[] fileNames = 
				    Directory.GetFiles(Game.UserGraphicsDir, "*.x");
                foreach (string fileName in fileNames)
                {
                    worldObjectNames.Add(Path.GetFileName(fileName));
                }
            }

            // This asks for the invariant-culture set, creating it if it has not been loaded, and
            // does not fall back to parent cultures.
            ResourceSet resourceSet =
                GraphicsResources.ResourceManager.GetResourceSet(
                CultureInfo.InvariantCulture, true, false);
            foreach (DictionaryEntry entry in resourceSet)
            {
                string name = (string)entry.Key;
                // Only byte-array entries are listed, which is the form LoadMesh reads embedded
                // meshes in; entries of any other type are skipped.
                if (entry.Value.GetType() == typeof(byte[]))
                {
                    string existingName = worldObjectNames.Find(
                        delegate(string nameToFind) 
                        {
                            return GetResourceNameForFile(nameToFind).Equals(
                                name, StringComparison.InvariantCultureIgnoreCase);
                        });
                    if (existingName == null)
                    {
                        worldObjectNames.Add(name);
                    }
                }
            }

            return worldObjectNames.ToArray();
        }

        /// <summary>
        /// A user mesh file reports its own write time, and an embedded mesh reports the
        /// executable's write time, so callers always get a comparable date.
        /// </summary>
        public static DateTime GetMeshLastWriteTime(string meshName)
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(Game.UserGraphicsDir, meshName));
            if (fileInfo.Exists)
            {
                return fileInfo.LastWriteTime;
            }
            else
            {
                return AssemblyFileLastWriteTime;
            }
        }

        /// <summary>
        /// The user graphics directory is checked before the embedded resources. If neither has the
        /// bitmap, the error is logged and a GameEngineException is thrown.
        /// </summary>
        internal static Bitmap LoadBitmap(string imageName)
        {
            Bitmap bitmap = null;

            if (Directory.Exists(Game.UserGraphicsDir))
            {
                string fileName = Path.Combine(Game.UserGraphicsDir, imageName);
                if (File.Exists(fileName))
                {
                    bitmap = (Bitmap)Image.FromFile(fileName);
                }
            }

            if (bitmap == null)
            {
                // A missing resource name makes GetObject return null, which leads to the error
                // below.
                bitmap = (Bitmap)GraphicsResources.ResourceManager.GetObject(
                    GetResourceNameForFile(imageName));
            }

            if (bitmap == null)
            {
                string message =
                    String.Format("Can't find bitmap {0}.", imageName);
                Tracer.WriteError(message);
                throw new GameEngineException(message);
            }

            return bitmap;
        }

        /// <summary>
        /// Same lookup order as LoadBitmap. materials starts as null and is filled by whichever
        /// Mesh loader succeeds. The flags ask for 32-bit indices, a system-memory copy and
        /// software vertex processing.
        /// </summary>
        internal static Mesh LoadMesh(D3D.Device device, string meshName,
            out ExtendedMaterial[] materials)
        {
            Mesh mesh = null;
            materials = null;

            if (Directory.Exists(Game.UserGraphicsDir))
            {
                string fileName = Path.Combine(Game.UserGraphicsDir, meshName);
                if (File.Exists(fileName))
                {
                    mesh = Mesh.FromFile(
                        fileName, MeshFlags.Use32Bit | MeshFlags.SystemMemory | MeshFlags.SoftwareProcessing,
                        device, out materials);
                }
            }

            if (mesh == null)
            {
                // Embedded meshes are stored as raw byte arrays and are parsed through a
                // MemoryStream.
                byte[] meshData = (byte[])
                    GraphicsResources.ResourceManager.GetObject(
                        GetResourceNameForFile(meshName));
                if (meshData != null)
                {
                    MemoryStream memoryStream = new MemoryStream(meshData);
                    mesh = Mesh.FromStream(
                        memoryStream, MeshFlags.Use32Bit | MeshFlags.SystemMemory | MeshFlags.SoftwareProcessing,
                        device, out materials);
                }
            }

            if (mesh == null)
            {
                string message =
                    String.Format("Can't find mesh data for {0}.", meshName);
                Tracer.WriteError(message);
                throw new GameEngineException(message);
            }

            return mesh;
        }

        /// <summary>
        /// The directory's existence is not checked separately, because File.Exists simply returns
        /// false when the directory is missing. Embedded sounds are read as a MemoryStream
        /// resource.
        /// </summary>
        internal static SecondaryBuffer LoadSound(Microsoft.DirectX.DirectSound.Device device, string soundName,
            BufferDescription bufferDesc)
        {
            SecondaryBuffer secondaryBuffer = null;

            string fileName = Path.Combine(Game.UserSoundDir, soundName);
            if (File.Exists(fileName))
            {
                secondaryBuffer = new SecondaryBuffer(
                    fileName, bufferDesc, device);
            }
            else
            {
                MemoryStream memoryStream = (MemoryStream)
                    SoundResources.ResourceManager.GetObject(
                        GetResourceNameForFile(soundName));
                if (memoryStream != null)
                {
                    secondaryBuffer = new SecondaryBuffer(
                        memoryStream, bufferDesc, device);
                }
            }

            if (secondaryBuffer == null)
            {
                string message =
                    String.Format("Can't find sound data for {0}.", soundName);
                Tracer.WriteError(message);
                throw new GameEngineException(message);
            }
            else
            {
                return secondaryBuffer;
            }
        }

        /// <summary>
        /// A null or empty name is rejected at once. Otherwise a user file is loaded directly, and
        /// in every other case the texture comes from the file in the cache directory.
        /// </summary>
        internal static Texture LoadTexture(D3D.Device device, string textureName,
            Bitmap bitmap, Color transparentColor)
        {
            if (String.IsNullOrEmpty(textureName))
            {
                throw new ArgumentException(
                    "Argument cannot be null or an empty string.", "textureName");
            }

            Texture texture = null;

            if (Directory.Exists(Game.UserGraphicsDir))
            {
                string fileName = Path.Combine(Game.UserGraphicsDir, textureName);
                if (File.Exists(fileName))
                {
                    texture = LoadTextureFromFile(device, fileName, transparentColor);
                }
            }

            if (texture == null)
            {
                string fileName = Path.Combine(Game.UserCacheDir, textureName);
                // The cache file is rebuilt when it is missing or when its write time is earlier
                // than the executable's. For example, if the executable has been replaced since
                // the texture was cached, the cached file is older and gets written again.
                if (!File.Exists(fileName) ||
                    new FileInfo(fileName).LastWriteTime.CompareTo(AssemblyFileLastWriteTime) < 0)
                {
                    // A bitmap passed by the caller is used in place of the embedded one. It is
                    // only needed when the cache has to be rewritten.
                    if (bitmap == null)
                    {
                        object objectData = GraphicsResources.ResourceManager.GetObject(
                            GetResourceNameForFile(textureName));
                        bitmap = objectData as Bitmap;
                        if (bitmap == null)
                        {
                            string message =
                                String.Format("Can't find bitmap data for texture '{0}'.",
                                textureName);
                            Tracer.WriteError(message);
                            throw new GameEngineException(message);
                        }
                    }

                    // Later calls can then skip this step until the executable becomes newer than
                    // the cached file.
                    bitmap.Save(fileName);
                }

                // The texture is loaded from the cache path whether or not the file was just
                // rewritten.
                texture = LoadTextureFromFile(device, fileName, transparentColor);
            }

            return texture;
        }

        private static Texture LoadTextureFromFile(D3D.Device device, string file, 
            Color transparentColor)
        {
            // Width and height of 0 take the image's own size, and 1 gives a single mip level in
            // the managed pool with no filtering. Pixels matching transparentColor become fully
            // transparent through the color key.
            return TextureLoader.FromFile(device, file, 
                0, 0, 1, Usage.None, Format.Unknown, Pool.Managed,
                Filter.None, Filter.None, transparentColor.ToArgb());
        }

        private static Texture LoadTextureFromStream(D3D.Device device, Stream stream,
            Color transparentColor)
        {
            return TextureLoader.FromStream(device, stream,
                0, 0, 1, Usage.None, Format.Unknown, Pool.Managed,
                Filter.None, Filter.None, Color.Magenta.ToArgb());
        }

        /// <summary>
        /// The directory and extension are removed and spaces become underscores, so "Big Tank.x"
        /// gives "Big_Tank".
        /// </summary>
        private static string GetResourceNameForFile(string file)
        {
            return Path.GetFileNameWithoutExtension(file).Replace(' ', '_');
        }
	}
}
