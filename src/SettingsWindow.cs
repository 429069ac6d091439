/*
 * Holds an in-flight settings window that edits a working copy of the brain provider, address,
 * models, API key, personality sliders, MechJeb toggle and embedding model, and writes them back
 * only when Save runs. Load copies the current values from Brain, Router, KORACore and
 * MechJebBridge into fields, and OnGUI reloads them each time the window becomes visible again, so
 * closing without saving discards edits. Draw lays out the controls every frame and records
 * whether a named text field has focus; Update turns that flag into a game input lock. FetchList
 * and CheckAll run as coroutines that fill the model list and the check lines while the busy flag
 * disables their buttons, and DropResults stops them and clears what they filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace KORA
{
    /// <summary>
    /// 설정 창. 두뇌(끄기/Ollama/API)와 성격/비행 방식을 바꿉니다.
    /// 주소·키·이름은 적어 넣어야 하니, 붙여넣기(Ctrl+V)는 되게 했습니다.
    /// '가능한 모델 목록'은 불러올 수 있고, 기본과 예비로 넣을 모델은 누르며 직접 고릅니다.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]  // 비행 중에 씁니다.
    public class SettingsWindow : MonoBehaviour
    {
        const int WindowId = 0x4B4F5242;
        const string LockId = "KORA_Settings";
        const float W = 470f;
        /// <summary>
        /// Static, so the window position is shared by every instance of the addon; an x of -1
        /// means not yet placed, and OnGUI then positions it from the screen width.
        /// </summary>
        static Rect rect = new Rect(-1, 120, W, 560);
        /// <summary>
        /// Setting this false also makes Update release the input lock and makes OnGUI mark the
        /// settings for reloading.
        /// </summary>
        public static bool Visible = false;

        /// <summary>
        /// Cleared while hidden, so the next visible frame calls Load and any unsaved edits are
        /// thrown away.
        /// </summary>
        bool loaded;
        /// <summary>
        /// newKey only holds a freshly typed key; the stored key is never copied into it, and while
        /// it is empty requests fall back to Brain.Key.
        /// </summary>
        string provider, url, model, fallback, newKey = "", embedModel;
        float humor, honesty;
        bool mechjeb;
        /// <summary>
        /// True while FetchList or CheckAll is running; Draw disables both request buttons so a
        /// second request cannot start over the first.
        /// </summary>
        bool busy;

        // 이 키 가능한 모델 목록
        List<string> available = new List<string>();
        string listStatus = "";
        Vector2 listScroll;

        /// <summary>
        /// Last lock state actually applied, so Update only calls InputLockManager on the frame
        /// where typing changes.
        /// </summary>
        bool locked;
        GUIStyle label, small, field, button, header;
        /// <summary>
        /// Set at the end of Draw from the name of the focused control.
        /// </summary>
        bool typing;

        void Load()
        {
            provider = Brain.Provider;
            url = Brain.Url;
            model = Brain.Model;
            fallback = Brain.Fallback;
            newKey = "";
            embedModel = Router.Model;
            humor = KORACore.Humor;
            honesty = KORACore.Honesty;
            mechjeb = MechJebBridge.Enabled;
            // Results from before a revert may not match the reloaded settings, so they are
            // cleared together with any request still running.
            DropResults();
            loaded = true;
        }

        // The model list and check results, with a request still waiting to fill them.
        void DropResults()
        {
            // Stops FetchList and CheckAll before they resume, otherwise a late reply would refill
            // the lists for the old provider or address; busy is reset here because a stopped
            // coroutine never reaches its own reset.
            StopAllCoroutines();
            busy = false;
            available.Clear();
            checks.Clear();
            listStatus = "";
        }

        // ---- 게임이 키 입력을 가로채지 못하게 ---------------------------

        void Update()
        {
            // Hiding the window while a field still has focus would otherwise leave the game
            // controls locked.
            if (!Visible) typing = false;
            if (typing == locked) return;

            locked = typing;
            if (typing)
            {
                // Locks every control except the cameras, plus the UI toggle, under LockId so
                // letters typed into a field do not trigger game actions; IME composition is
                // switched on so Korean text can be entered.
                InputLockManager.SetControlLock(
                    ControlTypes.ALLBUTCAMERAS | ControlTypes.TOGGLEUI,
                    LockId);
                Input.imeCompositionMode = IMECompositionMode.On;
            }
            else
            {
                InputLockManager.RemoveControlLock(LockId);
                Input.imeCompositionMode = IMECompositionMode.Auto;
            }
        }

        void OnDestroy()
        {
            // Removes the lock even when the addon is destroyed mid-typing, since a lock left
            // behind would keep game controls disabled.
            InputLockManager.RemoveControlLock(LockId);
        }

        void Styles()
        {
            // Styles are built once, on the first visible frame, and reused; a non-null label
            // means all five already exist.
            if (label != null) return;

            // Unity picks the first installed font in this list, so Hangul can render where the
            // skin's own font lacks it.
            Font font = Font.CreateDynamicFontFromOSFont(
                new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "Arial Unicode MS", "Arial" }, 13);
            GUISkin skin = HighLogic.Skin;

            label = new GUIStyle(skin.label) { font = font, fontSize = 13, wordWrap = true };
            label.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            small = new GUIStyle(label) { fontSize = 11 };
            small.normal.textColor = new Color(0.65f, 0.75f, 0.80f);
            header = new GUIStyle(label) { fontStyle = FontStyle.Bold };
            header.normal.textColor = new Color(0.55f, 0.92f, 1f);
            field = new GUIStyle(skin.textField) { font = font, fontSize = 13 };
            button = new GUIStyle(skin.button) { font = font, fontSize = 12 };
        }

        void OnGUI()
        {
            if (!Visible)
            {
                loaded = false;
                return;
            }
            if (!loaded) Load();

            GUI.skin = HighLogic.Skin;
            Styles();

            // Example: on a 1920-pixel-wide screen x becomes max(20, 1920 - 470 - 500) = 950; on
            // narrow screens it is held at 20.
            if (rect.x < 0) rect.x = Mathf.Max(20, Screen.width - W - 500);
            // The rectangle returned by GUILayout.Window includes any drag, and storing it back
            // keeps the move.
            rect = GUILayout.Window(WindowId, rect, Draw, "KORA 설정", GUILayout.Width(W));
        }

        void Draw(int id)
        {
            GUILayout.Label("두뇌 (LLM)", header);

            GUILayout.BeginHorizontal();
            // Choice is true only when an inactive option is clicked, so Switch runs once per real
            // change and clicking the current provider does nothing.
            if (Choice("끄기", provider == "off")) Switch("off");
            if (Choice("Ollama (로컬)", provider == "ollama")) Switch("ollama");
            if (Choice("API (OpenAI 호환)", provider == "openai")) Switch("openai");
            GUILayout.EndHorizontal();

            if (provider != "off")
            {
                Field("주소", ref url, "KORASetUrl");
                Field("기본 모델", ref model, "KORASetModel");

                if (provider == "openai")
                {
                    Field("예비 모델 (쉼표로 구분, 앞에서부터 사용)", ref fallback, "KORASetFallback");

                    GUILayout.Label("API 키: " + (Brain.Key.Length > 0 ? "설정됨 (바꾸려면 아래에 새 키 입력)" : "없음"), small);
                    GUI.SetNextControlName("KORASetKey");
                    // The stored key is never shown; whatever is typed here is used for requests
                    // at once and replaces the stored key only on Save.
                    newKey = GUILayout.PasswordField(newKey, '*', field);
                }

                GUILayout.BeginHorizontal();
                GUI.enabled = !busy;
                if (GUILayout.Button("모델 목록 불러오기", button)) StartCoroutine(FetchList());
                if (GUILayout.Button("모델 확인 (실제 호출)", button)) StartCoroutine(CheckAll());
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                if (listStatus.Length > 0) GUILayout.Label(listStatus, small);

                for (int i = 0; i < checks.Count; i++) GUILayout.Label(checks[i], small);

                if (available.Count > 0)
                {
                    GUILayout.Label("목록에서 누르면: 기본 모델이 비었으면 기본으로, 아니면 예비 목록에 추가/제거", small);

                    listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(120));
                    for (int i = 0; i < available.Count; i++)
                    {
                        string name = available[i];
                        // A name counts as in use if it is the default model or any trimmed entry
                        // in the fallback list.
                        bool inUse = (name == model) || InFallback(name);

                        if (GUILayout.Button((inUse ? "● " : "○ ") + name, button))
                            Pick(name);
                    }
                    GUILayout.EndScrollView();
                }
            }

            GUILayout.Space(6);
            GUILayout.Label("성격 / 비행", header);
            GUILayout.Label("유머 " + Mathf.RoundToInt(humor) + "%", label);
            humor = GUILayout.HorizontalSlider(humor, 0, 100);
            GUILayout.Label("정직도 " + Mathf.RoundToInt(honesty) + "%", label);
            honesty = GUILayout.HorizontalSlider(honesty, 0, 100);
            mechjeb = GUILayout.Toggle(mechjeb, " MechJeb가 있으면 MechJeb로 비행", button);

            GUILayout.Space(6);
            GUILayout.Label("로컬 명령 인식 (Ollama 임베딩, CPU)", header);
            Field("임베딩 모델 (끄려면 off)", ref embedModel, "KORASetEmbed");
            GUILayout.Label(Router.Ready ? "상태: 동작 중" : "상태: 꺼짐 또는 준비 중 (Ollama와 모델이 있어야 합니다)", small);

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("저장하고 적용", button)) Save();
            if (GUILayout.Button("되돌리기", button)) Load();
            if (GUILayout.Button("닫기", button)) Visible = false;
            GUILayout.EndHorizontal();

            // Every editable field is named with the KORASet prefix, so this one test covers them
            // all; a field without that prefix would leave game keys live while typing in it.
            typing = GUI.GetNameOfFocusedControl().StartsWith("KORASet");
            GUI.DragWindow();
        }

        bool Choice(string text, bool on)
        {
            return GUILayout.Toggle(on, text, button) && !on;
        }

        void Field(string title, ref string value, string control)
        {
            GUILayout.Label(title, small);
            GUI.SetNextControlName(control);
            // A null value from the stored settings is drawn as empty text and comes back as an
            // empty string.
            value = GUILayout.TextField(value ?? "", field);
        }

        void Switch(string p)
        {
            provider = p;
            // Ollama gets the local default address and replaces model names starting with gemini
            // or gemma-; the API preset does the reverse, choosing its default model unless the
            // current one starts with those prefixes. Both overwrite any typed address, and "off"
            // leaves address and model as they are.
            if (p == "ollama")
            {
                url = "http://127.0.0.1:11434";
                if (model.StartsWith("gemini") || model.StartsWith("gemma-")) model = "qwen3:8b";
            }
            else if (p == "openai")
            {
                url = "https://generativelanguage.googleapis.com/v1beta/openai";
                if (!(model.StartsWith("gemini") || model.StartsWith("gemma-"))) model = "gemini-3.1-flash-lite";
            }
            // The old model list and check lines belong to the previous provider.
            DropResults();
        }

        bool InFallback(string m)
        {
            // Entries are trimmed before an exact comparison, so a fallback of "a, b" matches "b".
            foreach (string n in fallback.Split(','))
                if (n.Trim() == m) return true;
            return false;
        }

        /// <summary>
        /// Without the API provider no fallback list is used, so any pick simply replaces the
        /// default model.
        /// </summary>
        void Pick(string m)
        {
            // 기본 모델이 비어 있으면 기본으로, 아니면 예비에 넣거나 뺍니다.
            if (model.Trim().Length == 0 || provider != "openai")
            {
                model = m;
                return;
            }
            // Clicking the default itself changes nothing, which keeps it from also being listed
            // as a fallback.
            if (m == model) return;

            // The list is rebuilt from trimmed, non-empty entries, so empty slots from stray
            // commas disappear.
            List<string> items = new List<string>();
            foreach (string s in fallback.Split(','))
            {
                string t = s.Trim();
                if (t.Length > 0) items.Add(t);
            }

            // Toggles membership: with fallback "a, b", picking b leaves "a", while picking c
            // gives "a, b, c", with the new model appended last.
            if (items.Contains(m)) items.Remove(m);
            else items.Add(m);

            fallback = string.Join(", ", items.ToArray());
        }

        // 이번 요청에 쓸 키. 입력했으면 그것, 아니면 저장된 것.
        string KeyForRequests { get { return newKey.Length > 0 ? newKey.Trim() : Brain.Key; } }

        void Save()
        {
            // Slider values are floats; the stored values are rounded to whole percentages.
            KORACore.Humor = Mathf.RoundToInt(humor);
            KORACore.Honesty = Mathf.RoundToInt(honesty);
            MechJebBridge.Enabled = mechjeb;

            // A blank embedding model is stored as "off", and Router is reset only when the name
            // actually changes.
            string m = (embedModel ?? "").Trim();
            if (m.Length == 0) m = "off";
            if (m != Router.Model) { Router.Model = m; Router.Reset(); }

            // The typed key is passed to Brain.Apply and then cleared, so the window stops holding
            // it.
            Brain.Apply(provider, url, model, fallback, newKey);
            newKey = "";
            KORACore.Say("설정을 저장했습니다. 두뇌: " + Brain.Label + ".");
            // Reloading shows the values as Brain now reports them and drops list and check
            // results.
            Load();
        }

        // 모델 확인 결과, 한 줄에 하나씩.
        readonly List<string> checks = new List<string>();

        /// <summary>
        /// Waits on Brain.ListModels, which reports either a name list or an error through the
        /// callback; a null list without an error is shown as zero models.
        /// </summary>
        IEnumerator FetchList()
        {
            busy = true;
            listStatus = "목록을 불러오는 중…";

            List<string> names = null;
            string err = null;
            yield return Brain.ListModels(provider, url, KeyForRequests, (n, e) => { names = n; err = e; });

            busy = false;
            if (err != null) listStatus = "목록을 불러오지 못했습니다: " + err;
            else
            {
                available = names ?? new List<string>();
                listStatus = "대화에 쓸 수 있는 모델 " + available.Count + "개";
            }
        }

        /// <summary>
        /// Checks each model in the chain from Brain.ChainFor in order, one real call at a time;
        /// each gets a pending line that is overwritten with its result, so progress is visible
        /// while waiting.
        /// </summary>
        IEnumerator CheckAll()
        {
            busy = true;
            checks.Clear();

            List<string> chain = Brain.ChainFor(provider, model, fallback);
            for (int i = 0; i < chain.Count; i++)
            {
                string m = chain[i];
                checks.Add(m + ": 확인 중…");
                // The index is captured before yielding so the result lands on this model's line.
                int line = checks.Count - 1;

                string result = null;
                yield return Brain.CheckModel(provider, url, KeyForRequests, m, r => result = r);
                // The first entry is labelled as the default model and later ones as fallbacks
                // numbered from 1.
                checks[line] = (i == 0 ? "기본  " : "예비" + i + " ") + m + ": " + result;
            }

            // With an empty chain the loop never runs, so a single explanatory line is added
            // instead.
            if (chain.Count == 0) checks.Add("확인할 모델이 없습니다.");
            busy = false;
        }
    }
}
