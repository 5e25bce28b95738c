/*
 * Holds a surface as a list of coordinate arrays and a list of zero-based vertex index arrays, and
 * writes it as Wavefront OBJ text, all vertices first and then all faces. Numbers are formatted
 * into one stack buffer with invariant culture, so most values reach the writer without an
 * intermediate string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MetaFOAM
{
    /// <summary>
    /// Simple surface mesh made of vertices and triangle or quad faces
    /// (zero-based vertex indices), written in Wavefront OBJ format.
    /// </summary>
    public class OBJMesh
    {
        public List<double[]> Vertices { get; } = new List<double[]>();
        public List<int[]> Faces { get; } = new List<int[]>();

        public OBJMesh()
        {
        }

        /// <summary>
        /// Keeps the caller's lists themselves, so later changes to them show up in this mesh.
        /// </summary>
        public OBJMesh(List<double[]> vertices, List<int[]> faces)
        {
            Vertices = vertices;
            Faces = faces;
        }

        public OBJMesh(OBJMesh toCopy)
        {
            // Copies the lists but not the arrays in them. Editing a vertex array in place changes
            // both meshes, while adding or removing entries changes only one.
            Vertices = new List<double[]>(toCopy.Vertices);
            Faces = new List<int[]>(toCopy.Faces);
        }

        public void Write(string filePath)
        {
            using (var writer = new StreamWriter(filePath, false, Encoding.ASCII, 65536))
            {
                // 32 characters hold any int (at most 11) and typical double text. Anything longer
                // goes through the ToString fallback.
                Span<char> buffer = stackalloc char[32];

                foreach (double[] vertex in Vertices)
                {
                    writer.Write("v ");
                    // Only the first three entries of each vertex are written. A shorter array
                    // throws partway through the write.
                    for (int i = 0; i < 3; i++)
                    {
                        if (i > 0)
                            writer.Write(" ");
                        WriteDouble(writer, vertex[i], buffer);
                    }
                    writer.WriteLine();
                }

                foreach (int[] face in Faces)
                {
                    // Any face that is not a triangle or a quad stops the write with an exception,
                    // after the vertices and earlier faces have already gone to the writer.
                    if (face.Length != 3 && face.Length != 4)
                        throw new Exception("Face with more than 4 vertices found. Not implemented yet.");

                    // OBJ indices are one-based.
                    writer.Write("f ");
                    for (int i = 0; i < face.Length; i++)
                    {
                        if (i > 0)
                            writer.Write(" ");
                        // Zero-based index 0 is written as 1.
                        WriteInt(writer, face[i] + 1, buffer);
                    }
                    writer.WriteLine();
                }
            }
        }

        private static void WriteDouble(StreamWriter writer, double value, Span<char> buffer)
        {
            // TryFormat returns false when the text does not fit the buffer, and the line after
            // the block then writes it through ToString instead.
            if (value.TryFormat(buffer, out int written, default, CultureInfo.InvariantCulture))
            {
                writer.Write(buffer.Slice(0, written));
                return;
            }
            writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void WriteInt(StreamWriter writer, int value, Span<char> buffer)
        {
            if (value.TryFormat(buffer, out int written, default, CultureInfo.InvariantCulture))
            {
                writer.Write(buffer.Slice(0, written));
                return;
            }
            writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
