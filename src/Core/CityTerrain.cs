using System;
using System.Collections.Generic;

namespace DriftCity.Core
{
    /// <summary>
    /// A city's terrain0.lf: the ground as a grid of cells, one NIF model per cell. No reader in
    /// the code shows the layout, so it takes the plainest form that fits CityLoader: int columns,
    /// int rows, float cell size (world units), then a cell stream as CityFormats describes it,
    /// whose cell numbers run row by row over the grid (little-endian, 4 bytes each).
    /// </summary>
    public sealed class CityTerrain
    {
        public int Cols, Rows;
        public float CellSize;
        /// <summary>The whole file; the cells' offsets point into it. CityLoader drops it once the
        /// cells are built.</summary>
        public byte[] Data;
        public List<(int id, EmbeddedNif pos)> Cells = new List<(int id, EmbeddedNif pos)>();

        /// <summary>A file too short for its header is an empty terrain.</summary>
        public static CityTerrain Parse(byte[] data)
        {
            var terrain = new CityTerrain { Data = data };
            if (data == null || data.Length < 12) return terrain;
            terrain.Cols = BitConverter.ToInt32(data, 0);
            terrain.Rows = BitConverter.ToInt32(data, 4);
            terrain.CellSize = BitConverter.ToSingle(data, 8);
            // Cells outside the grid are left out, so props placed by cell number line up with
            // the cells that exist.
            long grid = terrain.Cols > 0 && terrain.Rows > 0 ? (long)terrain.Cols * terrain.Rows : 0;
            terrain.Cells = CityFormats.CellRecords(data, 12, (int)Math.Min(grid, int.MaxValue));
            return terrain;
        }
    }
}
