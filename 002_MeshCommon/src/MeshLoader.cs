/*
 * Indexes a binary mesh file by record name and keeps the whole file in memory, so geometries can
 * be read and their material and collision bytes patched without touching the disk. The
 * constructor walks each record once, noting where its geometry block starts and where each
 * geometry's two trailing bytes sit. MeshGeometries re-parses a record from that buffer on demand,
 * so it reflects any patches. SaveData uses it to write every record to a temporary file that then
 * replaces the output, and static events report load and save progress to every listener.
 */
using MeshCommon.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace MeshCommon
{
    public class MeshLoader
    {
        /// <summary>
        /// Keyed by the backslash form of each record's name; a repeated name makes the constructor
        /// throw ArgumentException.
        /// </summary>
        public Dictionary<string, Mesh> meshes { get; }

        public string InputPath;

        /// <summary>
        /// Full copy of the file; each Mesh offset points into it and the setters write into it.
        /// </summary>
        private byte[] m_originalFileBytes;

        public MeshLoader(string inputPath)
        {
            InputPath = inputPath;
            meshes = new Dictionary<string, Mesh>();

            using (var br = new BinaryReader(File.OpenRead(InputPath)))
            {                
                m_originalFileBytes = br.ReadBytes((int)br.BaseStream.Length);
                br.BaseStream.Position = 0;

                while (br.BaseStream.Position != br.BaseStream.Length)
                {
                    Mesh msh = new Mesh();
                    var nameLength = br.ReadInt16();
                    var nameBytes = br.ReadBytes(nameLength);

                    msh.fileName = Encoding.UTF8.GetString(nameBytes).Replace("/", "\\");
                    // The offset points at the geometry count, which MeshGeometries reads first.
                    msh.offset = br.BaseStream.Position;

                    var meshCount = br.ReadInt16();

                    for (int i = 0; i < meshCount; i++)
                    {
                        // Skips the points at 12 bytes each (three floats), then the indices at 2
                        // bytes each; 8 points and 36 indices skip 96 and 72 bytes.
                        br.ReadBytes(12 * br.ReadInt16());
                        br.ReadBytes(2 * br.ReadInt32());

                        // Taken after the skips, this is the position of the material byte; the
                        // collision byte follows at +1.
                        msh.matColOffsets.Add(br.BaseStream.Position);

                        br.ReadBytes(2);// materialId(1) , collisiondId(1)
                    }

                    meshes.Add(msh.fileName, msh);

                    LoadMeshProcess?.Invoke(msh, (float)br.BaseStream.Position / br.BaseStream.Length * 100);
                }


            }

            LoadedMeshProcess?.Invoke(meshes.Values);
        }

        public bool IsSaving = false;

        /// <summary>
        /// Polled once per record during SaveData; setting it mid-save deletes the temporary file
        /// and leaves the output untouched. Both flags return to false when SaveData ends.
        /// </summary>
        public bool IsStopSaving = false;

        public bool SaveData(string outputPath)
        {
            float process = 0;

            // The output is deleted and replaced only after every record has been written here.
            var tmpFilePath = Path.Combine(Path.GetDirectoryName(outputPath), "meshs_tmp.geo");
            using(var bw = new BinaryWriter(File.Open(tmpFilePath, FileMode.Create)))
            {
                IsSaving = true;

                foreach (var modifiedMesh in meshes.Values)
                {                    
                    // The counter rises before the stop check, so with 4 records the reported
                    // percentages are 25, 50, 75 and 100.
                    process++;
                    if(IsStopSaving)
                    {
                        break;
                    }


                    SaveMeshProcess?.Invoke(modifiedMesh, (process / meshes.Count) * 100);                    

                    // Names are stored with forward slashes, as they were before load turned them
                    // into backslashes.
                    var name = modifiedMesh.fileName.Replace("\\", "/");
                    bw.Write((short)Encoding.UTF8.GetByteCount(name));
                    bw.Write(Encoding.UTF8.GetBytes(name));

                    // Geometry is re-parsed from the in-memory buffer, so patched material and
                    // collision bytes are what gets written.
                    var geometries = MeshGeometries(modifiedMesh);

                    bw.Write((short)geometries.Count());

                    foreach (var geometry in geometries)
                    {
                        bw.Write((short)geometry.geometryObject.Positions.Count);

                        foreach(var pos in geometry.geometryObject.Positions)
                        {
                            bw.Write((float)pos.X);
                            bw.Write((float)pos.Y);
                            bw.Write((float)pos.Z);
                        }

                        // The total index count is written as Int32, which MeshGeometries reads
                        // back and divides by 3.
                        bw.Write(geometry.geometryObject.TriangleIndices.Count);

                        foreach(var ind in geometry.geometryObject.TriangleIndices)
                        {
                            bw.Write((short)ind);
                        }

                        bw.Write(geometry.materialId);
                        bw.Write(geometry.collisionIntention);
                    }
                }
            }

            if(IsStopSaving)            
                File.Delete(tmpFilePath);
            else
            {
                File.Delete(outputPath);
                File.Move(tmpFilePath, outputPath);
            }

            // Both completion events fire whether the save finished or was stopped.
            SavedMeshProcess?.Invoke();
            SavedMeshStop?.Invoke();

            IsSaving = false;            
            IsStopSaving = false;

            return true;
        }

     

        public void setCollisionIntention(string fileName, int id, byte collisionIntention)
        {
            // An unknown name is silently ignored.
            if (meshes.ContainsKey(fileName))
            {
                setCollisionIntention(meshes[fileName], id, collisionIntention);
            }
        }

        public void setMaterialId(string fileName, int id, byte material)
        {
            if (meshes.ContainsKey(fileName))
            {
                setMaterialId(meshes[fileName], id, material);
            }
        }

        /// <summary>
        /// The id is 1-based like Geo3DGeometryObject ids, so id 1 patches the first geometry; an
        /// id beyond the record's geometry count throws ArgumentOutOfRangeException.
        /// </summary>
        public void setCollisionIntention(Mesh mesh, int id, byte collisionIntention)
        {
            m_originalFileBytes[mesh.matColOffsets[id - 1] + 1] = collisionIntention;
        }

        public void setMaterialId(Mesh mesh, int id, byte material)
        {
            m_originalFileBytes[mesh.matColOffsets[id - 1]] = material;
        }

        public IEnumerable<Geo3DGeometryObject> MeshGeometries(string fileName)
        {
            if (meshes.ContainsKey(fileName))
            {
                return MeshGeometries(meshes[fileName]);
            }

            // An unknown name yields an empty list rather than null.
            return new List<Geo3DGeometryObject>();
        }

        public IEnumerable<Geo3DGeometryObject> MeshGeometries(Mesh mesh)
        {
            List<Geo3DGeometryObject> geometries = new List<Geo3DGeometryObject>();

            Geo3DGeometryObject geometry = null;

            // Each call gets its own stream over the shared buffer, so separate calls do not share
            // a read position.
            using (var br = new BinaryReader(new MemoryStream(m_originalFileBytes)))
            {
                br.BaseStream.Position = mesh.offset;

                var numModel = br.ReadInt16();               

                for (int i = 0; i < numModel; i++)
                {
                    geometry = new Geo3DGeometryObject(i + 1);
                    geometry.geometryObject = new MeshGeometry3D();

                    var numPoints = br.ReadInt16();

                    for(int j = 0; j < numPoints; j++)
                    {
                        Point3D pos = new Point3D();
                        

                        pos.X = br.ReadSingle();
                        pos.Y = br.ReadSingle();
                        pos.Z = br.ReadSingle();

                        geometry.geometryObject.Positions.Add(pos);
                    }

                    // The file stores the total index count; dividing by 3 gives triangles, so 36
                    // gives 12 triangles of three Int16 indices each.
                    var numIndices = br.ReadInt32() / 3;

                    for(int j = 0; j < numIndices; j++)
                    {
                        geometry.geometryObject.TriangleIndices.Add(br.ReadInt16());
                        geometry.geometryObject.TriangleIndices.Add(br.ReadInt16());
                        geometry.geometryObject.TriangleIndices.Add(br.ReadInt16());
                    }

                    geometry.materialId = br.ReadByte();
                    geometry.collisionIntention = br.ReadByte();

                    geometries.Add(geometry);
                }
            }                        

            return geometries;
        }

        public static event ProcessMeshDelegate LoadMeshProcess;

        public static event CompleteMeshDelegate LoadedMeshProcess;

        public static event ProcessMeshSaveDelegate SaveMeshProcess;

        public static event CompleteMeshSaveDelegate SavedMeshProcess;

        public static event StopMeshSaveDelegate SavedMeshStop;
    }

    public delegate void ProcessMeshDelegate(Mesh mesh, float percentage);
    public delegate void CompleteMeshDelegate(IEnumerable<Mesh> meshs);

    public delegate void ProcessMeshSaveDelegate(Mesh mesh, float percentage);
    public delegate void CompleteMeshSaveDelegate();
    public delegate void StopMeshSaveDelegate();
}
