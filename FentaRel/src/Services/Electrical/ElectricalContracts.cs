/*
 * Contracts for setting a route elbow's bend angle and an intent-type enum. The preparation
 * interface reads directions, lists editable dimensions, opens a disposable attempt, sets angles,
 * verifies, and classifies errors as fatal or not.
 */
using System;
using System.Collections.Generic;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Being IDisposable lets callers scope an attempt with using. Commit is a separate, explicit
    /// call.
    /// </summary>
    internal interface IRouteElbowAngleAttempt : IDisposable
    {
        void Commit();
    }

    internal interface IRouteElbowPreparation
    {
        (Vec3 First, Vec3 Conjugate) ReadDirections();
        IReadOnlyList<string> EditableBendDimensions();
        IRouteElbowAngleAttempt BeginAttempt();
        void SetBendAngle(string dimension, double radians);
        void VerifyResult();
        bool IsFatal(Exception error);
    }

    /// <summary>
    /// Unknown is 0, the default value. Every other member has a fixed number.
    /// </summary>
    public enum IntentType
    {
        Unknown = 0,
        Spare = 1,
        Space = 2,
        FooterRollup = 3,
        EquipmentMark = 4,
        EquipmentRoomGrouped = 5,
        RoomReceptacles = 6,
        RoomLighting = 7,
        RoomDeviceTyped = 8,
        SatOutlet = 9,
        DataOutlet = 10,
        SubPanel = 11,
        StageEquipment = 12,
        GenericSystem = 13,
    }
}
