using System;

namespace FentaRel.Services.Clash;

internal static partial class ClashContextGeometry
{
    private const int MarkerSegments = 16;
    private const int MarkerRings = 8;

    /// <summary>The clash location marker: a sphere of the given radius around the point.</summary>
    internal static Mesh Orb(FentaRel.Services.Clash.Core.Vec3 point, double radius) =>
        Sphere(point, radius);

    /// <summary>The glow around the orb: a sphere of twice the orb's radius, drawn more transparent.</summary>
    internal static Mesh Halo(FentaRel.Services.Clash.Core.Vec3 point, double radius) =>
        Sphere(point, radius * 2);

    private static Mesh Sphere(FentaRel.Services.Clash.Core.Vec3 point, double radius)
    {
        if (!point.IsFinite) throw new ArgumentException("The clash location is not finite.");
        if (!Finite(radius) || radius <= 0) throw new ArgumentException("The marker radius is invalid.");
        Mesh mesh = new();
        // Rings of latitude from pole to pole; the poles are repeated per segment, which keeps
        // the index pattern the same for every quad.
        for (int ring = 0; ring <= MarkerRings; ring++)
        {
            double polar = Math.PI * ring / MarkerRings;
            for (int segment = 0; segment <= MarkerSegments; segment++)
            {
                double azimuth = 2 * Math.PI * segment / MarkerSegments;
                mesh.Vertices.Add(new FentaRel.Services.Clash.Core.Vec3(
                    point.X + radius * Math.Sin(polar) * Math.Cos(azimuth),
                    point.Y + radius * Math.Sin(polar) * Math.Sin(azimuth),
                    point.Z + radius * Math.Cos(polar)));
            }
        }
        int stride = MarkerSegments + 1;
        for (int ring = 0; ring < MarkerRings; ring++)
            for (int segment = 0; segment < MarkerSegments; segment++)
            {
                int a = ring * stride + segment, b = a + stride;
                // The triangles that collapse onto a pole are left out.
                if (ring != 0) { mesh.Indices.Add(a); mesh.Indices.Add(b); mesh.Indices.Add(a + 1); }
                if (ring != MarkerRings - 1) { mesh.Indices.Add(a + 1); mesh.Indices.Add(b); mesh.Indices.Add(b + 1); }
            }
        return mesh;
    }
}
