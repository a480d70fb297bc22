/*
 * Builds, caches and serves per-mesh geometry data for game objects: the loaded Direct3D mesh with
 * its materials and textures, a bounding sphere, and sets of surface and collision points found by
 * casting rays at the mesh. Load is the entry point. It returns an instance from an in-process
 * dictionary keyed by mesh file and device; failing that, it reads a binary cache file; failing
 * that, it builds a new instance and writes the file. A fresh instance runs Init and then
 * AnalyzeMesh, while a cached one only needs Init because its sphere and points come from the
 * file. Camera, weapon and selection values are computed lazily on first access from the radius,
 * center and loaded mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;
using Vector3 = Microsoft.DirectX.Vector3;
using Geometry = Microsoft.DirectX.Direct3D.Geometry;

namespace Peldenor.Bots.GameEngine 
{
	/// <summary>
	/// Contains information that should not be recalculated 
	/// each time an object is created.
	/// </summary>
	[Serializable]
	class ObjectMeshInfo 
	{
		/// <summary>
		/// Height of the selection cylinder and its upward offset; WeaponLaunchPosition also
		/// subtracts it from Z.
		/// </summary>
		private const float _selectionMeshThickness = 0.1f;
		internal const MeshFlags DefaultMeshFlags = MeshFlags.Use32Bit | MeshFlags.SystemMemory | MeshFlags.SoftwareProcessing;
		/// <summary>
		/// Written first in every cache file and checked by ReadFrom. A mismatch makes Load delete
		/// the file and rebuild, so this must change whenever the layout written by WriteTo
		/// changes.
		/// </summary>
		private const string CacheFormatHeader = "ObjectMeshInfo.1";

		/// <summary>
		/// Serializes Load across threads of this process; the named mutex inside Load covers the
		/// cache file across processes.
		/// </summary>
		static private object _loadLockSync = new object();
		/// <summary>
		/// Instances already loaded, keyed by mesh file name plus the device's hash code, so one
		/// mesh used on two devices gets two entries.
		/// </summary>
		static private Dictionary<string, ObjectMeshInfo> _allMeshInfos = new Dictionary<string,ObjectMeshInfo>();
		static private Material _selectionMaterial = new Material();

		/// <summary>
		/// Device-bound resources and lazy values. None of these are written to the cache file, so
		/// Init must recreate the mesh, materials and textures after ReadFrom.
		/// </summary>
		[NonSerialized]
		internal Mesh Mesh;
		[NonSerialized]
		internal Material[] MeshMaterials;
		[NonSerialized]
		internal Texture[] MeshTextures;
		/// <summary>
		/// Vector3.Empty marks these lazily computed positions as not yet computed.
		/// </summary>
		[NonSerialized]
		private Vector3 _weaponLaunchPosition = Vector3.Empty;
		[NonSerialized]
		private Vector3 _cameraPositionBehind = Vector3.Empty;
		[NonSerialized]
		private Vector3 _cameraPositionFront = Vector3.Empty;

		/// <summary>
		/// Spacing below which a new point counts as a duplicate; set by InitSurfacePoints and read
		/// only while points are being built.
		/// </summary>
		[NonSerialized]
		private float _surfacePointMinDist;

		[NonSerialized]
		private Device _device;
		[NonSerialized]
		private Mesh _selectionMesh;
		[NonSerialized]
		private Texture _selectionTexture;

		/// <summary>
		/// These fields, together with _meshFileName, are exactly what WriteTo stores and ReadFrom
		/// restores.
		/// </summary>
		private float _radius;
		private Vector3 _center;
		private Vector3[] _surfacePoints;
		private Vector3[] _collisionPoints;
		[NonSerialized]
		private Vector3 _cameraPositionScanner;

		private string _meshFileName;
		/// <summary>
		/// Holds surface points while initializing mesh info so that 
		/// loop counters in the methods that add points can be made smaller.
		/// </summary>
		private List<Vector3> _surfacePointList;
		/// <summary>
		/// Holds collision points while initializing mesh info.
		/// </summary>
		private List<Vector3> _collisionPointList;

		internal static Material SelectionMaterial
		{
			get { return _selectionMaterial; }
		}

		/// <summary>
		/// Gives the shared selection material a white ambient colour once per process.
		/// </summary>
		static ObjectMeshInfo()
		{
			_selectionMaterial.Ambient = System.Drawing.Color.White;
		}

		/// <summary>
		/// Loads mesh info for specified frame from file system or builds it.
		/// </summary>
		internal static ObjectMeshInfo Load(AnimationFrame frame)
		{
			lock (_loadLockSync)
			{
				Device device = frame.Obj.Device; // we will need device one way of another
				string meshFileName = frame.MeshFileName;
				// For example, mesh "tank.x" on a device whose hash code is 42 gives the key
				// "tank.x_42". The Device comparison below keeps two devices with equal hash codes
				// from sharing an entry.
				string globalName = meshFileName + "_" + device.GetHashCode().ToString();

				ObjectMeshInfo loadedMeshInfo = null;
				if (_allMeshInfos.TryGetValue(globalName, out loadedMeshInfo) && loadedMeshInfo.Device == frame.Obj.Device)
				{
					return loadedMeshInfo;
				}
				// TryGetValue may have returned an entry for a different device; clearing it lets
				// the later null check fall through to loading.
				loadedMeshInfo = null;

				// read mesh info file or build it
				FileInfo meshInfoFileInfo = null;
				// A named mutex is visible to other processes, so two game instances never check,
				// read, write or delete the same cache file at once. The name is per mesh file, so
				// different meshes do not block each other.
				Mutex fileMutex = new Mutex(false, "BotsObjectMeshMutex_" + meshFileName);
				DateTime meshLastWriteTime = ResourceLoader.GetMeshLastWriteTime(meshFileName);

				// check cache
				meshInfoFileInfo = new FileInfo(Path.Combine(Game.UserCacheDir, meshFileName + ".MeshInfo"));
				bool cachedInfoExists = false;

				// WaitOne throws AbandonedMutexException when a previous owner ended without
				// releasing, but ownership is still acquired, so the exception is ignored and the
				// release below stays balanced.
				try { fileMutex.WaitOne(); }
				catch (AbandonedMutexException) { }

				try
				{
					try
					{
						// The cache counts as valid only if it is at least as new as the mesh
						// file; an equal time is accepted. Any I/O error leaves cachedInfoExists
						// false, which leads to a rebuild.
						cachedInfoExists = meshInfoFileInfo.Exists && meshInfoFileInfo.LastWriteTime.CompareTo(meshLastWriteTime) >= 0;
					}
					catch (Exception exception)
					{
						Tracer.WriteWarning("Error while checking for cached mesh info for {0}: {1}", meshFileName, exception);
					}
				}
				finally
				{
					fileMutex.ReleaseMutex();
				}

				if (cachedInfoExists)
				{
					FileStream meshInfoFileStream = null;
					try
					{
						Tracer.WriteVerbose("Loading cached mesh info for {0}.", meshFileName);
						meshInfoFileStream = new FileStream(meshInfoFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
						// deserialize
						loadedMeshInfo = ObjectMeshInfo.ReadFrom(meshInfoFileStream);
						// ReadFrom restores only the stored values; Init then reloads the mesh,
						// materials and textures for this device.
						loadedMeshInfo.Init(frame);
					}
					catch (Exception exception)
					{
						// Any failure, including a bad header or a truncated file, closes the
						// stream before the file is deleted, because an open handle would block
						// the delete. The null result then sends control to the build path below.
						Tracer.WriteWarning("Failed to load cached mesh info for {0}: {1}", meshFileName, exception);
						if (meshInfoFileStream != null)
						{
							meshInfoFileStream.Close();
							meshInfoFileStream = null;
							loadedMeshInfo = null;
						}
						try { fileMutex.WaitOne(); }
						catch (AbandonedMutexException) { }

						try
						{
							try
							{
								meshInfoFileInfo.Delete();
							}
							catch (Exception deleteException)
							{
								Tracer.WriteWarning("Failed to delete obsolete mesh info file for {0}: {1}", meshFileName, deleteException);
							}
						}
						finally
						{
							fileMutex.ReleaseMutex();
						}
					}
					finally
					{
						if (meshInfoFileStream != null)
						{
							meshInfoFileStream.Close();
						}
					}
				}
				
				if (loadedMeshInfo == null)
				{
					FileStream meshInfoFileStream = null;
					try { fileMutex.WaitOne(); }
					catch (AbandonedMutexException) { }
					try
					{
						Tracer.WriteVerbose("Building mesh info for {0}.", meshFileName);
						// The whole build runs while the mutex is held, so another process waiting
						// on the same mesh finds the finished cache file.
						loadedMeshInfo = new ObjectMeshInfo(frame);
						
						try
						{
							// Refresh rereads the file state, because another process may have
							// written an up-to-date cache between the first check and this point;
							// such a file is left alone.
							meshInfoFileInfo.Refresh();
							if (!meshInfoFileInfo.Exists || meshInfoFileInfo.LastWriteTime.CompareTo(meshLastWriteTime) < 0)
							{
								Tracer.WriteVerbose("Caching mesh info for {0}.", meshFileName);
								// FileMode.Create truncates any stale file before writing.
								meshInfoFileStream = new FileStream(meshInfoFileInfo.FullName, FileMode.Create);
								loadedMeshInfo.WriteTo(meshInfoFileStream);
							}
						}
						catch (Exception exception)
						{
							// A failure to write the cache is only logged; the freshly built
							// instance is still stored and returned.
							Tracer.WriteWarning("Failed to cache mesh info for {0}: {1}", meshFileName, exception);
						}
					}
					finally
					{
						if (meshInfoFileStream != null)
						{
							meshInfoFileStream.Close();
						}

						fileMutex.ReleaseMutex();
					}
				}

				// This also replaces an entry found at the start for a different device under the
				// same key.
				_allMeshInfos[globalName] = loadedMeshInfo;
				return loadedMeshInfo;
			}
		}

		internal Device Device
		{
			get { return _device; }
		}

		internal Mesh SelectionMesh
		{
			get
			{
				if (_selectionMesh == null)
				{
					// lock object mesh to do cloning	
					using (VertexBuffer vertexBufferLocked = Mesh.VertexBuffer)
					using (GraphicsStream graphicsStreamOfVertexBufferLocked = vertexBufferLocked.Lock(0, 0, 0))
					{
						// The cylinder's radius is 1.5 times the bounding radius, so a radius of 4
						// gives 6; it is _selectionMeshThickness long, with 12 slices and 1 stack.
						// Cloning gives it the default flags and a position-plus-normal layout, so
						// the typed lock below matches.
						_selectionMesh = Mesh.Cylinder(Device, Radius * 1.5f, Radius * 1.5f, _selectionMeshThickness, 12, 1);
						_selectionMesh = _selectionMesh.Clone(ObjectMeshInfo.DefaultMeshFlags, VertexFormats.PositionNormal, Device);

						CustomVertex.PositionNormal[] vertices = (CustomVertex.PositionNormal[])_selectionMesh.LockVertexBuffer(typeof(CustomVertex.PositionNormal), 0, _selectionMesh.NumberVertices);
						try
						{
							int vertexCount = vertices.Length;
							for (int i = 0; i < vertexCount; i++)
							{
								CustomVertex.PositionNormal vertex = vertices[i];
								// Rotating 90 degrees about X turns the cylinder's axis from Z
								// onto Y so it lies flat. The translation by the thickness then
								// leaves a cylinder centred on its axis wholly above Y = 0.
								Vector3 vertexTransformed = Vector3.TransformCoordinate(vertex.Position, Matrix.RotationX(Geometry.DegreeToRadian(90)) * Matrix.Translation(0, _selectionMeshThickness, 0));
								vertex.Position = vertexTransformed;
								vertex.X = vertexTransformed.X;
								vertex.Y = vertexTransformed.Y;
								vertex.Z = vertexTransformed.Z;

								vertices[i] = vertex;
							}

							// Writes the edited vertices back into the mesh before the buffer is
							// unlocked.
							_selectionMesh.SetVertexBufferData(vertices, 0);
						}
						finally
						{
							_selectionMesh.UnlockVertexBuffer();
						}
					}
				}

				return _selectionMesh;
			}
		}

		internal Texture SelectionTexture
		{
			get { return _selectionTexture; }
		}

		internal float Radius
		{
			get { return _radius; }
		}

		internal Vector3 Center
		{
			get { return _center; }
		}

		internal Vector3[] SurfacePoints
		{
			get { return _surfacePoints; }
		}

		internal Vector3[] CollisionPoints
		{
			get { return _collisionPoints; }
		}

		internal Vector3 WeaponLaunchPosition
		{
			get
			{
				// Through GetIntersectPoints, the ray has origin (0, 1, 0) and direction (0, 1,
				// -radius - 1), and the first reported hit is used.
				if (_weaponLaunchPosition == Vector3.Empty)
				{
					List<Vector3> intersectPoints = GetIntersectPoints(0, 1, 0, 0, 1, -_radius - 1);
					_weaponLaunchPosition = intersectPoints.Count == 0 ? Vector.Origin.Vector3 : intersectPoints[0];
					// Clamping Y to at least 1 keeps the stored value away from Vector3.Empty, so
					// this computation runs only once.
					_weaponLaunchPosition.Y = Math.Max(_weaponLaunchPosition.Y, 1);
					_weaponLaunchPosition.Z -= _selectionMeshThickness;
				}

				return _weaponLaunchPosition;
			}
		}

		internal Vector3 CameraPositionScanner
		{
			get
			{
				if (_cameraPositionScanner == Vector3.Empty)
				{
					// Uses the same ray and Y clamp as WeaponLaunchPosition; only the Z offset
					// differs, so the two results differ by 0.05 in Z.
					List<Vector3> intersectPoints = GetIntersectPoints(0, 1, 0, 0, 1, -_radius - 1);
					_cameraPositionScanner = intersectPoints.Count == 0 ? Vector.Origin.Vector3 : intersectPoints[0];
					_cameraPositionScanner.Y = Math.Max(_cameraPositionScanner.Y, 1);
					_cameraPositionScanner.Z -= 0.05f;
				}

				return _cameraPositionScanner;
			}
		}

		internal Vector3 CameraPositionBehind
		{
			get
			{
				if (_cameraPositionBehind == Vector3.Empty)
				{
					// A fixed offset from the mesh center: a center of (0, 2, 0) gives (0, 10,
					// 15).
					_cameraPositionBehind = _center + new Vector3(0, 8, 15);
				}

				return _cameraPositionBehind;
			}
		}

		internal Vector3 CameraPositionFront
		{
			get
			{
				if (_cameraPositionFront == Vector3.Empty)
				{
					// Same height as CameraPositionBehind but 20 units toward -Z: a center of (0,
					// 2, 0) gives (0, 10, -20).
					_cameraPositionFront = _center + new Vector3(0, 8, -20);
				}

				return _cameraPositionFront;
			}
		}

		internal ObjectMeshInfo(AnimationFrame frame)
		{
			// The file name is set first so that WriteTo and error messages can use it.
			// AnalyzeMesh must follow Init because it reads the loaded Mesh.
			_meshFileName = frame.MeshFileName;
			Init(frame);
			AnalyzeMesh(frame);
		}

		/// <summary>
		/// Used only by ReadFrom; the instance has no mesh or device until Init is called on it.
		/// </summary>
		private ObjectMeshInfo()
		{
		}

		private void WriteTo(Stream stream)
		{
			// The writer is flushed but not disposed, so the caller's stream stays open and Load
			// closes it.
			BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
			// Layout: header string, a bool for whether a name follows, the name, the radius,
			// three floats for the center, then the surface and collision point arrays.
			writer.Write(CacheFormatHeader);
			writer.Write(_meshFileName != null);
			if (_meshFileName != null)
			{
				writer.Write(_meshFileName);
			}
			writer.Write(_radius);
			WriteVector(writer, _center);
			WritePoints(writer, _surfacePoints);
			WritePoints(writer, _collisionPoints);
			writer.Flush();
		}

		private static ObjectMeshInfo ReadFrom(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
			if (reader.ReadString() != CacheFormatHeader)
			{
				throw new InvalidDataException("Unexpected mesh info cache format.");
			}

			ObjectMeshInfo meshInfo = new ObjectMeshInfo();
			if (reader.ReadBoolean())
			{
				meshInfo._meshFileName = reader.ReadString();
			}
			meshInfo._radius = reader.ReadSingle();
			meshInfo._center = ReadVector(reader);
			meshInfo._surfacePoints = ReadPoints(reader);
			meshInfo._collisionPoints = ReadPoints(reader);
			return meshInfo;
		}

		private static void WriteVector(BinaryWriter writer, Vector3 vector)
		{
			writer.Write(vector.X);
			writer.Write(vector.Y);
			writer.Write(vector.Z);
		}

		private static Vector3 ReadVector(BinaryReader reader)
		{
			float x = reader.ReadSingle();
			float y = reader.ReadSingle();
			float z = reader.ReadSingle();
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// An array is written as an Int32 count followed by three floats per point, with -1
		/// standing for null; two points take 4 + 24 bytes.
		/// </summary>
		private static void WritePoints(BinaryWriter writer, Vector3[] points)
		{
			if (points == null)
			{
				writer.Write(-1);
				return;
			}

			writer.Write(points.Length);
			foreach (Vector3 point in points)
			{
				WriteVector(writer, point);
			}
		}

		private static Vector3[] ReadPoints(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			// Any negative count restores null, mirroring WritePoints; a zero count gives an empty
			// array rather than null.
			if (count < 0)
			{
				return null;
			}

			Vector3[] points = new Vector3[count];
			for (int i = 0; i < count; i++)
			{
				points[i] = ReadVector(reader);
			}
			return points;
		}

		internal void Init(AnimationFrame frame)
		{
			// load mesh, in particular so that it could be cloned later
			_device = frame.Obj.Device;
			// Init reloads the mesh and textures each time it is called and leaves radius, center
			// and points untouched.
			LoadMesh(frame);
		}

		internal void LoadMesh(AnimationFrame frame)
		{
			// setup materials and textures
			ExtendedMaterial[] extendedMaterials = null;
			
			Texture texture = null;
			// Rubble gets its mesh from Rubble.CreateMesh and other objects from their own
			// CreateMesh. A null mesh from either falls back to loading the mesh file.
			if (frame.Obj.ObjectType == ScannedObjectType.Rubble)
			{
				Mesh = Rubble.CreateMesh(Device, out extendedMaterials, out texture);
			}
			else
			{
				Mesh = frame.Obj.CreateMesh(out extendedMaterials, out texture);
			}

			if (Mesh == null)
			{
				try
				{
					ExtendedMaterial[] meshMaterials = null;
					Mesh = ResourceLoader.LoadMesh(_device, frame.MeshFileName, out meshMaterials);
					
					// Materials returned by the object's own creation take precedence over those
					// stored in the mesh file.
					if (extendedMaterials == null) 
					{
						extendedMaterials = meshMaterials;
					}
				}
				catch (DirectXException exception)
				{
					// DirectX load errors are logged and rethrown as GameEngineException, so Load
					// fails for this frame and nothing is cached.
					string message = string.Format("Failed to load mesh \"{0}\".", frame.MeshFileName);
					Tracer.WriteError(message + exception.ToString());
					throw new GameEngineException(message, exception);
				}
			}

			// create texture
			if (frame.TextureFileName != null)
			{
				// A frame's texture file overrides any texture returned when the mesh was created
				// and is applied to every material below.
				texture = ResourceLoader.LoadTexture(_device, frame.TextureFileName, null, System.Drawing.Color.Empty);
			}
			// save materials and textures calculated above
			MeshMaterials = new Material[extendedMaterials.Length];
			// There is one material slot and one texture slot per extended material. A texture
			// slot stays null when there is neither an override texture nor a material texture
			// file.
			MeshTextures = new Texture[extendedMaterials.Length];
			for (int i = 0; i < extendedMaterials.Length; i++)
			{
				ExtendedMaterial extendedMaterial = extendedMaterials[i];
				Material material = extendedMaterial.Material3D;
				if (frame.Obj.UseDiffuseColorAsAmbient)
				{
					material.Ambient = material.Diffuse;
				}
				// Emissive is 0.67 of each diffuse channel, truncated: diffuse (200, 100, 30)
				// gives (134, 67, 20). The three-argument FromArgb sets alpha to 255.
				material.Emissive = System.Drawing.Color.FromArgb(
					(int)(material.Diffuse.R * 0.67f), 
					(int)(material.Diffuse.G * 0.67f),
					(int)(material.Diffuse.B * 0.67f));
				MeshMaterials[i] = material;

				// set texture
				if (texture != null)
				{
					MeshTextures[i] = texture;
				}
				else if (extendedMaterial.TextureFilename != null)
				{
					MeshTextures[i] = ResourceLoader.LoadTexture(_device, extendedMaterial.TextureFilename, null, System.Drawing.Color.Empty);
				}
			}

			using (System.Drawing.Bitmap selectionBitmap = new System.Drawing.Bitmap(1, 1))
			{
				// A single white pixel with alpha 32 out of 255 is handed, with the name, to
				// ResourceLoader.LoadTexture to produce the selection texture.
				System.Drawing.Color selectionColor = System.Drawing.Color.FromArgb(32, System.Drawing.Color.White);
				selectionBitmap.SetPixel(0, 0, selectionColor);
				// load texture
				_selectionTexture = ResourceLoader.LoadTexture(_device, "SelectionTexture.png", selectionBitmap, System.Drawing.Color.Empty);
			}
		}

		internal void AnalyzeMesh(AnimationFrame frame)
		{
			// compute all parameters
			using (GraphicsStream g = Mesh.LockVertexBuffer(0))
			{
				// ComputeBoundingSphere reads every vertex from the locked stream, returns the
				// radius and writes the center.
				_radius = Geometry.ComputeBoundingSphere(g, Mesh.NumberVertices, Mesh.VertexFormat, out _center);

				// A MeshCenter component equal to float.MinValue keeps the computed value on that
				// axis; any other value replaces it. The radius is not recomputed, so it still
				// belongs to the computed center.
				if (frame.Obj.MeshCenter.X != float.MinValue) 
				{
					_center.X = frame.Obj.MeshCenter.X;
				}
				if (frame.Obj.MeshCenter.Y != float.MinValue) 
				{
					_center.Y = frame.Obj.MeshCenter.Y;
				}
				if (frame.Obj.MeshCenter.Z != float.MinValue) 
				{
					_center.Z = frame.Obj.MeshCenter.Z;
				}

				Mesh.UnlockVertexBuffer();
			}

			// Point sampling runs after the center is final because every ray is placed relative
			// to _center and _radius.
			InitSurfacePoints(frame);
		}

		private void InitSurfacePoints(AnimationFrame frame)
		{
			_surfacePointList = new List<Vector3>();
			_collisionPointList = new List<Vector3>();

			// Rays start one unit beyond the bounding radius, so each scan line begins outside the
			// mesh; a radius of 10 gives r = 11.
			float r = _radius + 1;
			// Collision points are sampled only inside this block, so when SurfacePointSides is
			// None both arrays end up empty, whatever CollisionPointSides holds.
			if (frame.Obj.SurfacePointSides != ObjectMeshSides.None) 
			{
				// calculate XYZ surface distances
				float x = frame.Obj.SurfacePointDist.X > 0 ? frame.Obj.SurfacePointDist.X : _radius * 0.2f;
				float y = frame.Obj.SurfacePointDist.Y > 0 ? frame.Obj.SurfacePointDist.Y : _radius * 0.2f;
				float z = frame.Obj.SurfacePointDist.Z > 0 ? frame.Obj.SurfacePointDist.Z : _radius * 0.2f;
				frame.Obj.SurfacePointDist = new Vector3(x, y, z);

				// calculate minimum surface point distance
				_surfacePointMinDist = (Math.Min(Math.Min(x, y), z) / 5);

				#region calculate surface points
				// front and back
				for (sbyte s = -1; s <= 1; s += 2)
				{
					// Front (s = -1, toward -Z) and back (s = +1, toward +Z) use a grid over X
					// from -r to r and over Y from 0 to r, mirrored by rs. With r = 11 and spacing
					// 2, fx takes 12 values and fy 6, giving 144 candidates per side. At fy = 0
					// both signs give the same line, and AddSurfacePoints drops the repeat.
					for (float fx = -r; fx <= r; fx += x)
					{
						for (float fy = 0; fy <= r; fy += y)
						{
							for (sbyte rs = -1; rs <= 1; rs += 2)
							{
								float start1x = _center.X + fx;
								float start1y = _center.Y + fy * rs;
								float start1z = _center.Z + r * s;

								if ((s == -1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Front) != 0) || (s == +1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Back) != 0))
								{
									// Each call passes a point on the plane through the center and
									// the matching point r away on side s.
									AddSurfacePoints(frame, start1x, start1y, _center.Z, start1x, start1y, start1z, _surfacePointList);
								}
								if ((s == -1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Front) != 0) || (s == +1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Back) != 0))
								{
									AddSurfacePoints(frame, start1x, start1y, _center.Z, start1x, start1y, start1z, _collisionPointList);
								}
							}
						}
					}
				}

				// up and down
				for (sbyte s = +1; s >= -1; s -= 2)
				{
					// Top (s = +1, toward +Y) and bottom (s = -1, toward -Y) use a grid over Z
					// across the full span and over X from 0 to r, mirrored by rs.
					for (float fz = -r; fz <= r; fz += z)
					{
						for (float fx = 0; fx <= r; fx += x)
						{
							for (sbyte rs = -1; rs <= 1; rs += 2)
							{
								float start2x = _center.X + fx * rs;
								float start2y = _center.Y + r * s;
								float start2z = _center.Z + fz;

								if ((s == -1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Bottom) != 0) || (s == +1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Top) != 0))
								{
									AddSurfacePoints(frame, start2x, _center.Y, start2z, start2x, start2y, start2z, _surfacePointList);
								}
								if ((s == -1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Bottom) != 0) || (s == +1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Top) != 0))
								{
									AddSurfacePoints(frame, start2x, _center.Y, start2z, start2x, start2y, start2z, _collisionPointList);
								}
							}
						}
					}
				}

				// left and right
				for (sbyte s = -1; s <= 1; s += 2)
				{
					// Left (s = -1, toward -X) and right (s = +1, toward +X) use a grid over Z
					// across the full span and over Y from 0 to r, mirrored by rs.
					for (float fz = -r; fz <= r; fz += z)
					{
						for (float fy = 0; fy <= r; fy += y)
						{
							for (sbyte rs = -1; rs <= 1; rs += 2)
							{
								float start3x = _center.X + r * s;
								float start3y = _center.Y + fy * rs;
								float start3z = _center.Z + fz;

								if ((s == -1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Left) != 0) || (s == +1 && (frame.Obj.SurfacePointSides & ObjectMeshSides.Right) != 0))
								{
									AddSurfacePoints(frame, _center.X, start3y, start3z, start3x, start3y, start3z, _surfacePointList);
								}
								if ((s == -1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Left) != 0) || (s == +1 && (frame.Obj.CollisionPointSides & ObjectMeshSides.Right) != 0))
								{
									AddSurfacePoints(frame, _center.X, start3y, start3z, start3x, start3y, start3z, _collisionPointList);
								}
							}
						}
					}
				}
				#endregion
			}

			// The scratch lists are needed only while building; they are dropped once copied into
			// the arrays that WriteTo stores.
			_surfacePoints = _surfacePointList.ToArray();
			_surfacePointList = null;
			_collisionPoints = _collisionPointList.ToArray();
			_collisionPointList = null;

			// the idea of these calculations is to scan from outside (like ray scanning with rays 
			// paralell to the center) for collision- and surface-points (cp and sp).
			// the strongpoint of this algoritm is speed, because it can be calculated ones 
			// for all newly created objects of similar type.
			// but being ideal for modeling NxNxN cube shaped mesh objects, it is not good 
			// for modeling cilindrical, concave or complicated shaped objects and those 
			// which uses a lot of small off-diameter subobjects including
			// meshes with subobjects shifted off the center diameter, very complicated shape
			// or mostly open objects like trees etc.
		}

		private void AddSurfacePoints(AnimationFrame frame, 
			float x1, float y1, float z1, 
			float x2, float y2, float z2, 
			List<Vector3> pointList)
		{
			List<Vector3> intersectPoints = GetIntersectPoints(x1, y1, z1, x2, y2, z2);

			if (intersectPoints.Count != 0) 
			{
				// add point closer to the start point that has X,Y and Z less than corresponding significant area
				Vector3 intersectPoint = Vector3.Empty;
				int i;
				// Walks the hits from last to first and stops at the first, in that order, whose
				// absolute X, Y and Z are all strictly below SignificantArea. These are absolute
				// mesh coordinates, not offsets from the center. If none qualifies, i ends at -1
				// and nothing is added.
				for (i = intersectPoints.Count - 1; i != -1; i--) 
				{
					intersectPoint = intersectPoints[i];
					if (Math.Abs(intersectPoint.X) < frame.Obj.SignificantArea.X && 
						Math.Abs(intersectPoint.Y) < frame.Obj.SignificantArea.Y && 
						Math.Abs(intersectPoint.Z) < frame.Obj.SignificantArea.Z) 
					{
						break;
					}
				}

				if (i != -1 && !pointList.Contains(intersectPoint))
				{
					bool found = false;
					foreach (Vector3 point in pointList) 
					{
						// A candidate within _surfacePointMinDist of any kept point is dropped:
						// with a minimum of 0.4, an existing (1, 0, 0) rejects (1.3, 0, 0). When
						// the minimum is zero, only the exact Contains check removes repeats.
						if ((point - intersectPoint).Length() < _surfacePointMinDist) 
						{
							found = true;
							break;
						}
					}

					if (!found) 
					{
						pointList.Add(intersectPoint);
					}
				}
			}
		}

		private List<Vector3> GetIntersectPoints(float x1, float y1, float z1, float x2, float y2, float z2)
		{
			// The first triple goes to Mesh.Intersect as the ray position and the second as the
			// ray direction. The result is an empty list, never null, when nothing is hit.
			List<Vector3> intersectPoints = new List<Vector3>(100);
			IntersectInformation[] allHits;
			if (Mesh.Intersect(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2), out allHits))
			{
				// for each hit find actual point of intersection
				foreach (IntersectInformation info in allHits) 
				{
					intersectPoints.Add(GetIntersectPoint(info));
				}
			}
			return intersectPoints;
		}

		internal Vector3 GetIntersectPoint(IntersectInformation info)
		{
			int[] iAll = new int[3];
			// The index buffer is read as 32-bit integers, three per face, so face n uses entries
			// 3n to 3n + 2.
			int[] indexDataAll = (int[])Mesh.LockIndexBuffer(typeof(int), 0, Mesh.NumberFaces * 3);
			Vector3 vectorResult = Vector3.Empty;
			bool vertexBufferLocked = false;
			try
			{
				// Only these two vertex layouts are handled; positions are read from whichever one
				// matches, and any other format throws.
				if (Mesh.VertexFormat == (VertexFormats.PositionNormal | VertexFormats.Texture1)) 
				{
					CustomVertex.PositionNormalTextured[] vertexDataAll = (CustomVertex.PositionNormalTextured[])Mesh.LockVertexBuffer(typeof(CustomVertex.PositionNormalTextured), 0, Mesh.NumberVertices);
					vertexBufferLocked = true;
					Array.Copy(indexDataAll, info.FaceIndex * 3, iAll, 0, 3);
					// BaryCentric gives v0 + U(v1 - v0) + V(v2 - v0); U = 0.25 and V = 0.5 yield
					// 0.25·v0 + 0.25·v1 + 0.5·v2.
					vectorResult = Vector3.BaryCentric(vertexDataAll[iAll[0]].Position, vertexDataAll[iAll[1]].Position, vertexDataAll[iAll[2]].Position, info.U, info.V);
				}
				else if (Mesh.VertexFormat == (VertexFormats.PositionNormal)) 
				{
					CustomVertex.PositionNormal[] vertexDataAll = (CustomVertex.PositionNormal[])Mesh.LockVertexBuffer(typeof(CustomVertex.PositionNormal), 0, Mesh.NumberVertices);
					vertexBufferLocked = true;
					Array.Copy(indexDataAll, info.FaceIndex * 3, iAll, 0, 3);
					vectorResult = Vector3.BaryCentric(vertexDataAll[iAll[0]].Position, vertexDataAll[iAll[1]].Position, vertexDataAll[iAll[2]].Position, info.U, info.V);
				}
				else 
				{
					throw new GameEngineException(string.Format("Unexpected vertex format ({0}) for mesh {1}.", Mesh.VertexFormat, _meshFileName));
				}
			}
			finally 
			{
				// The flag keeps the unlocks balanced when the format check throws before the
				// vertex buffer was locked. The index buffer was locked before the try, so it is
				// always unlocked.
				if (vertexBufferLocked) 
				{
					Mesh.UnlockVertexBuffer();
				}
				Mesh.UnlockIndexBuffer();
			}
			return vectorResult;
		}
	}
}
