/*
 * Locates one named record inside a mesh file buffer: where its geometry count starts and where
 * each geometry's material byte sits.
 */
using System.Collections.Generic;

namespace MeshCommon.Models
{
    public class Mesh
    {
        public string fileName { get; set; }

        public long offset { get; set; }
        
        public List<long> matColOffsets { get; }

        public Mesh()
        {
            matColOffsets = new List<long>();
        }
    }
}
