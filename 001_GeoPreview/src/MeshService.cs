/*
 * Wraps a single MeshLoader in a lazily created singleton so that every caller shares one set of
 * loaded mesh data. LoadGeoMeshes replaces the loader, and the other data members forward to it,
 * so a file must be loaded before they are used. Callbacks are registered on static MeshLoader
 * events, so subscriptions made before any load remain in place when the loader is replaced.
 * Besides forwarding edits and save control, the class turns a file's geometries into a WPF
 * Model3DGroup coloured by collision intention.
 */
using MeshCommon;
using MeshCommon.Models;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace GeoPreview
{
    class MeshService
    {
        private static MeshService instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// Null until LoadGeoMeshes runs. LoadedMesh and IsSaving test it for null, while the other
        /// members dereference it directly.
        /// </summary>
        private MeshLoader loader;

        public bool LoadedMesh { get { return loader != null; } }
        public bool IsSaving 
        {
            get 
            {
                // With no loader nothing can be saving, so callers such as the window's exit check
                // can ask before any file is loaded.
                if (loader == null)
                    return false;
                return loader.IsSaving;
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        MeshService() {}

        /// <summary>
        /// Access Singleton instance
        /// This MeshService class must be a Singleton
        /// Return single instance each use this service!
        /// </summary>
        public static MeshService Instance
        {
            get 
            {
                // The lock is taken on every access, not only at creation, so two threads cannot
                // both see null and create separate instances.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new MeshService();
                    }
                    return instance;
                }
            }
        }
        #region load delegate
        public void addProcessMeshDelegate(ProcessMeshDelegate ProcessMeshDelegate) 
        {
            // The event is reached through the MeshLoader type, so it is static and this
            // subscription is kept when LoadGeoMeshes creates a new loader.
            MeshLoader.LoadMeshProcess += ProcessMeshDelegate; 
        }
        public void addSaveProcessMeshDelegate(ProcessMeshSaveDelegate SaveProcessMeshDelegate)
        {
            MeshLoader.SaveMeshProcess += SaveProcessMeshDelegate;
        }
        public void addCompleteMeshDelegate(CompleteMeshDelegate CompleteMeshDelegate)
        {
            MeshLoader.LoadedMeshProcess += CompleteMeshDelegate;
        }
        public void addCompleteSaveMeshDelegate(CompleteMeshSaveDelegate CompleteMeshSaveDelegate)
        {
            MeshLoader.SavedMeshProcess += CompleteMeshSaveDelegate;
        }
        public void addStopSaveMeshDelegate(StopMeshSaveDelegate StopMeshSaveDelegate)
        {
            MeshLoader.SavedMeshStop += StopMeshSaveDelegate;
        }
        #endregion
        /// <summary>
        /// Get mesh file by path
        /// </summary>
        /// <param name="InputFile"></param>
        /// <returns></returns>
        public Mesh getMesh(string InputFile)
        { return loader.meshes[InputFile]; }

        /// <summary>
        /// Load all meshes data by .geo file
        /// </summary>
        /// <param name="InputFile"></param>
        /// <returns></returns>
        public IEnumerable<string> LoadGeoMeshes(string InputFile)
        {
            // Constructing the loader reads the file. It replaces the previous loader, and any
            // edits held only by that loader are no longer reachable. The returned keys are the
            // file names used by getMesh and the other per-file members.
            loader = new MeshLoader(InputFile);
            return loader.meshes.Keys;
        }

        /// <summary>
        /// Get Model3D by mesh
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public IEnumerable<Geo3DGeometryObject> MeshGeometries(string fileName) { return loader.MeshGeometries(fileName); }
        /// <summary>
        /// Builds one GeometryModel3D per geometry of fileName and fills objects so that a caller
        /// can map a model back to its geometry id.
        /// </summary>
        public Model3DGroup getModel3DGroup(string fileName, out Dictionary<Model3D, int> objects, out Geo3DGeometryObject outGeometryObject) 
        {
            Model3DGroup _model = new Model3DGroup();
            objects = new Dictionary<Model3D, int>();
            var geometries = MeshGeometries(fileName);
            foreach(var geometry in geometries)
            {
                // Front faces take the collision-intention colour from getColor, and back faces
                // are always gray.
                var geometryModel = new GeometryModel3D()
                {
                    Geometry = geometry.geometryObject,
                    Material = MaterialHelper.CreateMaterial(getColor(geometry.collisionIntention)),
                    BackMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gray)
                };
                // Each model is a new instance, so this Add cannot hit a duplicate key even if two
                // geometries share an id.
                objects.Add(geometryModel, geometry.id);
                _model.Children.Add(geometryModel);
            }
            // The first geometry is returned for the caller, or null for a file with no geometries.
            outGeometryObject = geometries.FirstOrDefault();
            return _model;
        }

        /// <summary>
        /// Set collision intention
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="id"></param>
        /// <param name="collisionIntention"></param>
        public void setCollisionIntention(string fileName, int id, byte collisionIntention)
        { loader.setCollisionIntention(fileName, id, collisionIntention); }

        /// <summary>
        /// set material id
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="id"></param>
        /// <param name="material"></param>
        public void setMaterialId(string fileName, int id, byte material)
        { loader.setMaterialId(fileName, id, material); }

        /// <summary>
        /// Save changed mesh file
        /// </summary>
        public void SaveMesh() { loader.SaveData(loader.InputPath); }

        /// <summary>
        /// Cancel save mesh file
        /// </summary>
        public void StopSaving() { loader.IsStopSaving = true; }

        /// <summary>
        /// Get color by collision intention
        /// </summary>
        /// <param name="collisionIntention"></param>
        /// <returns></returns>
        public Color getColor(byte collisionIntention) 
        {
            // Orange is the fallback when none of the listed flags is set. The checks run in a
            // fixed order and the first match wins, so a value with both the WALK and DOOR flags
            // set becomes Magenta because DOOR is tested first.
            Color color = Colors.Orange;
            // A test passes only when every bit of the flag is present in the byte.
            if (((int)CollisionIntention.MOVEABLE & collisionIntention) == (int)CollisionIntention.MOVEABLE)
            {
                color = Colors.Blue;
            }
            else if (((int)CollisionIntention.EVENT & collisionIntention) == (int)CollisionIntention.EVENT)
            {
                color = Colors.Pink;
            }
            else if (((int)CollisionIntention.DOOR & collisionIntention) == (int)CollisionIntention.DOOR)
            {
                color = Colors.Magenta;
            }
            else if (((int)CollisionIntention.WALK & collisionIntention) == (int)CollisionIntention.WALK)
            {
                color = Colors.Aqua;
            }
            else if (((int)CollisionIntention.SKILL & collisionIntention) == (int)CollisionIntention.SKILL)
            {
                color = Colors.Yellow;
            }
            else if (((int)CollisionIntention.MATERIAL & collisionIntention) == (int)CollisionIntention.MATERIAL)
            {
                color = Colors.Olive;
            }
            else if (((int)CollisionIntention.PHYSICAL & collisionIntention) == (int)CollisionIntention.PHYSICAL)
            {
                color = Colors.OrangeRed;
            }
            return color;
        }
    } // End class
}
