/*
 * Describes the vessel actions a language model may call as JSON tool specs, then dispatches each
 * call by name to the matching action and always answers with a string. Specs builds the full list
 * once and caches it, and SpecsFor narrows it to named functions. Execute wraps Run so any
 * exception becomes an "error: " reply. Run finds a controllable vessel, checks whether a mission
 * is already running, and reads the loosely typed arguments through Num, Str and Bool. A reply
 * starting with NeedsConfirm means the action was queued behind a user confirmation rather than
 * performed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    // Function calling surface. Each tool wraps one existing action.
    // Only get_status and get_resources are plain queries.
    public static class LlmTools
    {
        /// <summary>
        /// Prefix for replies whose action waits on a Confirm request: stage, land, launch_to_orbit
        /// when no mission is flying, and plan_transfer from the ground.
        /// </summary>
        public const string NeedsConfirm = "needs_confirm: ";

        /// <summary>
        /// Order matters because set_device casts an item's index in this array to Device, so
        /// position n selects Device value n.
        /// </summary>
        static readonly string[] Devices =
            { "sas", "rcs", "gear", "lights", "brakes", "solar", "parachutes" };

        /// <summary>
        /// Order must match the dirs array in the point case, which maps each mode to an autopilot
        /// mode by index; reordering only one of them points the vessel the wrong way.
        /// </summary>
        static readonly string[] Modes =
            { "stability_assist", "prograde", "retrograde", "normal", "anti_normal",
              "radial_out", "radial_in", "target", "anti_target", "maneuver" };

        /// <summary>
        /// Tools refused with the busy message while a mission runs; launch_to_orbit is listed but
        /// let through in Run, because it then retargets the running mission.
        /// </summary>
        static readonly HashSet<string> NeedsVesselControl = new HashSet<string>
        {
            "set_throttle", "point", "stage", "launch_to_orbit", "circularize",
            "change_orbit", "execute_maneuver", "land", "plan_transfer"
        };

        // Each function takes plain scalar arguments (not one big object)
        // so small local models can fill them in reliably.
        static Dictionary<string, object> Fn(string name, string desc,
            Dictionary<string, object> props, params string[] required)
        {
            // Wraps one function in the chat tool format, with parameters as a JSON schema object;
            // null props become an empty properties map, and required names the arguments the
            // model must fill.
            return Json.Obj(
                "type", "function",
                "function", Json.Obj(
                    "name", name,
                    "description", desc,
                    "parameters", Json.Obj(
                        "type", "object",
                        "properties", props ?? new Dictionary<string, object>(),
                        "required", new List<object>(required))));
        }

        static Dictionary<string, object> P(string type, string desc)
        {
            // An empty description is left out of the schema instead of being sent as an empty
            // string.
            return desc.Length > 0 ? Json.Obj("type", type, "description", desc) : Json.Obj("type", type);
        }

        static Dictionary<string, object> Enum(string desc, params string[] values)
        {
            // Like P for strings, but adds an enum list that limits the model to the given values.
            return desc.Length > 0
                ? Json.Obj("type", "string", "description", desc, "enum", new List<object>(values))
                : Json.Obj("type", "string", "enum", new List<object>(values));
        }

        /// <summary>
        /// Lazily built cache of every spec; it stays null until Specs is first read.
        /// </summary>
        static List<object> specs;
        public static List<object> Specs
        {
            get
            {
                if (specs != null) return specs;
                // warp_to takes its enum values from Navigation.WarpTargets, so that list decides
                // which warp targets the model is offered.
                specs = new List<object>
                {
                    Fn("get_status", "Fresh ship status. Only if [STATUS] in the prompt is not enough.", null),
                    Fn("get_resources", "All resource amounts.", null),
                    Fn("set_throttle", "Set throttle %.",
                       Json.Obj(
                           "percent", P("number", "0-100")),
                       "percent"),
                    Fn("set_device", "Toggle a device. parachutes: deploy only.",
                       Json.Obj(
                           "item", Enum("", Devices),
                           "on", P("boolean", "")),
                       "item", "on"),
                    Fn("point", "Hold SAS direction.",
                       Json.Obj(
                           "mode", Enum("", Modes)),
                       "mode"),
                    Fn("stage", "Activate next stage (user confirms).", null),
                    Fn("action_group", "Toggle action group.",
                       Json.Obj(
                           "number", P("integer", "1-10")),
                       "number"),
                    Fn("launch_to_orbit", "Fly to a circular orbit from pad, ascent or suborbital flight (user confirms). During an ascent mission it just changes the target altitude.",
                       Json.Obj(
                           "altitude_km", P("number", "omit for a safe low orbit of the current body"),
                           "heading", P("number", "deg, 90=east default, 0=polar"))),
                    Fn("circularize", "Circularize; only when apoapsis is above atmosphere.",
                       Json.Obj(
                           "at", Enum("", "apoapsis", "periapsis"))),
                    Fn("change_orbit", "Change Ap or Pe; only from a stable orbit.",
                       Json.Obj(
                           "target", Enum("", "apoapsis", "periapsis"),
                           "altitude_km", P("number", "")),
                       "target", "altitude_km"),
                    Fn("execute_maneuver", "Execute the first maneuver node.", null),
                    Fn("plan_transfer", "From a stable orbit, create a transfer node to a moon of the current body (Mun/Minmus from Kerbin orbit) or back to the parent planet (Mun -> Kerbin). Execute it after with execute_maneuver.",
                       Json.Obj(
                           "body", P("string", "e.g. Mun, Minmus, Kerbin")),
                       "body"),
                    Fn("warp_to", "Time warp. node = 1 min before the burn, soi = after the next sphere-of-influence change, time = N seconds, stop = stop warping.",
                       Json.Obj(
                           "to", Enum("", Navigation.WarpTargets),
                           "seconds", P("number", "only for to=time")),
                       "to"),
                    Fn("land", "Auto-land on current body (user confirms).", null),
                    Fn("abort", "Abort current mission, throttle 0.", null),
                    Fn("set_personality", "Set humor/honesty 0-100.",
                       Json.Obj(
                           "humor", P("integer", ""),
                           "honesty", P("integer", "")))
                };
                return specs;
            }
        }

        // Only the specs for the named functions; all of them when no name
        // matches or no list is given.
        public static List<object> SpecsFor(List<string> names)
        {
            // A null list means every function; a list that matches nothing also ends with the
            // full set below.
            if (names == null) return Specs;
            var list = new List<object>();
            foreach (var s in Specs)
            {
                var name = Json.Path(s, "function", "name") as string;
                if (name != null && names.Contains(name)) list.Add(s);
            }
            // Falls back to the full set rather than an empty one, so a filter naming only unknown
            // functions still leaves the model some tools.
            return list.Count > 0 ? list : Specs;
        }

        // Local models commonly emit numbers as strings.
        static double Num(Dictionary<string, object> a, string key, double fallback)
        {
            object o;
            if (a == null || !a.TryGetValue(key, out o) || o == null) return fallback;
            // A double is used as is; any other type, such as the string "50", is parsed from its
            // text with the invariant culture, so "0.5" always reads as one half, and unparsable
            // text gives fallback.
            if (o is double) return (double)o;
            double d;
            return double.TryParse(o.ToString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? d : fallback;
        }

        static string Str(Dictionary<string, object> a, string key, string fallback)
        {
            object o;
            // Missing or null keys give fallback unchanged, while present values are lowercased,
            // so "Prograde" still matches "prograde" in the enum lookups in Run.
            return a == null || !a.TryGetValue(key, out o) || o == null
                ? fallback : o.ToString().ToLowerInvariant();
        }

        static bool? Bool(Dictionary<string, object> a, string key)
        {
            object o;
            // Returns null rather than false when no value was given, and that null is passed on
            // to Controls.SetDevice.
            if (a == null || !a.TryGetValue(key, out o) || o == null) return null;
            if (o is bool) return (bool)o;
            var s = o.ToString().ToLowerInvariant();
            // Only "true", "on" and "1" count as true; any other text, such as "yes", reads as
            // false.
            return s == "true" || s == "on" || s == "1";
        }

        public static bool IsAction(string name)
        {
            // Any name other than the two query tools counts as an action, unknown names included.
            return name != "get_status" && name != "get_resources";
        }

        public static string Execute(string name, Dictionary<string, object> a)
        {
            // Any exception from Run is logged and returned as "error: " plus its message, so the
            // caller always gets a reply string.
            try { return Run(name, a); }
            catch (Exception e)
            {
                Debug.LogException(e);
                return "error: " + e.Message;
            }
        }

        static string Run(string name, Dictionary<string, object> a)
        {
            // Handled before the vessel lookup, so personality changes work even with no
            // controllable vessel; a missing humor or honesty argument reaches SetPersona as -1.
            if (name == "set_personality")
                return CommandParser.SetPersona((int)Num(a, "humor", -1), (int)Num(a, "honesty", -1));

            string avail;
            // When no vessel can be controlled, avail receives the reason, which is returned as
            // the error.
            var v = KORACore.Controllable(out avail);
            if (v == null) return "error: " + avail;
            // Checked ahead of the busy test, so abort still works while a mission runs; a null
            // result from Controls.Abort is replaced by a default message.
            if (name == "abort") return Controls.Abort(v) ?? "임무를 중단했습니다.";
            if (NeedsVesselControl.Contains(name) && MissionRunner.Busy && name != "launch_to_orbit")
                return "error: " + MissionCommands.BusyMessage();

            switch (name)
            {
                case "get_status":
                    // Adds the running mission's name when busy, and names MechJeb as the flight
                    // computer only when MechJebBridge finds a core for this vessel.
                    return Telemetry.Report(v) +
                        (MissionRunner.Busy ? " 진행 중 임무: " + MissionRunner.Current.Name + "." : "") +
                        " 비행 컴퓨터: " + (MechJebBridge.Available(v) ? "MechJeb" : "KORA 자체") + ".";

                case "get_resources":
                    return Telemetry.ResourceReport(v);

                case "set_throttle":
                    // A missing percent becomes 0, so an incomplete call cuts the throttle.
                    return Controls.SetThrottle(v, (float)Num(a, "percent", 0));

                case "set_device":
                    // An unknown or missing item gives index -1 and an error listing the valid
                    // names.
                    int di = Array.IndexOf(Devices, Str(a, "item", ""));
                    return di < 0 ? "error: item은 " + string.Join(", ", Devices) + " 중 하나여야 합니다."
                        : Controls.SetDevice(v, (Device)di, Bool(a, "on"));

                case "point":
                    int mi = Array.IndexOf(Modes, Str(a, "mode", ""));
                    // Indexed by the mode's position in Modes; for example "retrograde" is index 2
                    // and maps to Retrograde.
                    var dirs = new[] { VesselAutopilot.AutopilotMode.StabilityAssist,
                        VesselAutopilot.AutopilotMode.Prograde, VesselAutopilot.AutopilotMode.Retrograde,
                        VesselAutopilot.AutopilotMode.Normal, VesselAutopilot.AutopilotMode.Antinormal,
                        VesselAutopilot.AutopilotMode.RadialOut, VesselAutopilot.AutopilotMode.RadialIn,
                        VesselAutopilot.AutopilotMode.Target, VesselAutopilot.AutopilotMode.AntiTarget,
                        VesselAutopilot.AutopilotMode.Maneuver };
                    return mi < 0 ? "error: mode는 " + string.Join(", ", Modes) + " 중 하나여야 합니다."
                        : Controls.Point(v, dirs[mi]);

                case "stage":
                    // Staging runs only once the user confirms, and its result is then spoken
                    // instead of returned.
                    Confirm.Request(() => KORACore.Say(Controls.Stage(v)));
                    return NeedsConfirm + Lines.NeedConfirm("다음 스테이지 분리를");

                case "action_group":
                    // A missing number becomes 0, which is outside the advertised 1-10 range;
                    // Controls.ActionGroup decides what to do with it.
                    return Controls.ActionGroup(v, (int)Num(a, "number", 0));

                case "launch_to_orbit":
                {
                    // Clears any earlier pending confirmation, so Confirm.Has afterwards reflects
                    // only what this Launch call queued.
                    Confirm.Cancel();
                    // While a mission flies, Launch changes its target
                    // altitude instead; only a new launch needs confirming.
                    bool flying = MissionRunner.Busy;
                    // Busy is read before Launch, since Launch may start a mission; an omitted
                    // altitude arrives as -1 and an omitted heading as 90.
                    var r = MissionCommands.Launch(v, Num(a, "altitude_km", -1), Num(a, "heading", 90));
                    if (flying) return r;
                    // For a new launch, a queued confirmation means success, and no confirmation
                    // means r holds the refusal text.
                    return Confirm.Has ? NeedsConfirm + r : "error: " + r;
                }

                case "circularize":
                    // Any value other than "periapsis", including a missing or misspelled one,
                    // circularizes at apoapsis.
                    return MissionCommands.Circularize(v, Str(a, "at", "apoapsis") != "periapsis");

                case "change_orbit":
                    // target defaults the same way as in circularize, and a missing altitude_km
                    // arrives as -1.
                    return MissionCommands.ChangeOrbit(v, Str(a, "target", "apoapsis") != "periapsis",
                        Num(a, "altitude_km", -1));

                case "execute_maneuver":
                    return MissionCommands.ExecuteNode(v);

                case "plan_transfer":
                {
                    if (!v.LandedOrSplashed) return Navigation.PlanTransfer(v, Str(a, "body", ""));
                    // From the ground there is no orbit to plan from yet,
                    // so reaching orbit comes first.
                    Confirm.Cancel();
                    // From the ground, a launch to the body's default orbit altitude with heading
                    // 90 is queued instead of a transfer.
                    double alt = MissionCommands.DefaultOrbitKm(v.mainBody);
                    var r = MissionCommands.Launch(v, alt, 90);
                    // The altitude is rounded to whole kilometres in the reply; for example 80.4
                    // shows as 80.
                    return Confirm.Has
                        ? NeedsConfirm + "먼저 " + alt.ToString("0") + "km 궤도에 오른 뒤 전이를 계획하겠습니다. " + r
                        : "error: " + r;
                }

                case "warp_to":
                {
                    var target = Str(a, "to", "");
                    // While a mission runs, only "stop" is allowed; every other target, an empty
                    // one included, gets the busy error.
                    return target != "stop" && MissionRunner.Busy
                        ? "error: " + MissionCommands.BusyMessage()
                        : Navigation.WarpTo(v, target, Num(a, "seconds", 0));
                }

                case "land":
                {
                    // Same pattern as launch_to_orbit: clear, call, then judge success by whether
                    // a confirmation is now pending.
                    Confirm.Cancel();
                    var r = MissionCommands.Land(v);
                    return Confirm.Has ? NeedsConfirm + r : "error: " + r;
                }

                default:
                    // Unknown names reach this point only after a controllable vessel was found.
                    return "error: 알 수 없는 도구 " + name;
            }
        }
    }
}
