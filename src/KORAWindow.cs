/*
 * Runs KORA's in-flight chat window. Start registers game-event handlers and a toolbar button,
 * docking and undocking become chat messages, Update refreshes a one-second status line, and OnGUI
 * draws the log and an input row that hands typed text to CommandParser. While the text field has
 * focus, a control lock stops keystrokes from steering the vessel. KORABootstrap stays alive
 * across scenes. On each scene-load request it resets the shared KORACore, Confirm, MissionRunner,
 * Brain and SettingsWindow state, so nothing carries into the next scene.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class KORAWindow : MonoBehaviour
    {
        private const int WindowId = 1263489601;
        /// <summary>
        /// Control name shared by SetNextControlName and both focus checks in DrawWindow; the
        /// Enter/Escape handling and the typing flag only work while these match.
        /// </summary>
        private const string InputName = "KORAInput";
        /// <summary>
        /// The same id is used to set and remove the lock, so SetLock(false) removes exactly the
        /// lock SetLock(true) placed.
        /// </summary>
        private const string LockId = "KORA_TextInput";
        private const float W = 460f, H = 440f;

        /// <summary>
        /// Static, so a dragged position survives into later flight scenes; a negative x means not
        /// yet placed, which Start turns into a right-aligned position.
        /// </summary>
        private static Rect rect = new Rect(-1f, 90f, W, H);
        private Vector2 scroll;
        private string input = "";
        private bool typing;
        private bool locked;
        /// <summary>
        /// Last KORACore.LogVersion drawn; any change makes DrawWindow jump the scroll view to the
        /// bottom.
        /// </summary>
        private int seenVersion = -1;
        /// <summary>
        /// Realtime timestamp before which Update won't refresh statusText.
        /// </summary>
        private float nextStatus;
        private string statusText = "";
        private readonly Monitor monitor = new Monitor();
        /// <summary>
        /// Name of the vessel just docked with, held until Update can announce it; null means
        /// nothing is pending.
        /// </summary>
        private string pendingDock;

        private ApplicationLauncherButton button;
        private Texture2D icon;
        private Font font;
        private GUIStyle koraStyle, userStyle, fieldStyle, buttonStyle, headerStyle, statusStyle;

        private void Start()
        {
            KORACore.LoadSettings();
            // Example: on a 1920-pixel-wide screen x becomes 1920 - 460 - 20 = 1440, leaving a
            // 20-pixel right margin.
            if (rect.x < 0f) rect.x = Screen.width - W - 20f;
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onPartCouple.Add(OnCouple);
            GameEvents.onVesselsUndocking.Add(OnUndock);
            // Covers a launcher that is already ready when Start runs; AddButton's null check
            // keeps a later ready event from adding a second button.
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void OnVesselChange(Vessel v)
        {
            // 다른 기체로 조종권이 넘어가면 여기서도 KORA가 말할 수 있다.
            KORACore.Touch();
        }

        private void OnCouple(GameEvents.FromToAction<Part, Part> action)
        {
            // Update announces it once the merged vessel is active.
            if (!KORACore.Online) return;
            // Takes whichever side is not the active vessel, so the announcement names the other
            // craft.
            pendingDock = (action.from.vessel == FlightGlobals.ActiveVessel ? action.to.vessel : action.from.vessel).vesselName;
        }

        private void OnUndock(Vessel oldVessel, Vessel newVessel)
        {
            // Speaks only when both resulting vessels carry a KORA core.
            if (!KORACore.Online || !KORACore.HasCore(oldVessel) || !KORACore.HasCore(newVessel)) return;
            KORACore.Say("분리 완료. 분리된 쪽 KORA는 자기 기억으로 다시 깨어납니다.");
        }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onPartCouple.Remove(OnCouple);
            GameEvents.onVesselsUndocking.Remove(OnUndock);
            // The launcher instance may already be gone during scene teardown, so it is checked
            // before removing the button.
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            if (icon != null) Destroy(icon);   // a new one is made for each flight scene
            // Releases the control lock if it is held, so leaving the scene while typing doesn't
            // leave ship controls locked.
            SetLock(false);
        }

        private void AddButton()
        {
            if (button != null) return;
            icon = MakeIcon();
            // The toggle callbacks only set the shared WindowVisible flag; Update copies that flag
            // back onto the button when something else changes it.
            button = ApplicationLauncher.Instance.AddModApplication(
                () => KORACore.WindowVisible = true, () => KORACore.WindowVisible = false,
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW, icon);
        }

        private void FixedUpdate()
        {
            // Mission logic advances on physics ticks, not render frames.
            MissionRunner.FixedUpdate();
        }

        private void Update()
        {
            monitor.Update();
            // Waits until an active vessel exists, so the core count is taken on the vessel now in
            // control.
            if (pendingDock != null && FlightGlobals.ActiveVessel != null)
            {
                KORACore.Touch();
                KORACore.Say(pendingDock + "와 도킹 완료. 이 기체에 KORA 코어가 " +
                             ModuleKORA.CoreCount(FlightGlobals.ActiveVessel) +
                             "개 있습니다. 제가 대표로 말씀드리고, 나머지는 대기하면서 각자 기억을 보존합니다.");
                pendingDock = null;
            }
            // Recomputed every frame: the lock is held only while the field has focus and the
            // window is shown, and SetLock ignores unchanged values.
            SetLock(typing && KORACore.WindowVisible);
            if (button != null)
            {
                bool want = button.toggleButton.CurrentState == UIRadioButton.State.True;
                // Brings the button in line when WindowVisible was changed by other means, such as
                // the × button or a scene reset.
                if (KORACore.WindowVisible && !want) button.SetTrue(false);
                else if (!KORACore.WindowVisible && want) button.SetFalse(false);
            }
            if (KORACore.WindowVisible && Time.realtimeSinceStartup >= nextStatus)
            {
                // Refreshes at most once per real second; realtimeSinceStartup ignores Unity's
                // time scale, so the rate holds under time warp.
                nextStatus = Time.realtimeSinceStartup + 1f;
                string why;
                Vessel ctl = KORACore.Controllable(out why);
                // Shows a telemetry summary of the controllable vessel, or the reason KORACore
                // gives for having none.
                statusText = ctl != null ? Telemetry.Brief(ctl) : why;
            }
        }

        private void SetLock(bool on)
        {
            // Lock and IME calls run only on an actual change of state.
            if (on == locked) return;
            locked = on;
            if (on)
            {
                InputLockManager.SetControlLock(
                    ControlTypes.ALL_SHIP_CONTROLS | ControlTypes.THROTTLE |
                    ControlTypes.YAW | ControlTypes.PITCH | ControlTypes.ROLL, LockId);
                // Turns on input-method composition so Korean text can be composed in the field.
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
            // Styles are built once; a non-null koraStyle marks them as ready.
            if (koraStyle != null) return;
            // Several font names are passed so a font that can render Hangul is found on the
            // user's system.
            font = Font.CreateDynamicFontFromOSFont(
                new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "Arial Unicode MS", "Arial" }, 14);
            GUISkin skin = HighLogic.Skin;
            koraStyle = new GUIStyle(skin.label);
            koraStyle.font = font; koraStyle.fontSize = 14; koraStyle.wordWrap = true; koraStyle.richText = false;
            koraStyle.normal.textColor = new Color(0.55f, 0.92f, 1.0f);
            // Each derived style copies koraStyle, so it inherits its font, size and wrapping
            // before overriding colour or layout.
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
            // Clearing typing here lets the next Update release the control lock once the window
            // is hidden.
            if (!KORACore.WindowVisible) { typing = false; return; }
            GUI.skin = HighLogic.Skin;
            EnsureStyles();
            // The returned rect is stored so dragging moves the window on later frames.
            rect = GUILayout.Window(WindowId, rect, DrawWindow, "KORA",
                GUILayout.Width(W), GUILayout.Height(H));
        }

        private void DrawWindow(int id)
        {
            Event e = Event.current;
            // Read before the input row is drawn, so this reflects focus from the previous GUI
            // pass.
            bool focused = GUI.GetNameOfFocusedControl() == InputName;

            // Keys are handled before TextField sees them; e.Use consumes the event so Enter
            // doesn't also reach the field.
            if (focused && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Submit();
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Escape)
                {
                    // Dropping focus makes the typing flag false at the end of this pass, which
                    // releases the control lock on the next Update.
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

            // Setting scroll.y to float.MaxValue puts the view at the bottom, because the scroll
            // view clamps it to the content height.
            if (seenVersion != KORACore.LogVersion) { seenVersion = KORACore.LogVersion; scroll.y = float.MaxValue; }
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            for (int i = 0; i < KORACore.Log.Count; i++)
            {
                ChatEntry entry = KORACore.Log[i];
                GUILayout.Label(entry.Who + "> " + entry.Text, entry.Who == "KORA" ? koraStyle : userStyle);
            }
            // Shows 1 to 3 dots, changing three times a second; at 10.5 s, (int)31.5 = 31, 31 % 3
            // = 1, giving two dots.
            if (Brain.Busy) GUILayout.Label("KORA> " + new string('.', 1 + (int)(Time.realtimeSinceStartup * 3) % 3), koraStyle);
            GUILayout.EndScrollView();

            if (!KORACore.Online)
            {
                if (GUILayout.Button("Wake KORA", buttonStyle)) KORACore.SetOnline(true);
                // With no text field shown there is nothing to type into, so the lock flag is
                // cleared.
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
                // Taken after the field is laid out, so a click into the field this pass counts.
                typing = GUI.GetNameOfFocusedControl() == InputName;
            }
            GUI.DragWindow();
        }

        private void Submit()
        {
            string text = input;
            input = "";
            // The field is emptied even for blank input; whitespace-only text is dropped instead
            // of being sent to the parser.
            if (!string.IsNullOrEmpty(text) && text.Trim().Length > 0) CommandParser.Handle(text);
        }

        private static Texture2D MakeIcon()
        {
            // A 38×38 icon without mipmaps, drawn pixel by pixel below.
            Texture2D t = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            Color clear = new Color(0, 0, 0, 0);
            Color light = new Color(0.82f, 0.82f, 0.8f, 1f);
            Color dark = new Color(0.1f, 0.11f, 0.13f, 1f);
            Color cyan = new Color(0.35f, 0.92f, 1f, 1f);
            for (int y = 0; y < 38; y++)
            {
                for (int x = 0; x < 38; x++)
                {
                    // dl and dt are distances to the nearest side edge and the nearest top or
                    // bottom edge; a pixel at x = 5, y = 30 has dl = 5 and dt = 7.
                    int dl = Mathf.Min(x, 37 - x), dt = Mathf.Min(y, 37 - y);
                    // Lit where the pixel is at least 2 columns from either side and 6 rows from
                    // either end.
                    bool shield = dl + dt >= 8 && dl >= 2 && !(dt < 6);
                    Color c = shield ? light : clear;
                    // Rows 16–21 of the lit area form a dark band.
                    if (shield && y >= 16 && y <= 21) c = dark;
                    // Inside the band, rows 17–20 of columns 7–30 turn cyan, but each column where
                    // (x - 7) % 4 == 3 stays dark, giving six 3-pixel segments: 7–9, 11–13, …
                    // 27–29.
                    if (shield && y >= 17 && y <= 20 && x >= 7 && x <= 30 && (x - 7) % 4 != 3) c = cyan;
                    t.SetPixel(x, y, c);
                }
            }
            // Apply uploads the SetPixel changes to the texture.
            t.Apply();
            return t;
        }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KORABootstrap : MonoBehaviour
    {
        public static KORABootstrap Instance;

        private void Awake()
        {
            Instance = this;
            // Kept across scene changes, so the scene-load handler below stays subscribed for the
            // whole session.
            DontDestroyOnLoad(this);
            KORACore.LoadSettings();
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoad);
        }

        /// <summary>
        /// Runs when a scene change is requested, so shared static state is cleared before any new
        /// scene's behaviours start.
        /// </summary>
        private void OnSceneLoad(GameScenes scene)
        {
            KORACore.Online = false;
            KORACore.WindowVisible = false;
            Confirm.Cancel();
            MissionRunner.Reset();
            Brain.ClearPending();
            SettingsWindow.Visible = false;
        }
    }
}
