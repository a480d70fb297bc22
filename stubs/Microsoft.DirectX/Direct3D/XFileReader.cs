// Stand-in for Managed DirectX 9 (it is not the real library): the reader behind Mesh.FromFile and
// Mesh.FromStream, for the text form of DirectX .x files. It reads data objects generically
// (name, data values, child objects and references) and then takes from them the Mesh,
// MeshNormals, MeshTextureCoords, MeshMaterialList, Material, TextureFilename, Frame and
// FrameTransformMatrix objects; templates, comments and all other objects are skipped.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using N = System.Numerics;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>The merged content of a .x file, ready to become a Mesh.</summary>
    internal sealed class XFileMesh
    {
        public readonly List<MeshVertex> Vertices = new List<MeshVertex>();
        public readonly List<int> Indices = new List<int>();
        public readonly List<ExtendedMaterial> Materials = new List<ExtendedMaterial>();
        public VertexFormats VertexFormat = VertexFormats.Position;
    }

    internal static class XFileReader
    {
        private const int HeaderLength = 16;

        public static XFileMesh Read(Stream stream, string source)
        {
            string text;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                text = reader.ReadToEnd();
            }

            if (text.Length < HeaderLength || !text.StartsWith("xof ", StringComparison.Ordinal))
            {
                throw Error(source, "it does not start with the .x header \"xof \"");
            }
            string format = text.Substring(8, 4);
            if (format != "txt ")
            {
                throw Error(source, "only text .x files (format \"txt \") are read by the stand-in, not \"" + format.Trim() + "\"");
            }

            try
            {
                List<XToken> tokens = Tokenize(text, HeaderLength);
                int position = 0;
                List<XObject> objects = ParseBody(tokens, ref position);

                Dictionary<string, XObject> named = new Dictionary<string, XObject>(StringComparer.Ordinal);
                CollectNames(objects, named);

                List<MeshPart> parts = new List<MeshPart>();
                CollectMeshes(objects, Matrix.Identity, named, parts);
                if (parts.Count == 0)
                {
                    throw new FormatException("it holds no Mesh");
                }
                return Merge(parts);
            }
            catch (FormatException exception)
            {
                throw Error(source, exception.Message);
            }
        }

        private static DirectXException Error(string source, string reason)
        {
            return new DirectXException(string.Format("Cannot read the .x mesh from {0}: {1}.", source, reason));
        }

        #region Tokens and objects

        private enum XTokenKind
        {
            Word,
            Number,
            String,
            Guid,
            Open,
            Close,
            Separator,
            Other,
        }

        private struct XToken
        {
            public XTokenKind Kind;
            public string Text;
            public double Number;
        }

        /// <summary>A data object (or, with IsReference, a reference to a named one).</summary>
        private sealed class XObject
        {
            public string Type;
            public string Name;
            public bool IsReference;
            public readonly List<object> Data = new List<object>();
            public readonly List<XObject> Children = new List<XObject>();

            public XObject FindChild(string type)
            {
                foreach (XObject child in Children)
                {
                    if (!child.IsReference && string.Equals(child.Type, type, StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }
                }
                return null;
            }
        }

        private static List<XToken> Tokenize(string text, int start)
        {
            List<XToken> tokens = new List<XToken>();
            int i = start;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '#' || (c == '/' && i + 1 < text.Length && text[i + 1] == '/'))
                {
                    while (i < text.Length && text[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    if (end < 0)
                    {
                        throw new FormatException("a string is not closed");
                    }
                    tokens.Add(new XToken { Kind = XTokenKind.String, Text = text.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                }
                else if (c == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end < 0)
                    {
                        throw new FormatException("a GUID is not closed");
                    }
                    tokens.Add(new XToken { Kind = XTokenKind.Guid, Text = text.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                }
                else if (c == '{')
                {
                    tokens.Add(new XToken { Kind = XTokenKind.Open, Text = "{" });
                    i++;
                }
                else if (c == '}')
                {
                    tokens.Add(new XToken { Kind = XTokenKind.Close, Text = "}" });
                    i++;
                }
                else if (c == ';' || c == ',')
                {
                    tokens.Add(new XToken { Kind = XTokenKind.Separator, Text = c.ToString() });
                    i++;
                }
                else if (IsWordChar(c))
                {
                    int begin = i;
                    while (i < text.Length && IsWordChar(text[i]))
                    {
                        i++;
                    }
                    string word = text.Substring(begin, i - begin);
                    double number;
                    if ((char.IsDigit(word[0]) || word[0] == '-' || word[0] == '+' || word[0] == '.') &&
                        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        tokens.Add(new XToken { Kind = XTokenKind.Number, Text = word, Number = number });
                    }
                    else
                    {
                        tokens.Add(new XToken { Kind = XTokenKind.Word, Text = word });
                    }
                }
                else
                {
                    tokens.Add(new XToken { Kind = XTokenKind.Other, Text = c.ToString() });
                    i++;
                }
            }
            return tokens;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '+' || c == '.';
        }

        /// <summary>
        /// Reads data values, child objects and references up to the closing brace of
        /// <paramref name="owner"/> (or, at the top level, without an owner, the end); returns the
        /// objects, and fills the owner's data.
        /// </summary>
        private static List<XObject> ParseBody(List<XToken> tokens, ref int position, XObject owner = null)
        {
            bool topLevel = owner == null;
            List<XObject> objects = topLevel ? new List<XObject>() : owner.Children;
            while (true)
            {
                if (position >= tokens.Count)
                {
                    if (topLevel)
                    {
                        return objects;
                    }
                    throw new FormatException("a data object is not closed");
                }

                XToken token = tokens[position];
                switch (token.Kind)
                {
                    case XTokenKind.Close:
                        if (topLevel)
                        {
                            throw new FormatException("there is a '}' without a matching '{'");
                        }
                        position++;
                        return objects;

                    case XTokenKind.Separator:
                    case XTokenKind.Guid:
                    case XTokenKind.Other:
                        position++;
                        break;

                    case XTokenKind.Number:
                        if (owner != null)
                        {
                            owner.Data.Add(token.Number);
                        }
                        position++;
                        break;

                    case XTokenKind.String:
                        if (owner != null)
                        {
                            owner.Data.Add(token.Text);
                        }
                        position++;
                        break;

                    case XTokenKind.Open:
                        objects.Add(ParseReference(tokens, ref position));
                        break;

                    case XTokenKind.Word:
                        if (token.Text == "template")
                        {
                            // Template declarations are only skipped, unlike D3DX, which reads
                            // them and uses them to interpret data objects. Here each object's
                            // values are taken in order by the Read methods below, so their
                            // layouts are fixed in code.
                            SkipTemplate(tokens, ref position);
                        }
                        else if (StartsObject(tokens, position))
                        {
                            objects.Add(ParseObject(tokens, ref position));
                        }
                        else
                        {
                            // A bare word in data (e.g. an unbraced reference) is kept as text.
                            if (owner != null)
                            {
                                owner.Data.Add(token.Text);
                            }
                            position++;
                        }
                        break;
                }
            }
        }

        /// <summary>Type '{', Type Name '{' or Type [Name] &lt;guid&gt; '{'.</summary>
        private static bool StartsObject(List<XToken> tokens, int position)
        {
            int next = position + 1;
            if (next < tokens.Count && (tokens[next].Kind == XTokenKind.Word || tokens[next].Kind == XTokenKind.Number))
            {
                next++;
            }
            if (next < tokens.Count && tokens[next].Kind == XTokenKind.Guid)
            {
                next++;
            }
            return next < tokens.Count && tokens[next].Kind == XTokenKind.Open;
        }

        private static XObject ParseObject(List<XToken> tokens, ref int position)
        {
            XObject obj = new XObject();
            obj.Type = tokens[position++].Text;
            if (tokens[position].Kind == XTokenKind.Word || tokens[position].Kind == XTokenKind.Number)
            {
                obj.Name = tokens[position++].Text;
            }
            if (tokens[position].Kind == XTokenKind.Guid)
            {
                position++;
            }
            position++; // '{'
            ParseBody(tokens, ref position, obj);
            return obj;
        }

        /// <summary>'{' Name [guid] '}', or '{' guid '}'.</summary>
        private static XObject ParseReference(List<XToken> tokens, ref int position)
        {
            XObject reference = new XObject();
            reference.IsReference = true;
            position++; // '{'
            while (position < tokens.Count && tokens[position].Kind != XTokenKind.Close)
            {
                if (reference.Name == null && (tokens[position].Kind == XTokenKind.Word || tokens[position].Kind == XTokenKind.Number))
                {
                    reference.Name = tokens[position].Text;
                }
                else if (tokens[position].Kind == XTokenKind.Open)
                {
                    throw new FormatException("a reference holds a '{'");
                }
                position++;
            }
            if (position >= tokens.Count)
            {
                throw new FormatException("a reference is not closed");
            }
            position++; // '}'
            return reference;
        }

        private static void SkipTemplate(List<XToken> tokens, ref int position)
        {
            while (position < tokens.Count && tokens[position].Kind != XTokenKind.Open)
            {
                position++;
            }
            int depth = 0;
            while (position < tokens.Count)
            {
                XTokenKind kind = tokens[position++].Kind;
                if (kind == XTokenKind.Open)
                {
                    depth++;
                }
                else if (kind == XTokenKind.Close && --depth == 0)
                {
                    return;
                }
            }
            throw new FormatException("a template is not closed");
        }

        private static void CollectNames(List<XObject> objects, Dictionary<string, XObject> named)
        {
            foreach (XObject obj in objects)
            {
                if (obj.IsReference)
                {
                    continue;
                }
                if (obj.Name != null && !named.ContainsKey(obj.Name))
                {
                    named.Add(obj.Name, obj);
                }
                CollectNames(obj.Children, named);
            }
        }

        #endregion

        #region Meshes

        /// <summary>One Mesh object, with its faces already split into triangles.</summary>
        private sealed class MeshPart
        {
            public readonly List<MeshVertex> Vertices = new List<MeshVertex>();
            public readonly List<int> Indices = new List<int>();
            public readonly List<ExtendedMaterial> Materials = new List<ExtendedMaterial>();
            public bool HasNormals;
            public bool HasTextureCoords;
        }

        /// <summary>Reads the numbers of a data object in order.</summary>
        private sealed class NumberReader
        {
            private readonly XObject _obj;
            private int _index;

            public NumberReader(XObject obj)
            {
                _obj = obj;
            }

            public float NextFloat()
            {
                if (_index >= _obj.Data.Count)
                {
                    throw new FormatException(_obj.Type + " has fewer values than its counts announce");
                }
                object value = _obj.Data[_index++];
                if (!(value is double))
                {
                    throw new FormatException(_obj.Type + " holds \"" + value + "\" where a number belongs");
                }
                return (float)(double)value;
            }

            public int NextCount(int max)
            {
                float value = NextFloat();
                if (value < 0 || value != Math.Floor(value) || value > max)
                {
                    throw new FormatException(_obj.Type + " holds " + value + " where a count or index from 0 to " + max + " belongs");
                }
                return (int)value;
            }

            public string NextString()
            {
                if (_index >= _obj.Data.Count)
                {
                    throw new FormatException(_obj.Type + " has no value");
                }
                return Convert.ToString(_obj.Data[_index++], CultureInfo.InvariantCulture);
            }
        }

        private static void CollectMeshes(List<XObject> objects, Matrix transform, Dictionary<string, XObject> named, List<MeshPart> parts)
        {
            foreach (XObject obj in objects)
            {
                if (obj.IsReference)
                {
                    continue;
                }
                if (string.Equals(obj.Type, "Mesh", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(ReadMesh(obj, transform, named));
                }
                else if (string.Equals(obj.Type, "Frame", StringComparison.OrdinalIgnoreCase))
                {
                    Matrix local = Matrix.Identity;
                    XObject frameMatrix = obj.FindChild("FrameTransformMatrix");
                    if (frameMatrix != null)
                    {
                        NumberReader numbers = new NumberReader(frameMatrix);
                        local.M11 = numbers.NextFloat(); local.M12 = numbers.NextFloat(); local.M13 = numbers.NextFloat(); local.M14 = numbers.NextFloat();
                        local.M21 = numbers.NextFloat(); local.M22 = numbers.NextFloat(); local.M23 = numbers.NextFloat(); local.M24 = numbers.NextFloat();
                        local.M31 = numbers.NextFloat(); local.M32 = numbers.NextFloat(); local.M33 = numbers.NextFloat(); local.M34 = numbers.NextFloat();
                        local.M41 = numbers.NextFloat(); local.M42 = numbers.NextFloat(); local.M43 = numbers.NextFloat(); local.M44 = numbers.NextFloat();
                    }
                    // A child frame's matrix applies first, then its parents'.
                    CollectMeshes(obj.Children, local * transform, named, parts);
                }
            }
        }

        private static MeshPart ReadMesh(XObject mesh, Matrix transform, Dictionary<string, XObject> named)
        {
            NumberReader numbers = new NumberReader(mesh);
            Vector3[] positions = ReadVectors(numbers);
            int vertexCount = positions.Length;
            int[][] faces = ReadFaces(numbers, vertexCount);

            // Normals: one list of normals and, per face, the normal of each corner.
            Vector3[] normals = null;
            int[][] normalFaces = null;
            XObject meshNormals = mesh.FindChild("MeshNormals");
            if (meshNormals != null)
            {
                NumberReader normalNumbers = new NumberReader(meshNormals);
                normals = ReadVectors(normalNumbers);
                normalFaces = ReadFaces(normalNumbers, normals.Length);
                if (normalFaces.Length != faces.Length)
                {
                    throw new FormatException("MeshNormals has " + normalFaces.Length + " faces, the Mesh " + faces.Length);
                }
                for (int f = 0; f < faces.Length; f++)
                {
                    if (normalFaces[f].Length != faces[f].Length)
                    {
                        throw new FormatException("face " + f + " has " + faces[f].Length + " corners in the Mesh but " + normalFaces[f].Length + " in MeshNormals");
                    }
                }
            }

            // Texture coordinates: one pair per vertex.
            float[] textureCoords = null;
            XObject meshTextureCoords = mesh.FindChild("MeshTextureCoords");
            if (meshTextureCoords != null)
            {
                NumberReader coordNumbers = new NumberReader(meshTextureCoords);
                int coordCount = coordNumbers.NextCount(int.MaxValue);
                if (coordCount != vertexCount)
                {
                    throw new FormatException("MeshTextureCoords has " + coordCount + " coordinates for " + vertexCount + " vertices");
                }
                textureCoords = new float[coordCount * 2];
                for (int i = 0; i < textureCoords.Length; i++)
                {
                    textureCoords[i] = coordNumbers.NextFloat();
                }
            }

            MeshPart part = new MeshPart();
            part.HasNormals = normals != null;
            part.HasTextureCoords = textureCoords != null;
            bool transformed = !transform.ToNumerics().IsIdentity;

            for (int i = 0; i < vertexCount; i++)
            {
                MeshVertex vertex = new MeshVertex();
                vertex.Position = transformed ? Vector3.TransformCoordinate(positions[i], transform) : positions[i];
                if (textureCoords != null)
                {
                    vertex.Tu = textureCoords[i * 2];
                    vertex.Tv = textureCoords[i * 2 + 1];
                }
                part.Vertices.Add(vertex);
            }

            // A vertex takes the normal of the first corner that uses it; a corner using it with
            // another normal gets a copy of the vertex with that normal, added at the end.
            int[] normalOfVertex = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                normalOfVertex[i] = -1;
            }
            Dictionary<long, int> splitVertices = new Dictionary<long, int>();

            for (int f = 0; f < faces.Length; f++)
            {
                int[] corners = new int[faces[f].Length];
                for (int c = 0; c < corners.Length; c++)
                {
                    int vertexIndex = faces[f][c];
                    if (normals != null)
                    {
                        int normalIndex = normalFaces[f][c];
                        if (normalOfVertex[vertexIndex] == -1)
                        {
                            normalOfVertex[vertexIndex] = normalIndex;
                            SetNormal(part, vertexIndex, normals[normalIndex], transform, transformed);
                        }
                        else if (normalOfVertex[vertexIndex] != normalIndex)
                        {
                            long key = ((long)vertexIndex << 32) | (uint)normalIndex;
                            int copy;
                            if (!splitVertices.TryGetValue(key, out copy))
                            {
                                part.Vertices.Add(part.Vertices[vertexIndex]);
                                copy = part.Vertices.Count - 1;
                                SetNormal(part, copy, normals[normalIndex], transform, transformed);
                                splitVertices.Add(key, copy);
                            }
                            vertexIndex = copy;
                        }
                    }
                    corners[c] = vertexIndex;
                }

                // Polygons become fans of triangles in their own winding order.
                for (int c = 1; c + 1 < corners.Length; c++)
                {
                    part.Indices.Add(corners[0]);
                    part.Indices.Add(corners[c]);
                    part.Indices.Add(corners[c + 1]);
                }
            }

            XObject materialList = mesh.FindChild("MeshMaterialList");
            if (materialList != null)
            {
                NumberReader materialNumbers = new NumberReader(materialList);
                int materialCount = materialNumbers.NextCount(int.MaxValue);
                int faceIndexCount = materialNumbers.NextCount(int.MaxValue);
                for (int i = 0; i < faceIndexCount; i++)
                {
                    materialNumbers.NextCount(Math.Max(materialCount - 1, 0));
                }

                foreach (XObject child in materialList.Children)
                {
                    XObject material = child;
                    if (child.IsReference)
                    {
                        if (child.Name == null || !named.TryGetValue(child.Name, out material))
                        {
                            throw new FormatException("MeshMaterialList refers to a material \"" + child.Name + "\" that the file does not hold");
                        }
                    }
                    if (string.Equals(material.Type, "Material", StringComparison.OrdinalIgnoreCase))
                    {
                        part.Materials.Add(ReadMaterial(material));
                    }
                }
                if (part.Materials.Count != materialCount)
                {
                    throw new FormatException("MeshMaterialList announces " + materialCount + " materials but holds " + part.Materials.Count);
                }
            }

            return part;
        }

        /// <summary>Reads a count and that many three-component vectors.</summary>
        private static Vector3[] ReadVectors(NumberReader numbers)
        {
            Vector3[] vectors = new Vector3[numbers.NextCount(int.MaxValue)];
            for (int i = 0; i < vectors.Length; i++)
            {
                vectors[i] = new Vector3(numbers.NextFloat(), numbers.NextFloat(), numbers.NextFloat());
            }
            return vectors;
        }

        /// <summary>Reads a face count and, per face, its corner count and vertex indices.</summary>
        private static int[][] ReadFaces(NumberReader numbers, int vertexCount)
        {
            int faceCount = numbers.NextCount(int.MaxValue);
            int[][] faces = new int[faceCount][];
            for (int f = 0; f < faceCount; f++)
            {
                int cornerCount = numbers.NextCount(int.MaxValue);
                if (cornerCount < 3)
                {
                    throw new FormatException("face " + f + " has fewer than three corners");
                }
                faces[f] = new int[cornerCount];
                for (int c = 0; c < cornerCount; c++)
                {
                    faces[f][c] = numbers.NextCount(vertexCount - 1);
                }
            }
            return faces;
        }

        private static void SetNormal(MeshPart part, int vertexIndex, Vector3 normal, Matrix transform, bool transformed)
        {
            if (transformed)
            {
                // Direction only: the upper 3x3 of the frame matrix, then unit length again.
                N.Vector3 turned = N.Vector3.TransformNormal(normal.ToNumerics(), transform.ToNumerics());
                normal = Vector3.FromNumerics(turned.Length() > 0 ? N.Vector3.Normalize(turned) : turned);
            }
            MeshVertex vertex = part.Vertices[vertexIndex];
            vertex.Normal = normal;
            part.Vertices[vertexIndex] = vertex;
        }

        /// <summary>Material: face colour RGBA, power, specular RGB, emissive RGB, then an optional TextureFilename.</summary>
        private static ExtendedMaterial ReadMaterial(XObject material)
        {
            NumberReader numbers = new NumberReader(material);
            float r = numbers.NextFloat(), g = numbers.NextFloat(), b = numbers.NextFloat(), a = numbers.NextFloat();
            // Power and specular colour are read past and dropped, where D3DX keeps them in the
            // loaded material. Only diffuse (with its alpha) and emissive reach the
            // ExtendedMaterial.
            numbers.NextFloat(); // power
            numbers.NextFloat(); numbers.NextFloat(); numbers.NextFloat(); // specular
            float er = numbers.NextFloat(), eg = numbers.NextFloat(), eb = numbers.NextFloat();

            ExtendedMaterial extended = new ExtendedMaterial();
            extended.Material3D.Diffuse = ToColor(a, r, g, b);
            extended.Material3D.Emissive = ToColor(1f, er, eg, eb);

            XObject textureFilename = material.FindChild("TextureFilename");
            if (textureFilename != null)
            {
                string file = new NumberReader(textureFilename).NextString();
                extended.TextureFilename = file.Length > 0 ? file : null;
            }
            return extended;
        }

        private static Color ToColor(float a, float r, float g, float b)
        {
            return Color.FromArgb(ToByte(a), ToByte(r), ToByte(g), ToByte(b));
        }

        private static int ToByte(float value)
        {
            return (int)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f);
        }

        /// <summary>Joins the parts; a part without materials shares one grey default material.</summary>
        private static XFileMesh Merge(List<MeshPart> parts)
        {
            XFileMesh result = new XFileMesh();
            bool normals = false, textureCoords = false, hasDefaultMaterial = false;

            foreach (MeshPart part in parts)
            {
                normals |= part.HasNormals;
                textureCoords |= part.HasTextureCoords;

                int offset = result.Vertices.Count;
                result.Vertices.AddRange(part.Vertices);
                foreach (int index in part.Indices)
                {
                    result.Indices.Add(index + offset);
                }

                if (part.Materials.Count > 0)
                {
                    result.Materials.AddRange(part.Materials);
                }
                else if (!hasDefaultMaterial)
                {
                    ExtendedMaterial grey = new ExtendedMaterial();
                    grey.Material3D.Diffuse = Color.FromArgb(255, 128, 128, 128);
                    result.Materials.Add(grey);
                    hasDefaultMaterial = true;
                }
            }

            result.VertexFormat = VertexFormats.Position
                | (normals ? VertexFormats.Normal : 0)
                | (textureCoords ? VertexFormats.Texture1 : 0);
            return result;
        }

        #endregion
    }
}
