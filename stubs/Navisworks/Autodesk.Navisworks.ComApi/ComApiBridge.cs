// Stand-in for Navisworks' Autodesk.Navisworks.Api.ComApi bridge: the COM view of the open model's items and triangles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOpState10 State { get; } = new OpState();

        /// <summary>The COM path of an item of the main document.</summary>
        public static InwOaPath ToInwOaPath(ModelItem item)
        {
            var document = Application.MainDocument ?? throw new InvalidOperationException("There is no main document.");
            var root = item.AncestorsAndSelf.Last();
            int modelIndex = document.ModelList.FindIndex(m => m.RootItem == root);
            if (modelIndex < 0) throw new ArgumentException("The item is not in the main document.");
            var path = new List<int>();
            for (var it = item; it.Parent != null; it = it.Parent) path.Insert(0, it.Parent.ChildList.IndexOf(it));
            path.Insert(0, modelIndex);
            return new OaPath(item, path.ToArray());
        }

        private sealed class OpState : InwOpState10
        {
            /// <summary>
            /// Only these four types are made, arg1 and arg2 are ignored, and any other type
            /// throws. Navisworks' ObjectFactory makes many more COM object types.
            /// </summary>
            public object ObjectFactory(nwEObjectType objectType, object arg1, object arg2)
            {
                switch (objectType)
                {
                    case nwEObjectType.eObjectType_nwLTransform3f: return new LTransform();
                    case nwEObjectType.eObjectType_nwLVec3f: return new LVec();
                    case nwEObjectType.eObjectType_nwLUnitVec3f: return new LUnitVec();
                    case nwEObjectType.eObjectType_nwLRotation3f: return new LRotation();
                    default: throw new ArgumentOutOfRangeException(nameof(objectType));
                }
            }
        }

        private sealed class OaPath : InwOaPath
        {
            private readonly ModelItem _item;
            private readonly int[] _path;

            public OaPath(ModelItem item, int[] path) { _item = item; _path = path; }

            public object ArrayData => _path.Clone();

            // An item with triangles of its own has one fragment; other items have none.
            public IEnumerable Fragments() => _item.HasGeometry ? new[] { new Fragment(this, _item.Triangles) } : new Fragment[0];
        }

        /// <summary>The item's triangles, held relative to their lowest corner, which the fragment's matrix moves back.</summary>
        private sealed class Fragment : InwOaFragment3
        {
            private readonly double[] _triangles;
            private readonly double[] _origin = { double.MaxValue, double.MaxValue, double.MaxValue };

            public Fragment(InwOaPath path, double[] triangles)
            {
                this.path = path;
                _triangles = triangles;
                for (int i = 0; i < triangles.Length; i++) _origin[i % 3] = Math.Min(_origin[i % 3], triangles[i]);
            }

            public InwOaPath path { get; }

            public object GetLocalToWorldMatrix()
            {
                var move = new LVec();
                move.SetValue(_origin[0], _origin[1], _origin[2]);
                var transform = new LTransform();
                transform.MakeTranslation(move);
                return transform;
            }

            /// <summary>
            /// vertexProperties is ignored, so vertices carry coordinates only and no normals. Only
            /// Triangle is ever called, never Line, Point or SnapPoint, which Navisworks also calls
            /// for line and point geometry.
            /// </summary>
            public void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback)
            {
                for (int i = 0; i < _triangles.Length; i += 9)
                    callback.Triangle(Vertex(i), Vertex(i + 3), Vertex(i + 6));
            }

            private InwSimpleVertex Vertex(int i) => new SimpleVertex(new[]
            {
                (float)(_triangles[i] - _origin[0]), (float)(_triangles[i + 1] - _origin[1]), (float)(_triangles[i + 2] - _origin[2])
            });
        }

        private sealed class SimpleVertex : InwSimpleVertex
        {
            public SimpleVertex(float[] coord) { this.coord = coord; }

            public object coord { get; }
        }

        private sealed class LVec : InwLVec3f
        {
            public double data1 { get; private set; }
            public double data2 { get; private set; }
            public double data3 { get; private set; }

            public void SetValue(double x, double y, double z)
            {
                data1 = x;
                data2 = y;
                data3 = z;
            }
        }

        private sealed class LUnitVec : InwLUnitVec3f
        {
            public double X, Y, Z;

            public void SetValue(double x, double y, double z)
            {
                double length = Math.Sqrt(x * x + y * y + z * z);
                if (length == 0) throw new ArgumentException("A unit vector cannot be zero.");
                X = x / length;
                Y = y / length;
                Z = z / length;
            }
        }

        private sealed class LRotation : InwLRotation3f
        {
            public LUnitVec Axis;
            public double Angle;

            public void SetValue(InwLUnitVec3f axis, double angle)
            {
                Axis = (LUnitVec)axis;
                Angle = angle;
            }
        }

        private sealed class LTransform : InwLTransform3f3
        {
            private readonly double[] _m = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

            public object Matrix => _m.Clone();

            public bool IsAffine => _m[3] == 0 && _m[7] == 0 && _m[11] == 0 && _m[15] == 1;

            public InwLVec3f GetTranslation()
            {
                var t = new LVec();
                t.SetValue(_m[12], _m[13], _m[14]);
                return t;
            }

            public void MakeTranslation(InwLVec3f translation)
            {
                Identity();
                _m[12] = translation.data1;
                _m[13] = translation.data2;
                _m[14] = translation.data3;
            }

            public void MakeRotation(InwLRotation3f rotation)
            {
                var r = (LRotation)rotation;
                double[] k = { r.Axis.X, r.Axis.Y, r.Axis.Z };
                double c = Math.Cos(r.Angle), s = Math.Sin(r.Angle);
                Identity();
                // Row i is where axis i goes: M[i][j] = R[j][i], with R = cos*I + sin*K + (1-cos)*k*kT for column vectors.
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                    {
                        double column = (i == j ? c : 0) + (1 - c) * k[i] * k[j];
                        // K[j][i], K being the cross-product matrix of k.
                        double cross = j == 0 ? (i == 1 ? -k[2] : i == 2 ? k[1] : 0)
                            : j == 1 ? (i == 0 ? k[2] : i == 2 ? -k[0] : 0)
                            : (i == 0 ? -k[1] : i == 1 ? k[0] : 0);
                        _m[i * 4 + j] = column + s * cross;
                    }
            }

            private void Identity()
            {
                for (int i = 0; i < 16; i++) _m[i] = i % 5 == 0 ? 1 : 0;
            }
        }
    }
}
