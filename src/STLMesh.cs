/*
 * Reads ASCII STL into the vertex and face lists inherited from OBJMesh, appends one mesh to
 * another, and writes the result back as ASCII STL. When reading, each outer loop … endloop block
 * becomes one face that indexes the vertices added since the loop began, and shared corners are
 * not merged. Append shifts the other mesh's face indices past the existing vertices. WriteSTL
 * fans every face into triangles and computes a unit normal for each one. Numbers are parsed and
 * formatted with the invariant culture, so files read the same under any locale.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MetaFOAM
{
    /// <summary>
    /// A surface mesh read from and written to ASCII STL.
    /// </summary>
    public class STLMesh : OBJMesh
    {
        public STLMesh()
        {
        }

        /// <summary>Reads an ASCII STL file: one face per facet loop.</summary>
        public STLMesh(string filePath)
        {
            // Vertex count at the latest "outer" line; endloop turns every vertex added after that
            // point into one face.
            int loopStart = 0;
            foreach (string line in File.ReadLines(filePath))
            {
                // A null separator array splits on any whitespace, so indentation and repeated
                // spaces produce no empty tokens.
                string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (parts[0] == "outer")
                {
                    loopStart = Vertices.Count;
                }
                else if (parts[0] == "vertex")
                {
                    // Only the first three numbers after "vertex" are kept; any extra tokens on
                    // the line are ignored.
                    Vertices.Add(parts.Skip(1).Take(3).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray());
                }
                else if (parts[0] == "endloop")
                {
                    // Example: with 3 vertices read earlier and 3 read in this loop, the face is
                    // {3, 4, 5}. A closed box of 12 facets therefore reads as 36 vertices.
                    Faces.Add(Enumerable.Range(loopStart, Vertices.Count - loopStart).ToArray());
                }
            }
        }

        /// <summary>Adds the other mesh's vertices and faces to this one.</summary>
        public void Append(STLMesh other)
        {
            // Example: if this mesh has 8 vertices, another mesh's face {0, 1, 2} is stored here
            // as {8, 9, 10}.
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            Faces.AddRange(other.Faces.Select(f => f.Select(i => i + offset).ToArray()));
        }

        /// <summary>Writes the mesh as ASCII STL; quads are split into two triangles.</summary>
        public void WriteSTL(string filePath)
        {
            // The solid name comes from the file name, so writing to "house.stl" gives "solid
            // house" and "endsolid house".
            string name = Path.GetFileNameWithoutExtension(filePath);
            using StreamWriter writer = new StreamWriter(filePath);
            writer.WriteLine($"solid {name}");
            foreach (int[] face in Faces)
            {
                // Fan triangulation: a face with n indices gives n − 2 triangles that all share
                // face[0], so a quad {0,1,2,3} becomes (0,1,2) and (0,2,3). Faces with fewer than
                // three indices write nothing.
                for (int k = 1; k + 1 < face.Length; k++)
                {
                    double[] a = Vertices[face[0]], b = Vertices[face[k]], c = Vertices[face[k + 1]];
                    double[] u = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
                    double[] v = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
                    // Cross product u × v, so the normal follows the right-hand rule for the
                    // corner order a, b, c.
                    double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
                    double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                    // A degenerate triangle has a zero-length normal, which is written unscaled as
                    // "0 0 0" so nothing is divided by zero.
                    if (length > 0)
                    {
                        n = n.Select(x => x / length).ToArray();
                    }
                    writer.WriteLine($"  facet normal {Format(n)}");
                    writer.WriteLine("    outer loop");
                    writer.WriteLine($"      vertex {Format(a)}");
                    writer.WriteLine($"      vertex {Format(b)}");
                    writer.WriteLine($"      vertex {Format(c)}");
                    writer.WriteLine("    endloop");
                    writer.WriteLine("  endfacet");
                }
            }
            writer.WriteLine($"endsolid {name}");
        }

        private static string Format(double[] p)
        {
            return string.Join(" ", p.Take(3).Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
