// Stand-in for Navisworks' COM interop types (Autodesk.Navisworks.Api.Interop.ComApi): paths, fragments, transforms and the primitive callback.
using System.Collections;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEObjectType
    {
        eObjectType_nwLTransform3f,
        eObjectType_nwLVec3f,
        eObjectType_nwLUnitVec3f,
        eObjectType_nwLRotation3f
    }

    public enum nwEVertexProperty
    {
        eNORMAL
    }

    public interface InwOpState10
    {
        object ObjectFactory(nwEObjectType objectType, object arg1, object arg2);
    }

    public interface InwOaPath
    {
        /// <summary>The item's address: its model's index, then the child positions down to it.</summary>
        object ArrayData { get; }

        IEnumerable Fragments();
    }

    public interface InwOaFragment3
    {
        InwOaPath path { get; }

        object GetLocalToWorldMatrix();

        void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback);
    }

    public interface InwSimpleVertex
    {
        /// <summary>Three floats, in the fragment's local coordinates.</summary>
        object coord { get; }
    }

    public interface InwSimplePrimitivesCB
    {
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);

        void Point(InwSimpleVertex v1);

        void SnapPoint(InwSimpleVertex v1);

        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
    }

    public interface InwLVec3f
    {
        double data1 { get; }
        double data2 { get; }
        double data3 { get; }

        void SetValue(double x, double y, double z);
    }

    public interface InwLUnitVec3f
    {
        void SetValue(double x, double y, double z);
    }

    public interface InwLRotation3f
    {
        void SetValue(InwLUnitVec3f axis, double angle);
    }

    /// <summary>A 4x4 matrix of sixteen doubles applied to row vectors: the translation sits in 12..14.</summary>
    public interface InwLTransform3f3
    {
        object Matrix { get; }
        bool IsAffine { get; }

        InwLVec3f GetTranslation();

        void MakeTranslation(InwLVec3f translation);

        void MakeRotation(InwLRotation3f rotation);
    }
}
