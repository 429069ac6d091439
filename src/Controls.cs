/*
 * Carries out the pilot's direct commands on a vessel and returns the sentence KORA should say.
 * The commands cover throttle, staging, custom action groups, SAS pointing modes, the five devices
 * with their own action group, solar panels, parachutes and abort. A device command with no on or
 * off changes nothing yet: it registers a Confirm request whose callback runs SetDevice again with
 * a definite value and speaks the result. Abort cancels a pending confirmation and hands over to
 * MissionRunner when a mission is running, otherwise it cuts the throttle.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    // Direct controls. Each returns the Korean sentence to say.
    public static class Controls
    {
        /// <summary>
        /// Indexed by Device; Solar and Parachutes have no action group of their own.
        /// </summary>
        static readonly KSPActionGroup[] Groups =
            { KSPActionGroup.SAS, KSPActionGroup.RCS, KSPActionGroup.Gear, KSPActionGroup.Light, KSPActionGroup.Brakes };

        /// <summary>
        /// Indexed by Device like Groups but for all seven; Groups is read only after Solar and
        /// Parachutes have returned, so indices 5 and 6 never reach it.
        /// </summary>
        static readonly string[] Names = { "SAS", "RCS", "착륙 기어", "조명", "브레이크", "태양전지판", "낙하산" };

        /// <summary>
        /// Action group n (1 to 10) is Custom[n - 1]; ActionGroup rejects other n before indexing.
        /// </summary>
        static readonly KSPActionGroup[] Custom =
        {
            KSPActionGroup.Custom01, KSPActionGroup.Custom02, KSPActionGroup.Custom03, KSPActionGroup.Custom04,
            KSPActionGroup.Custom05, KSPActionGroup.Custom06, KSPActionGroup.Custom07, KSPActionGroup.Custom08,
            KSPActionGroup.Custom09, KSPActionGroup.Custom10
        };

        public static string SetThrottle(Vessel v, float percent)
        {
            // Clamped to 0–100 and shown rounded (150 gives 100%, 42.6 gives 43%); both control
            // states below get the 0–1 fraction.
            float p = Mathf.Clamp(percent, 0f, 100f);
            // Set the same way MissionRunner.Finish zeroes it.
            FlightInputHandler.state.mainThrottle = p / 100f;
            v.ctrlState.mainThrottle = p / 100f;
            return "스로틀 " + p.ToString("0") + "%로 맞췄습니다.";
        }

        public static string Stage(Vessel v)
        {
            StageManager.ActivateNextStage();
            return Lines.Staged(StageManager.CurrentStage);
        }

        public static string ActionGroup(Vessel v, int n)
        {
            if (n < 1 || n > 10) return "액션 그룹은 1번부터 10번까지입니다.";
            v.ActionGroups.ToggleGroup(Custom[n - 1]);
            return "액션 그룹 " + n + "번을 작동했습니다.";
        }

        public static string Point(Vessel v, VesselAutopilot.AutopilotMode mode)
        {
            // SAS is switched on first and stays on even when the mode is refused; the answer says
            // so.
            v.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            if (!v.Autopilot.CanSetMode(mode))
            {
                string why = mode == VesselAutopilot.AutopilotMode.Maneuver ? "기동 노드가 없습니다"
                    : mode == VesselAutopilot.AutopilotMode.Target || mode == VesselAutopilot.AutopilotMode.AntiTarget ? "목표가 없습니다"
                    : "이 기체의 SAS로는 할 수 없습니다";
                return "SAS를 켰지만 " + ModeName(mode) + " 방향은 잡을 수 없습니다. " + why + ".";
            }
            v.Autopilot.SetMode(mode);
            return "SAS를 켜고 " + ModeName(mode) + " 방향으로 고정했습니다.";
        }

        static string ModeName(VesselAutopilot.AutopilotMode mode)
        {
            switch (mode)
            {
                case VesselAutopilot.AutopilotMode.Prograde: return "프로그레이드";
                case VesselAutopilot.AutopilotMode.Retrograde: return "역행";
                case VesselAutopilot.AutopilotMode.Normal: return "노멀";
                case VesselAutopilot.AutopilotMode.Antinormal: return "안티노멀";
                case VesselAutopilot.AutopilotMode.RadialIn: return "방사 내측";
                case VesselAutopilot.AutopilotMode.RadialOut: return "방사 외측";
                case VesselAutopilot.AutopilotMode.Target: return "타겟";
                case VesselAutopilot.AutopilotMode.AntiTarget: return "안티타겟";
                case VesselAutopilot.AutopilotMode.Maneuver: return "기동 노드";
                // Any other mode is called attitude hold.
                default: return "자세 유지";
            }
        }

        public static string SetDevice(Vessel v, Device device, bool? on)
        {
            string name = Names[(int)device];
            bool gear = device == Device.Gear;
            if (on == null)
            {
                // Neither on nor off was said: say what would change and wait for /y.
                bool want = device == Device.Parachutes || !IsOn(v, device);
                // want is true for parachutes and otherwise the opposite of the current state, so
                // gear that is down asks to be raised. The callback passes want as a definite
                // value, so after confirmation SetDevice takes the branches below.
                Confirm.Request(() => KORACore.Say(SetDevice(v, device, want)));
                return Lines.NeedConfirm(name + " " + (device == Device.Parachutes ? "전개를"
                    : gear ? (want ? "내리기를" : "올리기를") : (want ? "켜기를" : "끄기를")));
            }
            if (device == Device.Solar) return Solar(v, on.Value);
            // Asking to turn parachutes off only gets a refusal; nothing changes.
            if (device == Device.Parachutes)
                return on.Value ? Chutes(v) : "낙하산은 전개만 할 수 있습니다.";
            v.ActionGroups.SetGroup(Groups[(int)device], on.Value);
            return name + " " + (gear ? (on.Value ? "내렸습니다." : "올렸습니다.") : (on.Value ? "켰습니다." : "껐습니다."));
        }

        static bool IsOn(Vessel v, Device device)
        {
            // Solar counts as on when any panel on the vessel is EXTENDED.
            if (device != Device.Solar) return v.ActionGroups[Groups[(int)device]];
            for (int i = 0; i < v.parts.Count; i++)
                foreach (var panel in v.parts[i].Modules.GetModules<ModuleDeployableSolarPanel>())
                    if (panel.deployState == ModuleDeployablePart.DeployState.EXTENDED) return true;
            return false;
        }

        static string Solar(Vessel v, bool extend)
        {
            int moved = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                foreach (var panel in v.parts[i].Modules.GetModules<ModuleDeployableSolarPanel>())
                {
                    // Only panels in the opposite state move and are counted; panels in any other
                    // state are skipped.
                    if (extend && panel.deployState == ModuleDeployablePart.DeployState.RETRACTED) panel.Extend();
                    else if (!extend && panel.deployState == ModuleDeployablePart.DeployState.EXTENDED) panel.Retract();
                    else continue;
                    moved++;
                }
            }
            if (moved == 0) return (extend ? "펼칠" : "접을") + " 태양전지판이 없습니다.";
            return "태양전지판 " + moved + "개를 " + (extend ? "펼쳤습니다." : "접었습니다.");
        }

        // Deploys the stowed chutes only.
        static string Chutes(Vessel v)
        {
            int deployed = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                foreach (var chute in v.parts[i].Modules.GetModules<ModuleParachute>())
                {
                    if (chute.deploymentState != ModuleParachute.deploymentStates.STOWED) continue;
                    chute.Deploy();
                    deployed++;
                }
            }
            // Landing tests this prefix to stay quiet when there is nothing to deploy.
            if (deployed == 0) return "전개할 낙하산이 없습니다.";
            return "낙하산 " + deployed + "개를 전개했습니다.";
        }

        // Null when a mission was ended: Finish has spoken already.
        public static string Abort(Vessel v)
        {
            Confirm.Cancel();
            // With no mission running, the throttle is still set to 0 through SetThrottle, whose
            // own sentence is discarded.
            if (MissionRunner.Abort()) return null;
            SetThrottle(v, 0f);
            return "진행 중인 임무가 없습니다. 스로틀을 0으로 내렸습니다.";
        }
    }
}
