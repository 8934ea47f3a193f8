/*
 * Moves triangle geometry between Unity meshes, binary STL and ASCII STL files, and reads and
 * writes a small text format of scaling values. CollectVectors flattens meshes into a flat array
 * with three consecutive vectors per triangle. The write methods rotate each vector by totalquat
 * and add an offset from getOffsetFromMinMax. The read methods undo this with totalquatI.
 * AllExport and NewExport build scaled copies from masterGalteto, which the constructor loads, and
 * write each copy to its own file.
 */
using UnityEngine;
using System.IO;
using System.Globalization;
using System.Linq;
using Assets.Script;
using System;

namespace AssemblyCSharp {
    public class Export {
        /// <summary>
        /// Submeshes whose material has exactly this name contribute no triangles; names from
        /// renderer.materials are those of the instantiated materials, which carry the "
        /// (Instance)" suffix.
        /// </summary>
        public const string PROXY_MAT_NAME = "proxy (Instance)";

        private MorphGalteto masterGalteto;

        public Export()
        {
            masterGalteto = MorphGalteto.LoadFromAssets();
        }

        /// <summary>
        /// Applied to every vertex on write and undone by totalquatI on read, so a write followed
        /// by a read restores the original orientation.
        /// </summary>
        public static Quaternion totalquat = Quaternion.Euler(0.0f, 90.0f, 90.0f);
        public static Quaternion totalquatI = Quaternion.Inverse(totalquat);

        /// <summary>
        /// meshes[o] must belong to gos[o], and each submesh index must have a matching material.
        /// Only the object's local position, rotation and scale are applied, in that order: scale,
        /// then rotate, then offset. Parent transforms are not used.
        /// </summary>
        public static Vector3[] CollectVectors(GameObject[] gos, Mesh[] meshes)
        {
            int t = 0;
            for (int o = 0; o < gos.Length; o++) {
                for (int sm = 0; sm < meshes[o].subMeshCount; sm++) {
                    // Index entries are counted, three per triangle, so t equals the number of
                    // vectors the second pass writes, and the array fills exactly.
                    t += (gos[o].renderer.materials[sm].name != PROXY_MAT_NAME ? meshes[o].GetTriangles(sm).Length : 0);
                }
            }
            Vector3[] allvectors = new Vector3[t];
            int curind = 0;
            for (int o = 0; o < gos.Length; o++) {
                Vector3 offset = gos[o].transform.localPosition;
                Vector3 scale = gos[o].transform.localScale;
                Quaternion rot = gos[o].transform.localRotation;
                for (int sm = 0; sm < meshes[o].subMeshCount; sm++) {
                    if (gos[o].renderer.materials[sm].name != PROXY_MAT_NAME) {
                        int[] tr = meshes[o].GetTriangles(sm);
                        Vector3[] ve = meshes[o].vertices;
                        for (int k = 0, ew = tr.Length / 3; k < ew; k++) {
                            allvectors[curind++] = offset + rot * Vector3.Scale(ve[tr[k * 3]], scale);
                            allvectors[curind++] = offset + rot * Vector3.Scale(ve[tr[k * 3 + 1]], scale);
                            allvectors[curind++] = offset + rot * Vector3.Scale(ve[tr[k * 3 + 2]], scale);
                        }
                    }
                }
            }
            return allvectors;
        }

        /// <summary>
        /// Returns the negated minimum rotated x and z, so adding it after rotation puts the
        /// smallest x and z at 0 and leaves y unchanged; a rotated minimum x of -2.5 gives xoff
        /// 2.5. Min throws InvalidOperationException on an empty array.
        /// </summary>
        public static Vector3 getOffsetFromMinMax(Vector3[] allvectors)
        {
            float xoff = -allvectors.Min(x => (totalquat * x).x);
            float zoff = -allvectors.Min(x => (totalquat * x).z);
            return new Vector3(xoff, 0, zoff);
        }

        /// <summary>
        /// Same as the single-array overload, but taken over all arrays together; any empty inner
        /// array makes its inner Min throw.
        /// </summary>
        public static Vector3 getOffsetFromMinMax(Vector3[][] allvectors)
        {
            float xoff = -allvectors.Min(y => y.Min(x => (totalquat * x).x));
            float zoff = -allvectors.Min(y => y.Min(x => (totalquat * x).z));
            return new Vector3(xoff, 0, zoff);
        }

        /// <summary>
        /// Writes binary STL: an 80-byte zero header, a 32-bit triangle count, then for each
        /// triangle twelve little-endian floats (normal, then three vertices) and a 2-byte
        /// attribute field. Each inner array must hold whole triangles.
        /// </summary>
        public static void WriteFileBinary(Vector3[][] allvectors, string filepath, Vector3 totaloffset)
        {
            FileStream fs = new FileStream(filepath, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);
            int count = allvectors.Sum(x => x.Length) / 3;

            try {
                bw.Write(new byte[80]);
                bw.Write(count);
                for (int i = 0; i < allvectors.Length; i++) {
                    for (int k = 0; k < allvectors[i].Length / 3; k++) {
                        Vector3 v0 = totaloffset + totalquat * allvectors[i][k * 3];
                        Vector3 v1 = totaloffset + totalquat * allvectors[i][k * 3 + 1];
                        Vector3 v2 = totaloffset + totalquat * allvectors[i][k * 3 + 2];
                        // Not normalized: its length is twice the triangle's area, and its
                        // direction follows the v0, v1, v2 winding.
                        Vector3 n = Vector3.Cross(v0 - v2, v1 - v2);

                        bw.Write(n.x);
                        bw.Write(n.y);
                        bw.Write(n.z);

                        bw.Write(v0.x);
                        bw.Write(v0.y);
                        bw.Write(v0.z);

                        bw.Write(v1.x);
                        bw.Write(v1.y);
                        bw.Write(v1.z);

                        bw.Write(v2.x);
                        bw.Write(v2.y);
                        bw.Write(v2.z);

                        bw.Write(new byte[2]);
                    }
                }
            } catch (IOException e) {
                Debug.Log("ERROR: " + e.Message);
            }
            finally {
                // Closing the writer also closes the underlying FileStream.
                bw.Close();
            }
        }

        /// <summary>
        /// Writes car.stl with every factor at 1, then a max and a min file for each section,
        /// varying that section alone. With two sections this gives five files: car.stl,
        /// car_0_max.stl, car_0_min.stl, car_1_max.stl and car_1_min.stl.
        /// </summary>
        public void AllExport(string filepathOut, ScalingSection[] appliedScalingSections)
        {

            float[] tempScaling = new float[appliedScalingSections.Length];
            for (int i = 0; i < tempScaling.Length; i++) {
                tempScaling[i] = 1.0f;
            }
            NewExport(filepathOut + "\\car.stl", appliedScalingSections, tempScaling);

            for (int i = 0; i < tempScaling.Length; i++) {

                tempScaling[i] = Assets.Script.Galteto.ModSliderVal(Assets.Script.Galteto.ScaleSliderMaxValues[i]);
                NewExport(filepathOut + "\\car_" + i + "_max.stl", appliedScalingSections, tempScaling);

                tempScaling[i] = Assets.Script.Galteto.ModSliderVal(Assets.Script.Galteto.ScaleSliderMinValues[i]);
                NewExport(filepathOut + "\\car_" + i + "_min.stl", appliedScalingSections, tempScaling);

                // Restoring 1.0 keeps each later variant different from the baseline in only one
                // section.
                tempScaling[i] = 1.0f;
            }
        }

        /// <summary>
        /// Reads three lines: the name, the scaling values separated by semicolons, and either "?"
        /// (no Cd) or the Cd value. Convert.ToSingle parses with the current culture. An
        /// IOException logs and returns null. Parse errors, or a missing line that leaves line
        /// null, throw to the caller.
        /// </summary>
        public GaltetoValues ImportScalings(string filename)
        {
            FileStream fs = null;
            StreamReader sr = null;
            GaltetoValues tempValues = new GaltetoValues();
            try {
                fs = new FileStream(filename, FileMode.Open);
                sr = new StreamReader(fs);
                tempValues.Name = sr.ReadLine();
                String line = sr.ReadLine();
                tempValues.ScalingValues = line.Split(';').Select(s => Convert.ToSingle(s)).ToArray();
                String cd = sr.ReadLine();
                if (cd == "?") {
                    tempValues.CdComputed = false;
                } else {
                    tempValues.CdComputed = true;
                    tempValues.Cd = Convert.ToSingle(cd);
                }

                return tempValues;
            } catch (IOException e) {
                Debug.LogException(e);
                return null;
            } finally {
                if (sr != null) {
                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Returns one entry per *.galteto file, which is null where ImportScalings hit an
        /// IOException; DirectoryInfo.GetFiles does not guarantee any order.
        /// </summary>
        public GaltetoValues[] AllTatrasInFolder(string folderpath)
        {
            var dir = new DirectoryInfo(folderpath);
            var infos = dir.GetFiles("*.galteto");
            return infos.Select(f => ImportScalings(f.FullName)).ToArray();

        }

        /// <summary>
        /// Writes the format ImportScalings reads: no semicolon after the last value, and no
        /// newline after the Cd line. Numbers are formatted with the current culture, so reading
        /// them back needs the same culture.
        /// </summary>
        public void ExportScalings(string filename, GaltetoValues t)
        {

            FileStream fs = null;
            StreamWriter sw = null;
            try {
                fs = new FileStream(filename, FileMode.Create);
                sw = new StreamWriter(fs);
                sw.WriteLine(t.Name);
                for (int i = 0; i < t.ScalingValues.Length; i++) {
                    if (i == t.ScalingValues.Length - 1) {
                        sw.Write(t.ScalingValues[i]);
                    } else {
                        sw.Write(t.ScalingValues[i] + ";");
                    }
                }
                sw.WriteLine();
                if (!t.CdComputed) {
                    sw.Write("?");
                } else {
                    sw.Write(t.Cd);
                }
            } catch (IOException e) {
                Debug.LogException(e);
            } finally {
                if (sw != null) {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Each call builds its own MorphGalteto from masterGalteto, applies scalingValues to the
        /// given sections, and writes the result to filenameOut.
        /// </summary>
        public void NewExport(string filenameOut, ScalingSection[] appliedScalingSections, float[] scalingValues)
        {
            MorphGalteto t = new MorphGalteto(masterGalteto);
            t.ApplyScaling(appliedScalingSections, scalingValues);
            MorphGalteto.WriteToFile(t, filenameOut);
        }

        public static Vector3[] ReadBinaryAsset(string assetName, Vector3 offset, Vector3 prescale)
        {
            TextAsset ta = Resources.Load(assetName) as TextAsset;
            Stream str = new MemoryStream(ta.bytes);
            BinaryReader br = new BinaryReader(str);
            return ReadBinaryStream(br, offset, prescale);
        }

        /// <summary>
        /// Reverses WriteFileBinary: skips the header and each normal, scales each vertex
        /// component-wise by prescale, adds offset, then rotates by totalquatI. With prescale
        /// (0.001,0.001,0.001), vertex (1000,0,0) and offset (1,0,0), the point before rotation is
        /// (2,0,0). A truncated stream raises EndOfStreamException, an IOException, so the method
        /// returns null.
        /// </summary>
        public static Vector3[] ReadBinaryStream(BinaryReader br, Vector3 offset, Vector3 prescale)
        {
            Vector3[] allvectors = null;
            try {
                br.ReadBytes(80);
                int count = br.ReadInt32();
                allvectors = new Vector3[count * 3];
                for (int i = 0; i < count; i++) {
                    br.ReadBytes(12);
                    Vector3 v0 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    v0.Scale(prescale);
                    Vector3 v1 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    v1.Scale(prescale);
                    Vector3 v2 = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    v2.Scale(prescale);
                    allvectors[i * 3] = totalquatI * (v0 + offset);
                    allvectors[i * 3 + 1] = totalquatI * (v1 + offset);
                    allvectors[i * 3 + 2] = totalquatI * (v2 + offset);
                    // Skips the 2-byte attribute field, so the next read starts at the following
                    // triangle's normal.
                    br.ReadBytes(2);
                }
            } catch (IOException e) {
                Debug.Log("ERROR: " + e.Message);
                return null;
            }
            finally {
                // Closes the reader and its stream on every path, including the null return.
                br.Close();
            }
            return allvectors;
        }

        /// <summary>
        /// Assumes OE offset on input
        /// </summary>
        public static Vector3[] ReadBinaryFile(string filepath, Vector3 offset, Vector3 prescale)
        {
            FileStream fs = new FileStream(filepath, FileMode.Open);
            BinaryReader br = new BinaryReader(fs);
            return ReadBinaryStream(br, offset, prescale);
        }

        /// <summary>
        /// Collects the mesh triangles and writes them as one binary STL. After rotation, the
        /// smallest x and z of the written vertices are 0.
        /// </summary>
        public static void WriteFileBinaryGOs(GameObject[] gos, Mesh[] meshes, string filepath)
        {
            Vector3[] allvectors = CollectVectors(gos, meshes);
            WriteFileBinary(new Vector3[][] { allvectors }, filepath, getOffsetFromMinMax(allvectors));
        }

        public static void WriteFileAsciiGOs(GameObject[] gos, Mesh[] meshes, string filepath)
        {
            Vector3[] allvectors = CollectVectors(gos, meshes);
            // This offset comes from the unrotated x and z, while each vertex below is rotated by
            // totalquat before the offset is added.
            float xoffset = -(allvectors.Min(x => x.x));
            float zoffset = -(allvectors.Min(x => x.z));
            Vector3 woffset = new Vector3(xoffset, 0, zoffset);

            FileStream fs = new FileStream(filepath, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            int count = allvectors.Length / 3;
            try {
                // Write to the file
                sw.WriteLine("solid name");
                for (int i = 0; i < count; i++) {
                    Vector3 v0 = woffset + totalquat * allvectors[i * 3];
                    Vector3 v1 = woffset + totalquat * allvectors[i * 3 + 1];
                    Vector3 v2 = woffset + totalquat * allvectors[i * 3 + 2];
                    Vector3 n = Vector3.Cross(v0 - v2, v1 - v2);

                    // InvariantCulture makes every number use a period as the decimal separator,
                    // whatever the machine's locale.
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "facet normal {0} {1} {2}", n.x, n.y, n.z));
                    sw.WriteLine("outer loop");
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", v0.x, v0.y, v0.z));
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", v1.x, v1.y, v1.z));
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", v2.x, v2.y, v2.z));
                    sw.WriteLine("endloop");
                    sw.WriteLine("endfacet");
                }
                sw.WriteLine("endsolid name");
            } catch (IOException e) {
                Debug.Log("ERROR: " + e.Message);
            }
            finally {
                sw.Close();
            }
        }

    }
}
