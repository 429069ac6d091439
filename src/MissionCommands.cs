// Voice commands that start missions.

using System;
using UnityEngine;

namespace KORA
{
    /// <summary>
    /// Each command checks its input, picks a MechJeb mission when MechJebBridge.Available says so,
    /// otherwise the built-in mission, and either starts it at once or defers it through Confirm.
    /// </summary>
    public static class MissionCommands
    {
        public const string Started = "임무를 시작합니다. 진행 상황은 자동으로 보고드립니다.";

        public static string BusyMessage()
        {
            // It reads MissionRunner.Current.Name, so callers check MissionRunner.Busy first.
            return "'" + MissionRunner.Current.Name + "' 수행 중입니다. 직접 조종하시려면 먼저 '중단'이라고 해 주세요.";
        }

        static string Run(Mission m)
        {
            // Start returns null on success, which becomes the Started reply; otherwise its
            // failure text is returned.
            return MissionRunner.Start(m) ?? Started;
        }

        // From Confirm: a Start failure has to be spoken, not returned.
        static void RunConfirmed(Mission m)
        {
            // Inside the confirm callback nothing receives a return value, so a failure note has
            // to be spoken here.
            string note = MissionRunner.Start(m);
            if (note != null)
            {
                KORACore.Say(note);
            }
        }

        public static string ExecuteNode(Vessel v)
        {
            // A node burn starts at once, without confirmation.
            Mission m = MechJebBridge.Available(v)
                ? (Mission)new MechJebMission(v, MechJebMission.Kind.Node, 0, 0)
                : new NodeBurn(v, null);
            return Run(m);
        }

        public static string Circularize(Vessel v, bool atApoapsis)
        {
            return Run(new OrbitChange(v, atApoapsis));
        }

        public static string ChangeOrbit(Vessel v, bool apoapsis, double km)
        {
            // Zero is accepted; the kilometres are turned into metres for OrbitChange.
            if (km < 0)
            {
                return "고도는 0 이상이어야 합니다.";
            }
            return Run(new OrbitChange(v, apoapsis, km * 1000));
        }

        // Orbit default when the launch is called without an altitude: well
        // above the atmosphere, else well above the surface.
        public static double DefaultOrbitKm(CelestialBody b)
        {
            // Worked case: a 70 km atmosphere gives 80 km, and a 6.8 km terrain ceiling (11.8 km)
            // does not raise it. The result is rounded up to a multiple of 5 with a floor of 10,
            // so an airless 60 km radius gives 6 km, which becomes 10.
            double km = b.atmosphere ? b.atmosphereDepth / 1000 + 10 : b.Radius * 0.1 / 1000;
            if (b.pqsController != null)
            {
                km = Math.Max(km, b.pqsController.mapMaxHeight / 1000 + 5);
            }
            return Math.Max(10, Math.Ceiling(km / 5) * 5);
        }

        public static string Launch(Vessel v, double km, double heading)
        {
            if (km <= 0)
            {
                // Zero or a negative value means no altitude was given; the range check below also
                // applies to the default.
                km = DefaultOrbitKm(v.mainBody);
            }
            if (km < 10 || km > 50000)
            {
                return "목표 고도는 10~50000km 사이여야 합니다.";
            }

            // During a running mission, retarget instead.
            if (MissionRunner.Busy)
            {
                // While a mission runs, the launch call becomes a Retarget in metres, with no
                // confirmation and no lying-down check.
                return MissionRunner.Current.Retarget(km * 1000);
            }
            // The attitude check applies only to a grounded vessel.
            if (v.LandedOrSplashed && LyingDown(v))
            {
                return "기체가 누워 있습니다. 자동 발사는 세워진 상태에서만 됩니다. 발사대에서 세워서 발사하거나, 활주로에서는 직접 이륙해 주세요.";
            }

            bool mj = MechJebBridge.Available(v);
            // MechJeb availability is fixed now, but the mission is built only when the player
            // confirms.
            Confirm.Request(() => RunConfirmed(mj
                ? (Mission)new MechJebMission(v, MechJebMission.Kind.Ascent, km * 1000, heading)
                : new Launch(v, km * 1000, heading)));
            return Lines.NeedConfirm(km.ToString("0") + "km 궤도 발사를" + (mj ? " (MechJeb)" : ""));
        }

        static bool LyingDown(Vessel v)
        {
            // Local vertical runs from the body centre through the vessel's centre of mass; a
            // vessel whose up axis is more than 45 degrees from it counts as lying down.
            Vector3d up = (v.CoMD - v.mainBody.position).normalized;
            return Vector3.Angle(v.ReferenceTransform.up, (Vector3)up) > 45f;
        }

        static bool HasChutes(Vessel v)
        {
            for (int i = 0; i < v.parts.Count; i++)
            {
                if (v.parts[i].Modules.GetModules<ModuleParachute>().Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static string Land(Vessel v)
        {
            // A plane is not landed on its engines, unless it carries parachutes.
            if (v.vesselType == VesselType.Plane && !HasChutes(v))
            {
                // Only plane-type vessels without any parachute are refused; every other vessel
                // goes on to confirmation.
                return "이 기체는 우주비행기라 수직 엔진 착륙이 안전하지 않습니다. 재진입 후 활주로에 활공 착륙하거나, 낙하산을 달아 주세요.";
            }

            bool mj = MechJebBridge.Available(v);
            Confirm.Request(() => RunConfirmed(mj
                ? (Mission)new MechJebMission(v, MechJebMission.Kind.Land, 0, 0)
                : new Landing(v)));
            return Lines.NeedConfirm(v.mainBody.bodyName + " 자동 착륙을" + (mj ? " (MechJeb)" : ""));
        }
    }
}
