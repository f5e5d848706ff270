/*
 * Reads a binary map file in one pass inside the constructor: an optional square grid of terrain
 * heights, then placed mesh entries until the stream ends. Each entry's name, position and 3x3
 * matrix are collected into a GeoMeshes whose id comes from the file name. Progress and completion
 * go out through static events, so handlers must be attached before construction and are shared by
 * every loader.
 */
using MeshCommon.Models;
using System;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;

namespace MeshCommon
{
    public class GeoLoader
    {
        public GeoMeshes geoMap { get; set; }

        public string inputPath { get; }

        public GeoLoader(string inputPath)
        {
            this.inputPath = inputPath;

            using (var br = new BinaryReader(File.OpenRead(inputPath)))
            {
                // The id is the file name up to its first dot, so "123.geo" gives 123; a
                // non-numeric prefix throws FormatException.
                geoMap = new GeoMeshes(int.Parse(Path.GetFileName(inputPath).Split('.')[0]));
                GeoMesh geo;

                int fileID = 1;

                var isMap = br.ReadByte();

                // A zero flag means no terrain: two bytes are skipped and terrainMap stays null.
                if (isMap == 0)
                {
                    br.ReadInt16();
                }
                else
                {
                    var count = br.ReadInt32();
                    // The stored value is the sample count and its square root is the grid side,
                    // so 16 gives a 4x4 grid.
                    count = (int)Math.Sqrt(count);
                    geoMap.terrainMap = new float[count, count];

                    for (int i = 0; i < count; i++)
                    {
                        for (int j = 0; j < count; j++)
                        {
                            // Heights are stored as Int16 and divided by 32, so a raw 80 becomes
                            // 2.5.
                            geoMap.terrainMap[i, j] = br.ReadInt16() / 32f;
                        }
                    }
                }

                LoadGeoProcess?.Invoke((float)br.BaseStream.Position / br.BaseStream.Length * 100, "Loaded terrain data");

                while (br.BaseStream.Position != br.BaseStream.Length)
                {
                    // Entry ids start at 1 and follow file order.
                    geo = new GeoMesh(fileID++);
                    var nameLength = br.ReadInt16();
                    var nameBytes = br.ReadBytes(nameLength);

                    geo.fileName = Encoding.UTF8.GetString(nameBytes).Replace("/", "\\");
                    geo.position = new Point3D(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

                    var matrix = new Matrix3D();

                    matrix.M11 = br.ReadSingle();
                    matrix.M12 = br.ReadSingle();
                    matrix.M13 = br.ReadSingle();

                    matrix.M21 = br.ReadSingle();
                    matrix.M22 = br.ReadSingle();
                    matrix.M23 = br.ReadSingle();

                    matrix.M31 = br.ReadSingle();
                    matrix.M32 = br.ReadSingle();
                    matrix.M33 = br.ReadSingle();

                    // The three swaps transpose the 3x3 block, so each triple read from the file
                    // ends up as a column rather than a row.
                    var swap = matrix.M12;
                    matrix.M12 = matrix.M21;
                    matrix.M21 = swap;

                    swap = matrix.M13;
                    matrix.M13 = matrix.M31;
                    matrix.M31 = swap;

                    swap = matrix.M23;
                    matrix.M23 = matrix.M32;
                    matrix.M32 = swap;



                    geo.transform = matrix;

                    br.ReadSingle(); // scale

                    geoMap.meshes.Add(geo);

                    // The percentage is bytes consumed over stream length, so it reaches 100 after
                    // the last entry.
                    LoadGeoProcess?.Invoke((float)br.BaseStream.Position / br.BaseStream.Length * 100, "Loaded geo mesh datas : " + geo.fileName);
                }

                LoadedGeoProcess?.Invoke(geoMap);
            }
        }

        public static event ProcessGeoDelegate LoadGeoProcess;
        public static event CompleteGeoDelegate LoadedGeoProcess;
    }

    public delegate void ProcessGeoDelegate(float percentage, string process);

    public delegate void CompleteGeoDelegate(GeoMeshes geoMap);
}
