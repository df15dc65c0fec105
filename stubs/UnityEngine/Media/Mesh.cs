// Stand-in for the Unity engine (not Unity itself): Mesh with positions, submeshes and one index
// buffer, its GPU buffers (GraphicsBuffer) as raw bytes, and UnityEngine.Rendering's mesh types.
// As in Unity, a mesh that is not readable (UploadMeshData(true)) refuses its vertices and indices
// to scripts, while its GPU buffers can still be read.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so a copy made by Instantiate is separate.
        private Vector3[] _vertices = new Vector3[0];
        private int[] _indices = new int[0];
        private SubMeshDescriptor[] _subMeshes = { new SubMeshDescriptor(0, 0) };
        private bool _readable = true;

        public Mesh() { }

        public bool isReadable => _readable;
        public int vertexCount => _vertices.Length;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get
            {
                if (!Readable("vertices")) return new Vector3[0];
                return (Vector3[])_vertices.Clone();
            }
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                var subs = new SubMeshDescriptor[value];
                for (int i = 0; i < value; i++) subs[i] = i < _subMeshes.Length ? _subMeshes[i] : new SubMeshDescriptor(_indices.Length, 0);
                _subMeshes = subs;
            }
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubMesh(index);
            return _subMeshes[index];
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubMesh(submesh);
            return _subMeshes[submesh].topology;
        }

        public int[] GetIndices(int submesh)
        {
            CheckSubMesh(submesh);
            if (!Readable("indices")) return new int[0];
            return Indices(submesh);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        // The submesh's indices are replaced; the index buffer keeps the submeshes in order.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Indices are not checked against vertexCount here, while Unity refuses indices that
            // point past the vertices and logs an error.
            CheckSubMesh(submesh);
            indices = indices ?? new int[0];
            var all = new List<int>();
            var subs = (SubMeshDescriptor[])_subMeshes.Clone();
            for (int i = 0; i < subs.Length; i++)
            {
                int[] part = i == submesh ? indices : RawIndices(subs[i]);
                SubMeshDescriptor d = i == submesh ? new SubMeshDescriptor(0, 0, topology) { baseVertex = baseVertex } : subs[i];
                d.indexStart = all.Count;
                d.indexCount = part.Length;
                all.AddRange(part);
                subs[i] = d;
            }
            _indices = all.ToArray();
            _subMeshes = subs;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes here, and the arrays stay in memory, which is why
            // GetVertexBuffer and GetIndexBuffer can still build their bytes afterwards. Unity
            // frees its own CPU copy of the data.
            if (markNoLongerReadable) _readable = false;
        }

        // GPU layout: one stream (0) holding the positions, three 32-bit floats per vertex.
        public int GetVertexAttributeStream(VertexAttribute attr) => attr == VertexAttribute.Position && _vertices.Length > 0 ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => attr == VertexAttribute.Position && _vertices.Length > 0 ? 3 : 0;
        public int GetVertexAttributeOffset(VertexAttribute attr) => attr == VertexAttribute.Position && _vertices.Length > 0 ? 0 : -1;
        public int GetVertexBufferStride(int stream) => stream == 0 && _vertices.Length > 0 ? 12 : 0;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || _vertices.Length == 0) throw new IndexOutOfRangeException("Specified vertex buffer index (" + index + ") out of range");
            var bytes = new byte[_vertices.Length * 12];
            for (int i = 0; i < _vertices.Length; i++)
            {
                BitConverter.GetBytes(_vertices[i].x).CopyTo(bytes, i * 12);
                BitConverter.GetBytes(_vertices[i].y).CopyTo(bytes, i * 12 + 4);
                BitConverter.GetBytes(_vertices[i].z).CopyTo(bytes, i * 12 + 8);
            }
            return new GraphicsBuffer(bytes, _vertices.Length, 12);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[_indices.Length * size];
            for (int i = 0; i < _indices.Length; i++)
            {
                if (size == 2) BitConverter.GetBytes((ushort)_indices[i]).CopyTo(bytes, i * 2);
                else BitConverter.GetBytes(_indices[i]).CopyTo(bytes, i * 4);
            }
            return new GraphicsBuffer(bytes, _indices.Length, size);
        }

        private bool Readable(string what)
        {
            if (_readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)", this);
            return false;
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
        }

        private int[] RawIndices(SubMeshDescriptor d)
        {
            var part = new int[d.indexCount];
            if (d.indexStart + d.indexCount <= _indices.Length) Array.Copy(_indices, d.indexStart, part, 0, d.indexCount);
            return part;
        }

        // Indices of a submesh with its base vertex added, as GetIndices gives them.
        private int[] Indices(int submesh)
        {
            SubMeshDescriptor d = _subMeshes[submesh];
            int[] part = RawIndices(d);
            for (int i = 0; i < part.Length; i++) part[i] += d.baseVertex;
            return part;
        }
    }

    // A GPU buffer: raw bytes that GetData copies into any array of plain values.
    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] _bytes;

        internal GraphicsBuffer(byte[] bytes, int count, int stride)
        {
            _bytes = bytes;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (_bytes == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(_bytes, 0, data, 0, Math.Min(_bytes.Length, Buffer.ByteLength(data)));
        }

        public void Release() => _bytes = null;
        public void Dispose() => Release();
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }
}
