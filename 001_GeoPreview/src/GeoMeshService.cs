/*
 * Holds one loaded geo map for the whole application and turns a rectangular window of it into WPF
 * 3D models. LoadGeoMap must run before any member that reads the map, because they all read
 * through the loader it creates. GeometryModels builds one model per part of every placed object
 * inside the window. TerrainGeometryModel builds a height-field mesh for the same window. Both
 * shift positions by the same amount, so the objects sit on the terrain. Progress and completion
 * callbacks are attached to GeoLoader's static events, not to the loader instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MeshCommon;
using MeshCommon.Models;
using MaterialHelper = HelixToolkit.Wpf.MaterialHelper;

namespace GeoPreview
{
    public sealed class GeoMeshService
    {

        /// <summary>
        /// Created lazily by Instance; the lock there makes concurrent first calls share a single
        /// object.
        /// </summary>
        private static GeoMeshService instance = null;
        private static readonly object padlock = new object();
        /// <summary>
        /// Null until LoadGeoMap runs; each later call replaces it with a loader for the new file.
        /// </summary>
        private GeoLoader loader;

        
        GeoMeshService () {}

        public static GeoMeshService Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new GeoMeshService();
                    }
                    return instance;
                }
            }
        }

        public bool LoadedGeoMap => loader != null;

        public void LoadGeoMap(string InputFile)
        {
            loader = new GeoLoader(InputFile);
        }

        /// <summary>
        /// The handler is attached to a static event of GeoLoader, so it stays attached across
        /// later LoadGeoMap calls, and calling this twice attaches it twice.
        /// </summary>
        public void addProcessMeshDelegate(ProcessGeoDelegate ProcessGeoDelegate)
        {
            GeoLoader.LoadGeoProcess += ProcessGeoDelegate;
        }

        public void addCompleteMeshDelegate(CompleteGeoDelegate CompleteGeoDelegate)
        {
            GeoLoader.LoadedGeoProcess += CompleteGeoDelegate;
        }

        /// <summary>
        /// terrainMap is two-dimensional, so Length counts every cell and its square root is the
        /// side of a square map; for example, 1,048,576 cells give 1024.
        /// </summary>
        public int TerrainMapSize()
        {
            return (int)Math.Sqrt(loader.geoMap.terrainMap.Length);
        }

        public GeoMeshes GeoMap()
        {
            return loader.geoMap;
        }

        /// <summary>
        /// Keeps placed objects whose position falls inside the window and returns one model per
        /// part, in map order and then part order. _models is a new dictionary linking each
        /// returned model to its placement id. Grid indices are doubled because terrain vertices
        /// are two world units apart.
        /// </summary>
        public IEnumerable<GeometryModel3D> GeometryModels(out Dictionary<Model3D, int> _models, int minX, int maxX, int minY, int maxY, int tableSize)
        {
            _models = new Dictionary<Model3D, int>();

            List<GeometryModel3D> models = new List<GeometryModel3D>();
            foreach (GeoMesh mesh in loader.geoMap.meshes)
            {
                // The bounds are inclusive, so an object exactly at maxX*2 is kept even though the
                // last terrain vertex of the window is at (maxX-1)*2.
                if( mesh.position.X <= maxX*2 &&
                    mesh.position.X >= minX*2 &&
                    mesh.position.Y <= maxY*2 &&
                    mesh.position.Y >= minY*2)
                {
                    var mainMesh = MeshService.Instance.getMesh(mesh.fileName);
                    var geometries = MeshService.Instance.MeshGeometries(mesh.fileName);
                    foreach (var geometry in geometries)
                    {
                        GeometryModel3D geometryModel = new GeometryModel3D
                        {
                            Geometry = geometry.geometryObject,
                            Material = MaterialHelper.CreateMaterial(MeshService.Instance.getColor(geometry.collisionIntention)),
                            BackMaterial = MaterialHelper.CreateMaterial(Colors.Gray)
                        };

                        // Uses the same shift as the terrain vertices. With tableSize 128 and minX
                        // 128, an object at X 300 lands at 300 - 64 - 256 = -20, the same place as
                        // terrain column 150.
                        Matrix3D m = new Matrix3D();
                        m.OffsetX = mesh.position.X - tableSize / 2 - minX*2;
                        m.OffsetY = mesh.position.Y - tableSize / 2 - minY*2;
                        m.OffsetZ = mesh.position.Z;
                        
                        // Only the 3x3 rotation and scale part is copied from the placement
                        // transform; translation comes from the offsets above.
                        m.M11 = mesh.transform.M11;
                        m.M12 = mesh.transform.M12;
                        m.M13 = mesh.transform.M13;
                        
                        m.M21 = mesh.transform.M21;
                        m.M22 = mesh.transform.M22;
                        m.M23 = mesh.transform.M23;
                        
                        m.M31 = mesh.transform.M31;
                        m.M32 = mesh.transform.M32;
                        m.M33 = mesh.transform.M33;

                        m.M44 = 1.0;
                        geometryModel.Transform = new MatrixTransform3D(m);

                        models.Add(geometryModel);

                        // Each key is a fresh model, so Add never meets a duplicate; an object
                        // with several parts gives several keys that share one id.
                        _models.Add(geometryModel, mesh.id);
                    }
                }
            }

            return models;
        }

        /// <summary>
        /// Vertices are laid out row by row, with rows along Y and columns along X. The triangle
        /// loop therefore needs maxX - minX and maxY - minY to equal tableSize, which the page's
        /// calls get from CalcularGrid.
        /// </summary>
        public GeometryModel3D TerrainGeometryModel(int minX, int maxX, int minY, int maxY, int tableSize)
        {
            // The integer division happens before the conversion to float, so an odd tableSize
            // such as 129 gives 64.
            float delta = tableSize / 2;
            GeometryModel3D model = new GeometryModel3D( new MeshGeometry3D(),
                                                         new DiffuseMaterial(new SolidColorBrush(Colors.GreenYellow)));

            Point3DCollection positions = new Point3DCollection();
            System.Windows.Media.Int32Collection indices = new System.Windows.Media.Int32Collection();

            for (int j = minY; j < maxY; j++)
            {
                for (int i = minX; i < maxX; i++)
                {
                    // Neighbouring vertices are two world units apart, and each height is read
                    // from terrainMap[i, j].
                    positions.Add(new Point3D((i*2) - delta - minX*2, (j*2) - delta - minY*2,
                        loader.geoMap.terrainMap[i, j]));
                }
            }

            ((MeshGeometry3D)model.Geometry).Positions = positions;

            int V1 = 0, V2 = 0;

            for (int j = 0; j < tableSize - 1; ++j)
            {
                for (int i = 0; i < tableSize-1; ++i)
                {
                    // Each grid cell becomes two triangles between rows j and j+1. For example,
                    // with tableSize 128, cell (0,0) uses vertices 0, 1, 128 and 129.
                    V1 = i + j * tableSize;
                    V2 = V1 + tableSize;
                    indices.Add(V1);
                    indices.Add(V2 + 1);
                    indices.Add(V2);
                    indices.Add(V1);
                    indices.Add(V1 + 1);
                    indices.Add(V2 + 1);
                }
            }

            ((MeshGeometry3D)model.Geometry).TriangleIndices = indices;

            model.Material = MaterialHelper.CreateMaterial(Colors.Green);
            model.BackMaterial = MaterialHelper.CreateMaterial(Colors.Gray);

            return model;
        }
    }
}
