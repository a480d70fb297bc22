// Stand-in for Managed DirectX 9 (it is not the real library): D3DX's Mesh with real vertex and
// index data. Box, Cylinder, FromFile/FromStream (text .x files), Clone, buffer locks and
// ray intersection are computed for real, because the game builds collision and scan points,
// projectile hits and picking from them. DrawSubset draws nothing.
//
// Layout: vertices hold the elements of VertexFormat (position; normal; one texture coordinate),
// faces are triangles (three indices each), indices are 32-bit when the mesh was made with
// MeshFlags.Use32Bit and 16-bit otherwise (as D3DX's Box and Cylinder make them).
using System;
using System.Collections.Generic;
using System.IO;
using N = System.Numerics;

namespace Microsoft.DirectX.Direct3D
{
    public class Mesh
    {
        private readonly object _sync = new object();
        private readonly MeshFlags _options;
        private readonly VertexFormats _vertexFormat;
        private readonly MeshVertex[] _vertices;
        private readonly int[] _indices;

        internal Mesh(MeshFlags options, VertexFormats vertexFormat, MeshVertex[] vertices, int[] indices)
        {
            if ((vertexFormat & VertexFormats.Position) == 0)
            {
                throw new DirectXException("A mesh's vertex format must include a position.");
            }
            if (indices.Length % 3 != 0)
            {
                throw new DirectXException("A mesh's index count must be a multiple of three.");
            }
            if ((options & MeshFlags.Use32Bit) == 0 && vertices.Length > 0x10000)
            {
                throw new DirectXException("A mesh with 16-bit indices cannot have more than 65536 vertices; use MeshFlags.Use32Bit.");
            }
            foreach (int index in indices)
            {
                if (index < 0 || index >= vertices.Length)
                {
                    throw new DirectXException("A face refers to a vertex that does not exist.");
                }
            }

            _options = options;
            _vertexFormat = vertexFormat;
            _vertices = vertices;
            _indices = indices;
        }

        public int NumberVertices
        {
            get { return _vertices.Length; }
        }

        public int NumberFaces
        {
            get { return _indices.Length / 3; }
        }

        public VertexFormats VertexFormat
        {
            get { return _vertexFormat; }
        }

        /// <summary>A view of this mesh's vertices (disposing it leaves the mesh as it is).</summary>
        public VertexBuffer VertexBuffer
        {
            get { return new VertexBuffer(this); }
        }

        #region Creation

        /// <summary>Reads a text .x file; see <see cref="FromStream"/>.</summary>
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials)
        {
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Load(stream, filename, options, out materials);
            }
        }

        /// <summary>
        /// Reads a text .x file (header "xof 0303txt 0032" or another text version) from the
        /// stream's current position. Every Mesh in the file, also inside Frames (whose
        /// FrameTransformMatrix is applied), is read and merged into one mesh: its positions and
        /// faces (triangles or polygons, which are split into triangles), MeshNormals,
        /// MeshTextureCoords and the Materials of MeshMaterialList. Templates, comments and other
        /// data objects are skipped. The vertex format is Position, plus Normal when normals are
        /// given, plus Texture1 when texture coordinates are given; a vertex used with different
        /// normals is split into one vertex per normal. A file without materials yields one grey
        /// default material. Binary and compressed .x files are not read (DirectXException).
        /// </summary>
        public static Mesh FromStream(Stream stream, MeshFlags options, Device device, out ExtendedMaterial[] materials)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            return Load(stream, "stream", options, out materials);
        }

        private static Mesh Load(Stream stream, string source, MeshFlags options, out ExtendedMaterial[] materials)
        {
            XFileMesh content = XFileReader.Read(stream, source);
            materials = content.Materials.ToArray();
            return new Mesh(options, content.VertexFormat, content.Vertices.ToArray(), content.Indices.ToArray());
        }

        /// <summary>
        /// An axis-aligned box centred on the origin: width along X, height along Y, depth along Z;
        /// 24 vertices (four per side, each with the side's normal) and 12 faces, PositionNormal,
        /// 16-bit indices. Faces are wound clockwise seen from outside.
        /// </summary>
        public static Mesh Box(Device device, float width, float height, float depth)
        {
            MeshBuilder builder = new MeshBuilder();
            Vector3 half = new Vector3(width / 2f, height / 2f, depth / 2f);
            Vector3 xAxis = new Vector3(half.X, 0, 0), yAxis = new Vector3(0, half.Y, 0), zAxis = new Vector3(0, 0, half.Z);

            AddBoxSide(builder, new Vector3(1, 0, 0), xAxis, yAxis, zAxis);
            AddBoxSide(builder, new Vector3(-1, 0, 0), -xAxis, yAxis, zAxis);
            AddBoxSide(builder, new Vector3(0, 1, 0), yAxis, zAxis, xAxis);
            AddBoxSide(builder, new Vector3(0, -1, 0), -yAxis, zAxis, xAxis);
            AddBoxSide(builder, new Vector3(0, 0, 1), zAxis, xAxis, yAxis);
            AddBoxSide(builder, new Vector3(0, 0, -1), -zAxis, xAxis, yAxis);

            return builder.ToMesh(0, VertexFormats.PositionNormal);
        }

        private static void AddBoxSide(MeshBuilder builder, Vector3 normal, Vector3 toSide, Vector3 u, Vector3 v)
        {
            int a = builder.AddVertex(toSide - u - v, normal);
            int b = builder.AddVertex(toSide - u + v, normal);
            int c = builder.AddVertex(toSide + u + v, normal);
            int d = builder.AddVertex(toSide + u - v, normal);
            builder.AddTriangle(a, b, c, normal);
            builder.AddTriangle(a, c, d, normal);
        }

        /// <summary>
        /// A cylinder (or cone) centred on the origin along Z: radius1 at z = -length/2, radius2 at
        /// z = +length/2, both ends closed; PositionNormal, 16-bit indices.
        /// </summary>
        public static Mesh Cylinder(Device device, float radius1, float radius2, float length, int slices, int stacks)
        {
            if (slices < 3 || stacks < 1)
            {
                throw new ArgumentException("A cylinder needs at least 3 slices and 1 stack.");
            }

            MeshBuilder builder = new MeshBuilder();
            float z0 = -length / 2f;
            float slope = length != 0 ? (radius1 - radius2) / length : 0f;

            // Sides: stacks + 1 rings of slices vertices with normals leaning along the slope.
            int[,] ring = new int[stacks + 1, slices];
            for (int s = 0; s <= stacks; s++)
            {
                float z = z0 + length * s / stacks;
                float r = radius1 + (radius2 - radius1) * s / stacks;
                for (int i = 0; i < slices; i++)
                {
                    double angle = 2 * Math.PI * i / slices;
                    float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                    Vector3 normal = Vector3.Normalize(new Vector3(cos, sin, slope));
                    ring[s, i] = builder.AddVertex(new Vector3(r * cos, r * sin, z), normal);
                }
            }
            for (int s = 0; s < stacks; s++)
            {
                for (int i = 0; i < slices; i++)
                {
                    int next = (i + 1) % slices;
                    int a = ring[s, i], b = ring[s, next], c = ring[s + 1, next], d = ring[s + 1, i];
                    builder.AddTriangle(a, b, c, builder.NormalSum(a, b, c));
                    builder.AddTriangle(a, c, d, builder.NormalSum(a, c, d));
                }
            }

            // Ends: a centre vertex and a ring facing along -Z and +Z.
            AddCylinderEnd(builder, radius1, z0, new Vector3(0, 0, -1), slices);
            AddCylinderEnd(builder, radius2, -z0, new Vector3(0, 0, 1), slices);

            return builder.ToMesh(0, VertexFormats.PositionNormal);
        }

        private static void AddCylinderEnd(MeshBuilder builder, float radius, float z, Vector3 normal, int slices)
        {
            int centre = builder.AddVertex(new Vector3(0, 0, z), normal);
            int[] ring = new int[slices];
            for (int i = 0; i < slices; i++)
            {
                double angle = 2 * Math.PI * i / slices;
                ring[i] = builder.AddVertex(new Vector3(radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle), z), normal);
            }
            for (int i = 0; i < slices; i++)
            {
                builder.AddTriangle(centre, ring[i], ring[(i + 1) % slices], normal);
            }
        }

        /// <summary>
        /// A copy with the given options (index size) and vertex format. Elements the source lacks
        /// (normals, texture coordinates) are zero in the copy; elements the new format lacks are
        /// dropped.
        /// </summary>
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            lock (_sync)
            {
                MeshVertex[] vertices = new MeshVertex[_vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    MeshVertex vertex = _vertices[i];
                    if ((vertexFormat & VertexFormats.Normal) == 0 || (_vertexFormat & VertexFormats.Normal) == 0)
                    {
                        vertex.Normal = Vector3.Empty;
                    }
                    if ((vertexFormat & VertexFormats.Texture1) == 0 || (_vertexFormat & VertexFormats.Texture1) == 0)
                    {
                        vertex.Tu = 0f;
                        vertex.Tv = 0f;
                    }
                    vertices[i] = vertex;
                }
                return new Mesh(options, vertexFormat, vertices, (int[])_indices.Clone());
            }
        }

        #endregion

        #region Buffers

        /// <summary>
        /// A copy of the first ranks[0] vertices (all when no rank is given) as an array of
        /// <paramref name="typeVertex"/>, which must be the CustomVertex type of VertexFormat
        /// (CustomVertex.PositionNormal or CustomVertex.PositionNormalTextured). Changes to the
        /// array reach the mesh through SetVertexBufferData.
        /// </summary>
        public Array LockVertexBuffer(Type typeVertex, LockFlags flags, params int[] ranks)
        {
            CheckVertexType(typeVertex);
            lock (_sync)
            {
                int count = GetLockCount(ranks, _vertices.Length, "vertices");
                if (typeVertex == typeof(CustomVertex.PositionNormal))
                {
                    CustomVertex.PositionNormal[] result = new CustomVertex.PositionNormal[count];
                    for (int i = 0; i < count; i++)
                    {
                        MeshVertex v = _vertices[i];
                        result[i].X = v.Position.X; result[i].Y = v.Position.Y; result[i].Z = v.Position.Z;
                        result[i].Nx = v.Normal.X; result[i].Ny = v.Normal.Y; result[i].Nz = v.Normal.Z;
                    }
                    return result;
                }
                else
                {
                    CustomVertex.PositionNormalTextured[] result = new CustomVertex.PositionNormalTextured[count];
                    for (int i = 0; i < count; i++)
                    {
                        MeshVertex v = _vertices[i];
                        result[i].X = v.Position.X; result[i].Y = v.Position.Y; result[i].Z = v.Position.Z;
                        result[i].Nx = v.Normal.X; result[i].Ny = v.Normal.Y; result[i].Nz = v.Normal.Z;
                        result[i].Tu = v.Tu; result[i].Tv = v.Tv;
                    }
                    return result;
                }
            }
        }

        /// <summary>A read-only copy of the vertex bytes, packed by VertexFormat.</summary>
        public GraphicsStream LockVertexBuffer(LockFlags flags)
        {
            return new GraphicsStream(GetVertexBytes());
        }

        public void UnlockVertexBuffer()
        {
        }

        /// <summary>
        /// Writes an array of the mesh's CustomVertex type (as LockVertexBuffer returns it) into the
        /// first vertices.
        /// </summary>
        public void SetVertexBufferData(object data, LockFlags flags)
        {
            Array array = data as Array;
            if (array == null)
            {
                throw new ArgumentException("Vertex data must be an array of vertex structures.", "data");
            }
            CheckVertexType(array.GetType().GetElementType());

            lock (_sync)
            {
                if (array.Length > _vertices.Length)
                {
                    throw new DirectXException("More vertices were given than the mesh has.");
                }

                CustomVertex.PositionNormal[] plain = array as CustomVertex.PositionNormal[];
                if (plain != null)
                {
                    for (int i = 0; i < plain.Length; i++)
                    {
                        _vertices[i].Position = new Vector3(plain[i].X, plain[i].Y, plain[i].Z);
                        _vertices[i].Normal = new Vector3(plain[i].Nx, plain[i].Ny, plain[i].Nz);
                    }
                }
                else
                {
                    CustomVertex.PositionNormalTextured[] textured = (CustomVertex.PositionNormalTextured[])array;
                    for (int i = 0; i < textured.Length; i++)
                    {
                        _vertices[i].Position = new Vector3(textured[i].X, textured[i].Y, textured[i].Z);
                        _vertices[i].Normal = new Vector3(textured[i].Nx, textured[i].Ny, textured[i].Nz);
                        _vertices[i].Tu = textured[i].Tu;
                        _vertices[i].Tv = textured[i].Tv;
                    }
                }
            }
        }

        /// <summary>
        /// A copy of the first ranks[0] indices (all when no rank is given): int for a mesh with
        /// 32-bit indices (MeshFlags.Use32Bit), short for one with 16-bit indices.
        /// </summary>
        public Array LockIndexBuffer(Type typeIndex, LockFlags flags, params int[] ranks)
        {
            bool use32Bit = (_options & MeshFlags.Use32Bit) != 0;
            if (typeIndex == typeof(int) && use32Bit)
            {
                int count = GetLockCount(ranks, _indices.Length, "indices");
                int[] result = new int[count];
                Array.Copy(_indices, result, count);
                return result;
            }
            if (typeIndex == typeof(short) && !use32Bit)
            {
                int count = GetLockCount(ranks, _indices.Length, "indices");
                short[] result = new short[count];
                for (int i = 0; i < count; i++)
                {
                    result[i] = unchecked((short)_indices[i]);
                }
                return result;
            }
            throw new DirectXException(string.Format(
                "This mesh has {0}-bit indices; lock its index buffer as {1}.",
                use32Bit ? 32 : 16, use32Bit ? "int" : "short"));
        }

        public void UnlockIndexBuffer()
        {
        }

        /// <summary>Draws nothing.</summary>
        public void DrawSubset(int attributeID)
        {
        }

        internal byte[] GetVertexBytes()
        {
            lock (_sync)
            {
                int stride = Geometry.GetStride(_vertexFormat);
                using (MemoryStream memory = new MemoryStream(stride * _vertices.Length))
                using (BinaryWriter writer = new BinaryWriter(memory))
                {
                    foreach (MeshVertex vertex in _vertices)
                    {
                        writer.Write(vertex.Position.X);
                        writer.Write(vertex.Position.Y);
                        writer.Write(vertex.Position.Z);
                        if ((_vertexFormat & VertexFormats.Normal) != 0)
                        {
                            writer.Write(vertex.Normal.X);
                            writer.Write(vertex.Normal.Y);
                            writer.Write(vertex.Normal.Z);
                        }
                        if ((_vertexFormat & VertexFormats.Texture1) != 0)
                        {
                            writer.Write(vertex.Tu);
                            writer.Write(vertex.Tv);
                        }
                    }
                    writer.Flush();
                    return memory.ToArray();
                }
            }
        }

        private void CheckVertexType(Type typeVertex)
        {
            VertexFormats typeFormat;
            if (typeVertex == typeof(CustomVertex.PositionNormal))
            {
                typeFormat = CustomVertex.PositionNormal.Format;
            }
            else if (typeVertex == typeof(CustomVertex.PositionNormalTextured))
            {
                typeFormat = CustomVertex.PositionNormalTextured.Format;
            }
            else
            {
                throw new DirectXException(string.Format("The stand-in cannot lock vertices as {0}.", typeVertex));
            }

            if (typeFormat != _vertexFormat)
            {
                throw new DirectXException(string.Format(
                    "Vertices of format {0} cannot be locked as {1}; clone the mesh to that format first.",
                    _vertexFormat, typeVertex.Name));
            }
        }

        private static int GetLockCount(int[] ranks, int available, string what)
        {
            if (ranks == null || ranks.Length == 0)
            {
                return available;
            }
            if (ranks.Length != 1 || ranks[0] < 0 || ranks[0] > available)
            {
                throw new DirectXException(string.Format("Cannot lock {0} {1}; the buffer has {2}.",
                    ranks.Length == 1 ? ranks[0].ToString() : "that shape of", what, available));
            }
            return ranks[0];
        }

        #endregion

        #region Intersection

        /// <summary>
        /// The nearest face hit by the ray rayPos + t rayDir (t >= 0, both sides of faces count).
        /// Dist is t, in units of rayDir's length (rayDir need not be normalised); U and V are the
        /// barycentric weights of the hit point v1 + U (v2 - v1) + V (v3 - v1) on the face's
        /// vertices in index order.
        /// </summary>
        public bool Intersect(Vector3 rayPos, Vector3 rayDir, out IntersectInformation closestHit)
        {
            List<IntersectInformation> hits = FindHits(rayPos, rayDir);
            closestHit = hits.Count > 0 ? hits[0] : new IntersectInformation();
            return hits.Count > 0;
        }

        /// <summary>
        /// Every face hit by the ray, nearest first (see the single-hit overload); an empty array
        /// and false when nothing is hit.
        /// </summary>
        public bool Intersect(Vector3 rayPos, Vector3 rayDir, out IntersectInformation[] allHits)
        {
            List<IntersectInformation> hits = FindHits(rayPos, rayDir);
            allHits = hits.ToArray();
            return allHits.Length > 0;
        }

        private List<IntersectInformation> FindHits(Vector3 rayPos, Vector3 rayDir)
        {
            List<IntersectInformation> hits = new List<IntersectInformation>();
            double ox = rayPos.X, oy = rayPos.Y, oz = rayPos.Z;
            double dx = rayDir.X, dy = rayDir.Y, dz = rayDir.Z;

            lock (_sync)
            {
                for (int face = 0; face < _indices.Length / 3; face++)
                {
                    Vector3 p0 = _vertices[_indices[face * 3]].Position;
                    Vector3 p1 = _vertices[_indices[face * 3 + 1]].Position;
                    Vector3 p2 = _vertices[_indices[face * 3 + 2]].Position;

                    // Moller-Trumbore, in doubles.
                    double e1x = p1.X - p0.X, e1y = p1.Y - p0.Y, e1z = p1.Z - p0.Z;
                    double e2x = p2.X - p0.X, e2y = p2.Y - p0.Y, e2z = p2.Z - p0.Z;
                    double px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
                    double det = e1x * px + e1y * py + e1z * pz;
                    if (det == 0 || double.IsNaN(det))
                    {
                        continue;
                    }

                    double inverse = 1.0 / det;
                    double sx = ox - p0.X, sy = oy - p0.Y, sz = oz - p0.Z;
                    double u = (sx * px + sy * py + sz * pz) * inverse;
                    if (u < 0 || u > 1)
                    {
                        continue;
                    }

                    double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
                    double v = (dx * qx + dy * qy + dz * qz) * inverse;
                    if (v < 0 || u + v > 1)
                    {
                        continue;
                    }

                    double t = (e2x * qx + e2y * qy + e2z * qz) * inverse;
                    if (t < 0)
                    {
                        continue;
                    }

                    IntersectInformation hit = new IntersectInformation();
                    hit.FaceIndex = face;
                    hit.U = (float)u;
                    hit.V = (float)v;
                    hit.Dist = (float)t;
                    hits.Add(hit);
                }
            }

            // Nearest first; equal distances keep face order.
            hits.Sort(delegate(IntersectInformation left, IntersectInformation right)
            {
                int byDistance = left.Dist.CompareTo(right.Dist);
                return byDistance != 0 ? byDistance : left.FaceIndex.CompareTo(right.FaceIndex);
            });
            return hits;
        }

        #endregion
    }

    /// <summary>One ray-face hit of Mesh.Intersect.</summary>
    public struct IntersectInformation
    {
        /// <summary>The hit face's index (its indices are 3 FaceIndex .. 3 FaceIndex + 2).</summary>
        public int FaceIndex;

        /// <summary>Barycentric weight of the face's second vertex.</summary>
        public float U;

        /// <summary>Barycentric weight of the face's third vertex.</summary>
        public float V;

        /// <summary>The ray parameter t of the hit: rayPos + t rayDir.</summary>
        public float Dist;
    }

    /// <summary>One vertex as a mesh stores it; only the elements of its VertexFormat are used.</summary>
    internal struct MeshVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public float Tu;
        public float Tv;
    }

    /// <summary>Collects vertices and clockwise-wound triangles for the built-in shapes.</summary>
    internal sealed class MeshBuilder
    {
        private readonly List<MeshVertex> _vertices = new List<MeshVertex>();
        private readonly List<int> _indices = new List<int>();

        public int AddVertex(Vector3 position, Vector3 normal)
        {
            MeshVertex vertex = new MeshVertex();
            vertex.Position = position;
            vertex.Normal = normal;
            _vertices.Add(vertex);
            return _vertices.Count - 1;
        }

        public Vector3 NormalSum(int a, int b, int c)
        {
            return _vertices[a].Normal + _vertices[b].Normal + _vertices[c].Normal;
        }

        /// <summary>
        /// Adds the triangle wound clockwise as seen from the side <paramref name="outward"/>
        /// points to (Direct3D's front face: (b - a) x (c - a) points outward).
        /// </summary>
        public void AddTriangle(int a, int b, int c, Vector3 outward)
        {
            Vector3 pa = _vertices[a].Position;
            N.Vector3 cross = N.Vector3.Cross((_vertices[b].Position - pa).ToNumerics(), (_vertices[c].Position - pa).ToNumerics());
            float dot = N.Vector3.Dot(cross, outward.ToNumerics());

            _indices.Add(a);
            if (dot >= 0)
            {
                _indices.Add(b);
                _indices.Add(c);
            }
            else
            {
                _indices.Add(c);
                _indices.Add(b);
            }
        }

        public Mesh ToMesh(MeshFlags options, VertexFormats format)
        {
            return new Mesh(options, format, _vertices.ToArray(), _indices.ToArray());
        }
    }
}
