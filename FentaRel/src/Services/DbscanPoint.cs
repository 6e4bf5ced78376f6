using System;
using System.Collections.Generic;

namespace FentaRel.Services
{
    /// <summary>
    /// DBscan point
    /// </summary>
    public class DbscanPoint<TF>
    {
        /// <summary>
        /// Feature of Point
        /// </summary>
        public TF Feature { get; }

        /// <summary>
        /// ClusterId number
        /// </summary>
        public int? ClusterId { get; internal set; }

        /// <summary>
        /// Type of point.
        /// </summary>
        public DbscanPointType? PointType { get; internal set; }

        /// <summary>
        /// Initializes the point.
        /// </summary>
        /// <param name="feature"> Feature of point.</param>
        public DbscanPoint(TF feature)
        {
            // ClusterId and PointType stay null until the algorithm labels the point; null
            // PointType means unvisited.
            Feature = feature;
        }
    }

    /// <summary>
    /// DBscan result. Key is ClusterId and Value is the list of points.
    /// </summary>
    public class DbscanResult<TF>
    {
        /// <summary>
        /// Each cluster lists both Core and Border members; read PointType to tell them apart.
        /// </summary>
        public Dictionary<int, List<DbscanPoint<TF>>> Clusters { get; } =
            new Dictionary<int, List<DbscanPoint<TF>>>();

        /// <summary>
        /// Points still Noise after every expansion, in input order.
        /// </summary>
        public List<DbscanPoint<TF>> Noise { get; } = new List<DbscanPoint<TF>>();
    }
}
