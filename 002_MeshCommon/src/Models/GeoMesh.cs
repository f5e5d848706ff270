/*
 * Extends a mesh entry with a sequence id, a position and a 3x3 transform taken from a map file.
 */
using System.Windows.Media.Media3D;

namespace MeshCommon.Models
{
    public class GeoMesh : Mesh
    {
        public int id { get; set; }

        public Point3D position { get; set; }

        public Matrix3D transform { get; set; }

        public GeoMesh(int id)
        {
            this.id = id;
        }
    }
}
