// Stand-in for the Revit API: the services the host provides.
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId DirectContext3DService =
                new ExternalServiceId(new Guid("6a1ad2b3-0c1d-4b1f-9d36-3c3b7f3c0d01"));
        }
    }
}
