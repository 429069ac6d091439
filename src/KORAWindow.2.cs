using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class KORAWindow : MonoBehaviour
    {
        /// <summary>
        /// An arbitrary fixed id. IMGUI tracks windows by id, so it must stay distinct from other
        /// windows in the scene.
        /// </summary>
        private const int WindowId = 1263489601;
        /// <summary>
        /// The text field is named with this. Focus checks before and after drawing compare against
        /// it.
        /// </summary>
        private const string InputName = "KORAInput";
        /// <summary>
        /// Removing the lock needs this exact key.
        /// </summary>
        private const string LockId = "KORA_TextInput";
        private const float W = 460f, H = 440f;

        /// <summary>
        /// Static so the position outlives each flight-scene instance. An x of -1 marks "not yet
        /// placed".
        /// </summary>
        private static Rect rect = new Rect(-1f, 90f, W, H);
        private Vector2 scroll;
        private string input = "";
        private bool typing;
        private bool locked;
        private int seenVersion = -1;
        private float nextStatus;
        private string statusText = "";
        private readonly Monitor monitor = new Monitor();
        /// <summary>
        /// Non-null means a docking message is queued. Update says it once an active vessel exists,
        /// then clears it.
        /// </summary>
        private string pendingDock;

        private ApplicationLauncherButton button;
        private Texture2D icon;
        private Font font;
        private GUIStyle koraStyle, userStyle, fieldStyle, buttonStyle, headerStyle, statusStyle;

        private void Start()
        {
            KORACore.LoadSettings();
            // Placed once at the right edge with a 20px margin. For example, a 1920px screen gives
            // 1920 - 460 - 20 = 1440.
            if (rect.x < 0f) rect.x = Screen.width - W - 20f;
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onPartCouple.Add(OnCouple);
            GameEvents.onVesselsUndocking.Add(OnUndock);
            // The ready event may already have fired, so add directly as well. AddButton's guard
            // makes a second call harmless.
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void OnVesselChange(Vessel v)
        {
            // 다른 기체로 조종권이 넘어가면 여기서도 KORA가 말할 수 있다.
            KORACore.Touch();
        }

        private void OnUndock(Vessel oldVessel, Vessel newVessel)
        {
            // Only speak when online and both resulting vessels have a core.
            if (!KORACore.Online || !KORACore.HasCore(oldVessel) || !KORACore.HasCore(newVessel)) return;
            KORACore.Say("분리 완료. 분리된 쪽 KORA는 자기 기억으로 다시 깨어납니다.");
        }

        private void OnDestroy()
        {
            // Undo every subscription from Start, or events reach a destroyed object.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onPartCouple.Remove(OnCouple);
            GameEvents.onVesselsUndocking.Remove(OnUndock);
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            // The lock is global, so it must be released here or the controls stay locked.
            SetLock(false);
        }

        private void AddButton()
        {
            if (button != null) return;
            icon = MakeIcon();
            // The callbacks only set WindowVisible. Update syncs the button from it.
            button = ApplicationLauncher.Instance.AddModApplication(
                () => KORACore.WindowVisible = true, () => KORACore.WindowVisible = false,
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW, icon);
        }

        private void FixedUpdate()
        {
            MissionRunner.FixedUpdate();
        }

        private void Update()
        {
            monitor.Update();
            if (pendingDock != null && FlightGlobals.ActiveVessel != null)
            {
                KORACore.Touch();
                KORACore.Say(pendingDock + "와 도킹 완료. 이 기체에 KORA 코어가 " +
                             ModuleKORA.CoreCount(FlightGlobals.ActiveVessel) +
                             "개 있습니다. 제가 대표로 말씀드리고, 나머지는 대기하면서 각자 기억을 보존합니다.");
                pendingDock = null;
            }
            // Locked only while the field is focused and shown. Repeats are filtered in SetLock.
            SetLock(typing && KORACore.WindowVisible);
            if (button != null)
            {
                // Keep the toggle matching WindowVisible after × or a scene load. False suppresses
                // the toggle callbacks.
                bool want = button.toggleButton.CurrentState == UIRadioButton.State.True;
                if (KORACore.WindowVisible && !want) button.SetTrue(false);
                else if (!KORACore.WindowVisible && want) button.SetFalse(false);
            }
            // Once per real second. Real time is unaffected by pause and warp.
            if (KORACore.WindowVisible && Time.realtimeSinceStartup >= nextStatus)
            {
                nextStatus = Time.realtimeSinceStartup + 1f;
                string why;
                Vessel ctl = KORACore.Controllable(out why);
                statusText = ctl != null ? Telemetry.Brief(ctl) : why;
            }
        }

        private void SetLock(bool on)
        {
            // Only transitions do work, so a per-frame call is cheap.
            if (on == locked) return;
            locked = on;
            if (on)
            {
                InputLockManager.SetControlLock(
                    ControlTypes.ALL_SHIP_CONTROLS | ControlTypes.THROTTLE |
                    ControlTypes.YAW | ControlTypes.PITCH | ControlTypes.ROLL, LockId);
                // The IME is on for composed input. Auto restores the default.
                Input.imeCompositionMode = IMECompositionMode.On;
            }
            else
            {
                InputLockManager.RemoveControlLock(LockId);
                Input.imeCompositionMode = IMECompositionMode.Auto;
            }
        }

        private void EnsureStyles()
        {
            // Built on the first draw only.
            if (koraStyle != null) return;
            font = Font.CreateDynamicFontFromOSFont(
                new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "Arial Unicode MS", "Arial" }, 14);
            GUISkin skin = HighLogic.Skin;
            koraStyle = new GUIStyle(skin.label);
            // Rich text is off so angle brackets in the log stay literal.
            koraStyle.font = font; koraStyle.fontSize = 14; koraStyle.wordWrap = true; koraStyle.richText = false;
            koraStyle.normal.textColor = new Color(0.55f, 0.92f, 1.0f);
            userStyle = new GUIStyle(koraStyle);
            userStyle.normal.textColor = new Color(0.92f, 0.92f, 0.92f);
            statusStyle = new GUIStyle(koraStyle);
            statusStyle.fontSize = 12; statusStyle.wordWrap = false;
            statusStyle.normal.textColor = new Color(1f, 0.78f, 0.3f);
            headerStyle = new GUIStyle(koraStyle);
            headerStyle.fontStyle = FontStyle.Bold; headerStyle.wordWrap = false;
            fieldStyle = new GUIStyle(skin.textField);
            fieldStyle.font = font; fieldStyle.fontSize = 14;
            buttonStyle = new GUIStyle(skin.button);
            buttonStyle.font = font; buttonStyle.fontSize = 13;
        }

        private void OnGUI()
        {
            // Clearing typing lets Update release the lock when hidden.
            if (!KORACore.WindowVisible) { typing = false; return; }
            // GUI.skin is reset per OnGUI call, so reapply it.
            GUI.skin = HighLogic.Skin;
            EnsureStyles();
            // Store the result so drags persist.
            rect = GUILayout.Window(WindowId, rect, DrawWindow, "KORA",
                GUILayout.Width(W), GUILayout.Height(H));
        }

        private void DrawWindow(int id)
        {
            Event e = Event.current;
            bool focused = GUI.GetNameOfFocusedControl() == InputName;

            // Catch Enter and Escape before the TextField does. Use() consumes the key. Escape
            // just unfocuses.
            if (focused && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Submit();
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Escape)
                {
                    GUI.FocusControl(null);
                    e.Use();
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(KORACore.Online ? "● ONLINE" : "○ OFFLINE", headerStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Brain.Label + " · 유머 " + KORACore.Humor + "% · 정직도 " + KORACore.Honesty + "% · 잡담 " +
                            (KORACore.TalkMode ? "켜짐" : "꺼짐"), statusStyle);
            if (GUILayout.Button("설정", buttonStyle, GUILayout.Width(44))) SettingsWindow.Visible = !SettingsWindow.Visible;
            if (GUILayout.Button("×", buttonStyle, GUILayout.Width(26))) KORACore.WindowVisible = false;
            GUILayout.EndHorizontal();
            GUILayout.Label(statusText, statusStyle);

            // New entries jump to the bottom. float.MaxValue is clamped to the end.
            if (seenVersion != KORACore.LogVersion) { seenVersion = KORACore.LogVersion; scroll.y = float.MaxValue; }
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            for (int i = 0; i < KORACore.Log.Count; i++)
            {
                ChatEntry entry = KORACore.Log[i];
                GUILayout.Label(entry.Who + "> " + entry.Text, entry.Who == "KORA" ? koraStyle : userStyle);
            }
            // Cycles 1 to 3 dots, three times a second. For example, t = 10.4 → 2 dots.
            if (Brain.Busy) GUILayout.Label("KORA> " + new string('.', 1 + (int)(Time.realtimeSinceStartup * 3) % 3), koraStyle);
            GUILayout.EndScrollView();

            if (!KORACore.Online)
            {
                if (GUILayout.Button("Wake KORA", buttonStyle)) KORACore.SetOnline(true);
                // No field is drawn offline, so typing is false.
                typing = false;
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUI.SetNextControlName(InputName);
                input = GUILayout.TextField(input, fieldStyle, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("전송", buttonStyle, GUILayout.Width(56))) Submit();
                if (GUILayout.Button("중단", buttonStyle, GUILayout.Width(56))) CommandParser.Handle("/abort");
                GUILayout.EndHorizontal();
                // Checked after drawing so a click on the field counts at once.
                typing = GUI.GetNameOfFocusedControl() == InputName;
            }
            // Last, so the buttons take clicks before a drag.
            GUI.DragWindow();
        }

        private void Submit()
        {
            string text = input;
            input = "";
            // Input is always cleared. Blank or whitespace text is dropped.
            if (!string.IsNullOrEmpty(text) && text.Trim().Length > 0) CommandParser.Handle(text);
        }

        private static Texture2D MakeIcon()
        {
            Texture2D t = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            Color clear = new Color(0, 0, 0, 0);
            Color light = new Color(0.82f, 0.82f, 0.8f, 1f);
            Color dark = new Color(0.1f, 0.11f, 0.13f, 1f);
            Color cyan = new Color(0.35f, 0.92f, 1f, 1f);
            for (int y = 0; y < 38; y++)
            {
                for (int x = 0; x < 38; x++)
                {
                    // Distances to the nearest edges. The shield is x 2–35, y 6–31.
                    int dl = Mathf.Min(x, 37 - x), dt = Mathf.Min(y, 37 - y);
                    bool shield = dl + dt >= 8 && dl >= 2 && !(dt < 6);
                    Color c = shield ? light : clear;
                    if (shield && y >= 16 && y <= 21) c = dark;
                    // 24 columns from x 7 to 30 make 6 cyan bars of 3 pixels, with every fourth
                    // column dark.
                    if (shield && y >= 17 && y <= 20 && x >= 7 && x <= 30 && (x - 7) % 4 != 3) c = cyan;
                    t.SetPixel(x, y, c);
                }
            }
            // Pixel edits apply only after this.
            t.Apply();
            return t;
        }
    }

    /// <summary>
    /// Lives for the whole session so it can reset state on every scene change.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KORABootstrap : MonoBehaviour
    {
        public static KORABootstrap Instance;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(this);
            KORACore.LoadSettings();
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoad);
        }

        private void OnSceneLoad(GameScenes scene)
        {
            // Stop everything pending so none of it leaks into the next scene.
            KORACore.Online = false;
            KORACore.WindowVisible = false;
            Confirm.Cancel();
            MissionRunner.Reset();
            Brain.ClearPending();
            SettingsWindow.Visible = false;
        }
    }
}
