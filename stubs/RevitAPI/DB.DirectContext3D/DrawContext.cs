// Stand-in for the Revit API: what a server draws with during RenderScene; the host draws nothing, it keeps count.
using System;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public static class DrawContext
    {
        [ThreadStatic] private static Transform worldTransform;

        internal static Transform WorldTransform => worldTransform ?? Transform.Identity;
        internal static int PrimitivesFlushed { get; private set; }

        // the host draws no passes of its own, so none is a transparent one
        public static bool IsTransparentPass() => false;

        public static void SetWorldTransform(Transform transform) => worldTransform = transform;

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (vertexBuffer == null || !vertexBuffer.IsValid() || indexBuffer == null || !indexBuffer.IsValid()
                || vertexFormat == null || !vertexFormat.IsValid() || effectInstance == null || !effectInstance.IsValid())
                throw new Exceptions.ArgumentException("A buffer, format or effect is not valid.");
            if (vertexBuffer.IsMapped || indexBuffer.IsMapped)
                throw new Exceptions.InvalidOperationException("A buffer is still mapped.");
            PrimitivesFlushed += primitiveCount;
        }
    }
}
