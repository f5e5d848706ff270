/*
 * Groups the placed meshes of one map under an id taken from its file name, plus an optional
 * square height grid; new instances start UPDATED with an empty list.
 */
using System.Collections.Generic;

namespace MeshCommon.Models
{
    public class GeoMeshes
    {
        public int id { get; set; }

        public List<GeoMesh> meshes { get; set; }

        public Status status { get; set; }

        public float[,] terrainMap { get; set; }

        public GeoMeshes(int id)
        {
            this.id = id;

            meshes = new List<GeoMesh>();

            status = Status.UPDATED;
        }
    }

    public enum Status
    {
        MODIFY,
        UPDATED
    }
}
