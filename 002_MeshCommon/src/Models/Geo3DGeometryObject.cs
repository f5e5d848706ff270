/*
 * Holds one geometry of a mesh record: its 1-based place in the record, its triangle data and its
 * material and collision bytes.
 */
using System.Windows.Media.Media3D;

namespace MeshCommon.Models
{
    public class Geo3DGeometryObject
    {
        public int id { get; }

        public MeshGeometry3D geometryObject { get; set; }

        public byte materialId { get; set; }

        public byte collisionIntention { get; set; }

        public Geo3DGeometryObject(int id)
        {
            this.id = id;
        }
    }
}
