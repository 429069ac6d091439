// Stand-in for the game (KSP / Unity): vessels, bodies, orbits, maneuver nodes and flight controls, as state the host sets. Plain state, no physics or rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : zero; } }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3d Cross(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
    // fromThat without its component along excludeThis
    public static Vector3d Exclude(Vector3d excludeThis, Vector3d fromThat)
    {
        double n = excludeThis.sqrMagnitude;
        return n < 1e-24 ? fromThat : fromThat - excludeThis * (Dot(fromThat, excludeThis) / n);
    }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return a * d; }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static explicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public override string ToString() { return "(" + x.ToString("0.###") + ", " + y.ToString("0.###") + ", " + z.ToString("0.###") + ")"; }
}

public interface ITargetable
{
    Transform GetTransform();
    string GetName();
    Vector3d GetObtVelocity();
}

public class PQS
{
    public double mapMaxHeight;
}

public class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName = "";
    public double Radius;
    public double gravParameter;
    public bool atmosphere;
    public double atmosphereDepth;
    public Vector3d position;
    public Vector3d angularVelocity;   // getRFrmVel = angularVelocity x (pos - position)
    public CelestialBody referenceBody;
    public Orbit orbit;
    public PQS pqsController;

    public Vector3d getRFrmVel(Vector3d worldPos) { return Vector3d.Cross(angularVelocity, worldPos - position); }

    public Transform GetTransform() { transform.position = (Vector3)position; return transform; }
    public string GetName() { return bodyName; }
    public Vector3d GetObtVelocity()
    {
        return orbit != null ? orbit.getOrbitalVelocityAtUT(Planetarium.GetUniversalTime()) : Vector3d.zero;
    }
}

public class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE, MANEUVER, IMPACT }

    /// <summary>
    /// Host-set values that nothing here derives, unlike KSP, whose Orbit computes apoapsis,
    /// periapsis and the times to them from its elements.
    /// </summary>
    public double ApA, PeA, ApR, PeR;
    public double timeToAp, timeToPe;
    public double eccentricity, semiMajorAxis, inclination, period;
    public double epoch, meanAnomalyAtEpoch;
    public double EndUT;
    public CelestialBody referenceBody;
    public Orbit nextPatch;
    public PatchTransitionType patchEndTransition = PatchTransitionType.FINAL;

    // Only this much geometry: a circle of radius semiMajorAxis in one plane.
    double Angle(double ut) { return meanAnomalyAtEpoch + 2 * Math.PI * (ut - epoch) / Period(); }

    double Period()
    {
        if (period > 0) return period;
        if (referenceBody != null && referenceBody.gravParameter > 0 && semiMajorAxis > 0)
            return 2 * Math.PI * Math.Sqrt(Math.Pow(semiMajorAxis, 3) / referenceBody.gravParameter);
        return double.PositiveInfinity;
    }

    public Vector3d getRelativePositionAtUT(double UT)
    {
        double a = Angle(UT);
        return new Vector3d(Math.Cos(a), Math.Sin(a), 0) * semiMajorAxis;
    }

    public Vector3d getOrbitalVelocityAtUT(double UT)
    {
        double a = Angle(UT);
        return new Vector3d(-Math.Sin(a), Math.Cos(a), 0) * (2 * Math.PI * semiMajorAxis / Period());
    }
}

public class Planetarium
{
    public static double UT;   // host-set start; Time.FixedStep advances it
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
    public static double GetUniversalTime() { return UT; }
}

public class ManeuverNode
{
    public double UT;
    public Vector3d DeltaV;
    public Orbit nextPatch;
    public PatchedConicSolver solver;

    /// <summary>
    /// Returns DeltaV unchanged and ignores currentOrbit, unlike KSP, where the node's DeltaV is in
    /// the node's own frame and this call turns it into a world vector using the orbit.
    /// </summary>
    public Vector3d GetBurnVector(Orbit currentOrbit) { return DeltaV; }
    public void RemoveSelf() { if (solver != null) solver.maneuverNodes.Remove(this); }
}

public class PatchedConicSolver
{
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();

    public ManeuverNode AddManeuverNode(double UT)
    {
        ManeuverNode n = new ManeuverNode { UT = UT, solver = this };
        int i = maneuverNodes.FindIndex(m => m.UT > UT);
        maneuverNodes.Insert(i < 0 ? maneuverNodes.Count : i, n);
        return n;
    }

    // No patched conics here: predicts nothing (a test may override it to set nextPatch).
    public virtual void UpdateFlightPlan() { }
}

[Flags]
public enum KSPActionGroup
{
    None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64,
    Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048,
    Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536
}

public class ActionGroupList
{
    public KSPActionGroup groups;
    public bool this[KSPActionGroup group] { get { return group != KSPActionGroup.None && (groups & group) == group; } }
    public void SetGroup(KSPActionGroup group, bool active) { if (active) groups |= group; else groups &= ~group; }
    public void ToggleGroup(KSPActionGroup group) { SetGroup(group, !this[group]); }
}

public class FlightCtrlState
{
    public float mainThrottle;
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}

public class VesselSAS
{
    readonly Vessel vessel;
    public Quaternion lockedRotation = Quaternion.identity;
    public VesselSAS(Vessel vessel) { this.vessel = vessel; }

    // No physics: the craft turns at once.
    public void LockRotation(Quaternion rotation)
    {
        lockedRotation = rotation;
        vessel.ReferenceTransform.rotation = rotation;
    }
}

public class VesselAutopilot
{
    public enum AutopilotMode { StabilityAssist, Prograde, Retrograde, Normal, Antinormal, RadialIn, RadialOut, Target, AntiTarget, Maneuver }

    readonly Vessel vessel;
    public AutopilotMode Mode = AutopilotMode.StabilityAssist;
    public readonly VesselSAS SAS;
    public VesselAutopilot(Vessel vessel) { this.vessel = vessel; SAS = new VesselSAS(vessel); }

    /// <summary>
    /// Only the target and maneuver modes are checked here, unlike KSP, where the modes on offer
    /// also depend on the SAS skill of the pilot or probe core.
    /// </summary>
    public bool CanSetMode(AutopilotMode mode)
    {
        if (mode == AutopilotMode.Target || mode == AutopilotMode.AntiTarget) return vessel.targetObject != null;
        if (mode == AutopilotMode.Maneuver)
            return vessel.patchedConicSolver != null && vessel.patchedConicSolver.maneuverNodes.Count > 0;
        return true;
    }

    public bool SetMode(AutopilotMode mode)
    {
        if (!CanSetMode(mode)) return false;
        Mode = mode;
        return true;
    }
}

public class CommNetVessel
{
    public bool IsConnected;
    public bool IsConnectedHome;
    public double SignalStrength;
}

public class DeltaVStageInfo
{
    public int stage;
    public double deltaVActual;
    public double TWRActual;
}

public class VesselDeltaV
{
    public bool IsReady;
    public double TotalDeltaVActual;
    public List<DeltaVStageInfo> OperatingStageInfo = new List<DeltaVStageInfo>();
    public DeltaVStageInfo GetStage(int stage) { return OperatingStageInfo.Find(s => s.stage == stage); }
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public class Vessel : MonoBehaviour, ITargetable
{
    [Flags]
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public Guid id = Guid.NewGuid();
    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.PRELAUNCH;
    public bool LandedOrSplashed
    {
        get { return situation == Situations.LANDED || situation == Situations.SPLASHED || situation == Situations.PRELAUNCH; }
    }
    public bool loaded = true;
    public bool IsControllable = true;
    public bool directSunlight;
    public double altitude, radarAltitude, srfSpeed, verticalSpeed, horizontalSrfSpeed;
    public double latitude, longitude, mach, dynamicPressurekPa;
    public double totalMass = 1;
    public Vector3d obt_velocity, srf_velocity, CoMD;
    public CelestialBody mainBody;
    public Orbit orbit;
    public int currentStage;
    public ITargetable targetObject;
    public VesselDeltaV VesselDeltaV;
    public CommNetVessel Connection;
    public PatchedConicSolver patchedConicSolver;
    public List<Part> parts = new List<Part>();
    public Transform ReferenceTransform = new Transform();
    public ActionGroupList ActionGroups = new ActionGroupList();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public readonly VesselAutopilot Autopilot;

    public Vessel() { Autopilot = new VesselAutopilot(this); }

    public Vector3d GetWorldPos3D() { return CoMD; }

    public List<ProtoCrewMember> GetVesselCrew()
    {
        List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
        foreach (Part p in parts) crew.AddRange(p.protoModuleCrew);
        return crew;
    }

    public Transform GetTransform() { transform.position = (Vector3)CoMD; return transform; }
    public string GetName() { return vesselName; }
    public Vector3d GetObtVelocity() { return obt_velocity; }
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vessel ActiveVessel { get; set; }
}
