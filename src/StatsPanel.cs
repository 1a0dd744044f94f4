/*
 * Shows a character-stats overlay beside the inventory and lets the player choose which carried
 * fish the raw-fish recipe uses. Tick builds the overlay once through Build, then every 0.4
 * seconds rebuilds its text with BuildText and positions it with Place. DragBy and SaveDrag move
 * the box and store its spot as screen fractions that Place reads back. For fish, a click runs
 * FishChoice.Step, which sets the shared Chosen name. The SetupRequirement prefix swaps that fish
 * onto its requirement line, and the GetFirstRequiredItem prefix puts it first in the recipe only
 * for that call. The ObjectDB patches call AddRecipes after Awake and CopyOtherDB.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AshlandsFeast
{
    /// A character sheet, held to the left of the player's own panel in the inventory screen: what
    /// comes in and what goes out as damage, the armor, and the vitals. The panel can be dragged to
    /// another place on the screen and that place is kept in the settings. The numbers are the game's
    /// own arithmetic read after it has run (armor through ApplyArmor), and when Epic Loot is there its
    /// resistance enchants are added on the row they belong to; when there is no Epic Loot the game's
    /// own resistances are shown alone.
    internal static class StatsPanel
    {
        /// <summary>
        /// Holds the text last written to the label, so the label is re-laid out and the box
        /// resized only when the stats change.
        /// </summary>
        static string LastText = "";
        /// <summary>
        /// Reflection handles to private InventoryGui fields. If m_armor is missing, Build switches
        /// the panel off. If m_player is missing, Place falls back to a fixed spot.
        /// </summary>
        static readonly FieldInfo PlayerPanelField = AccessTools.Field(typeof(InventoryGui), "m_player");
        static readonly FieldInfo ArmorField = AccessTools.Field(typeof(InventoryGui), "m_armor");
        /// <summary>
        /// The order matters: index i here, in ElEffectNames, and in the game, got, befores and
        /// afters arrays in BuildText must all name the same damage type.
        /// </summary>
        static readonly string[] TypeNames = { "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>
        /// Passed by index to Epic Loot's GetResistanceCap in ElCap, so these must stay in
        /// TypeNames order.
        /// </summary>
        static readonly string[] ElEffectNames = { "AddBluntResistancePercentage", "AddSlashingResistancePercentage",
            "AddPiercingResistancePercentage", "AddFireResistancePercentage", "AddFrostResistancePercentage",
            "AddLightningResistancePercentage", "AddPoisonResistancePercentage", "AddSpiritResistancePercentage" };
        const string Good = "#7CE57C", Bad = "#FF7766", Dim = "#9A9A9A";

        /// <summary>
        /// While true, the periodic refresh skips Place, so the timed re-placement does not pull
        /// the box back from under the pointer.
        /// </summary>
        internal static bool Dragging;

        static GameObject Root;
        static Canvas RootCanvas;
        static RectTransform Box;
        static TMP_Text Label;
        /// <summary>
        /// Unscaled time of the next allowed text rebuild. Setting it to 0 forces a rebuild on the
        /// next check.
        /// </summary>
        static float NextRefresh;
        static bool UserHidden;
        /// <summary>
        /// Once set, Tick returns at once. Nothing in this class clears it, so the panel stays off
        /// for the rest of the session.
        /// </summary>
        static bool Failed;
        /// <summary>
        /// Guards the one-time search for Epic Loot's ModifyIncoming, so a missing mod is looked up
        /// and logged only once.
        /// </summary>
        static bool ElLooked;
        static MethodInfo ElModifyIncoming;
        static MethodInfo ElCapMethod;
        static bool ElCapLooked;

        /// <summary>
        /// Runs the panel through one step. It hides the panel with no local player or when it is
        /// not wanted, builds it on first need, refreshes text and size at most every 0.4 s, then
        /// places it. Any exception switches the panel off for good.
        /// </summary>
        internal static void Tick()
        {
            if (Failed) return;
            if (Player.m_localPlayer == null)
            {
                if (Root != null && Root.activeSelf) Root.SetActive(false);
                return;
            }
            try
            {
                // The toggle key is read before the visibility check, so pressing it while the
                // inventory is closed still flips the hidden state for the next time it opens.
                if (AshlandsFeastPlugin.StatsKey != null && AshlandsFeastPlugin.StatsKey.Value != KeyCode.None
                    && Input.GetKeyDown(AshlandsFeastPlugin.StatsKey.Value))
                    UserHidden = !UserHidden;

                Player p = Player.m_localPlayer;
                InventoryGui gui = InventoryGui.instance;
                bool want = p != null && gui != null && InventoryGui.IsVisible()
                    && !UserHidden && AshlandsFeastPlugin.StatsShow != null && AshlandsFeastPlugin.StatsShow.Value;

                if (!want)
                {
                    if (Root != null && Root.activeSelf) Root.SetActive(false);
                    return;
                }

                // Build can fail and leave Root null after setting Failed, so the second check
                // stops this call.
                if (Root == null) Build(gui);
                if (Root == null) return;

                // When the panel was hidden and is now shown, the refresh timer is reset so fresh
                // numbers appear on the first visible frame.
                bool justShown = !Root.activeSelf;
                if (justShown)
                {
                    Root.SetActive(true);
                    NextRefresh = 0f;
                }

                if (Time.unscaledTime >= NextRefresh)
                {
                    NextRefresh = Time.unscaledTime + 0.4f;
                    string text = BuildText(p);
                    // The text is rewritten on reshow even if unchanged, which also reapplies the
                    // font size setting in case it changed while the panel was hidden.
                    if (text != LastText || justShown)
                    {
                        LastText = text;
                        Label.fontSize = AshlandsFeastPlugin.StatsFont != null ? AshlandsFeastPlugin.StatsFont.Value : 17;
                        Label.text = text;
                        Label.ForceMeshUpdate();
                        // Because wrapping is off, the preferred size is the text's natural size.
                        // The 24 and 20 added here match the label's 12 and 10 inset on each side.
                        Vector2 pref = Label.GetPreferredValues(text);
                        Box.sizeDelta = new Vector2(pref.x + 24f, pref.y + 20f);
                    }
                    // Placement runs on every refresh, so a changed screen size or a moved player
                    // panel is followed within 0.4 s.
                    if (!Dragging) Place(gui);
                }
            }
            catch (Exception e)
            {
                // Any error turns the panel off permanently rather than throwing again every
                // frame. Only the type and message are logged.
                Failed = true;
                if (Root != null) Root.SetActive(false);
                AshlandsFeastPlugin.Log.LogWarning("Stats panel switched off, it hit an error: "
                    + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Creates a top-level overlay canvas with a dark box and a label cloned from the
        /// inventory's armor text, so the label shares the game's font and material. If that text
        /// cannot be read, Failed is set and nothing is created.
        /// </summary>
        static void Build(InventoryGui gui)
        {
            TMP_Text anchor = ArmorField != null ? ArmorField.GetValue(gui) as TMP_Text : null;
            if (anchor == null)
            {
                Failed = true;
                AshlandsFeastPlugin.Log.LogWarning("Stats panel: the inventory's armor text was not found, panel switched off.");
                return;
            }

            Root = new GameObject("AF_StatsPanel");
            // Root is static and built only once, so it must survive scene loads. Otherwise the
            // reference would point at a destroyed object.
            UnityEngine.Object.DontDestroyOnLoad(Root);
            RootCanvas = Root.AddComponent<Canvas>();
            // The box gets its own screen-space canvas, scaled against a 1920x1080 reference. For
            // example, at 3840x2160 the scale factor comes out as 2. Place and DragBy divide by
            // this factor to turn pixels into canvas units.
            RootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            RootCanvas.sortingOrder = 50;
            CanvasScaler scaler = Root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            Root.AddComponent<GraphicRaycaster>();

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(Root.transform, false);
            Box = box.GetComponent<RectTransform>();
            // Both anchors sit at the bottom-left corner and the pivot is top-left. So
            // anchoredPosition is the box's top-left corner, measured from the bottom-left of the
            // screen in canvas units, which is what Place and SaveDrag compute.
            Box.anchorMin = Vector2.zero;
            Box.anchorMax = Vector2.zero;
            Box.pivot = new Vector2(0f, 1f);
            Image boxImage = box.GetComponent<Image>();
            boxImage.color = new Color(0.05f, 0.05f, 0.05f, 0.82f);
            // The box must catch pointer events for the drag component on it. The label below
            // turns raycasts off so it does not swallow them.
            boxImage.raycastTarget = true;
            box.AddComponent<StatsPanelDrag>();

            GameObject lab = UnityEngine.Object.Instantiate(anchor.gameObject);
            lab.name = "Label";
            lab.transform.SetParent(box.transform, false);
            // The clone carries every component of the armor text. All behaviours except the text
            // itself are destroyed so nothing else on the copy keeps acting on it.
            foreach (MonoBehaviour b in lab.GetComponents<MonoBehaviour>())
            {
                if (!(b is TMP_Text)) UnityEngine.Object.Destroy(b);
            }
            Label = lab.GetComponent<TMP_Text>();
            {
                // Stretches the label over the box with a 12 by 10 inset, the same padding Tick
                // adds when it sizes the box.
                RectTransform lrt = Label.rectTransform;
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.pivot = new Vector2(0.5f, 0.5f);
                lrt.offsetMin = new Vector2(12f, 10f);
                lrt.offsetMax = new Vector2(-12f, -10f);
                Label.alignment = TextAlignmentOptions.TopLeft;
                Label.richText = true;
                // With no wrap and overflow allowed, the text never breaks to fit the box. The box
                // is instead sized to the text.
                Label.textWrappingMode = TextWrappingModes.NoWrap;
                Label.overflowMode = TextOverflowModes.Overflow;
                Label.color = Color.white;
                Label.raycastTarget = false;
                Label.fontStyle = FontStyles.Normal;
            }
            AshlandsFeastPlugin.Log.LogInfo("Stats panel built (drag it to move it; toggle key "
                + AshlandsFeastPlugin.StatsKey.Value + ").");
        }

        /// <summary>
        /// Finds the screen-pixel spot for the box's top-left corner, either from the saved
        /// fractions or just left of the player panel's top-left corner. It clamps that spot onto
        /// the screen, then divides by the canvas scale. Example: scale 2 and sizeDelta 300 wide
        /// give w = 600 px; with the panel's corner at x = 900, x = 900 - 10 - 600 = 290 px, stored
        /// as 145.
        /// </summary>
        static void Place(InventoryGui gui)
        {
            float scale = RootCanvas.scaleFactor <= 0f ? 1f : RootCanvas.scaleFactor;
            float w = Box.sizeDelta.x * scale;
            float h = Box.sizeDelta.y * scale;

            // A value of -1 means no saved spot. SaveDrag only ever writes values clamped to 0..1,
            // so both being non-negative means the player has placed the box.
            float ax = AshlandsFeastPlugin.StatsX != null ? AshlandsFeastPlugin.StatsX.Value : -1f;
            float ay = AshlandsFeastPlugin.StatsY != null ? AshlandsFeastPlugin.StatsY.Value : -1f;

            float x;
            float y;
            if (ax >= 0f && ay >= 0f)
            {
                x = ax * Screen.width;
                y = ay * Screen.height;
            }
            else
            {
                // Used when the player panel cannot be read: near the top-left of the screen.
                x = 10f;
                y = Screen.height - 140f;
                RectTransform panel = PlayerPanelField != null ? PlayerPanelField.GetValue(gui) as RectTransform : null;
                if (panel != null)
                {
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                    // corners[1] is the panel's top-left. The camera stays null for overlay
                    // canvases, as WorldToScreenPoint expects.
                    Vector3[] corners = new Vector3[4];
                    panel.GetWorldCorners(corners);
                    Canvas guiCanvas = panel.GetComponentInParent<Canvas>();
                    Camera cam = guiCanvas != null && guiCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? guiCanvas.worldCamera : null;
                    Vector2 top = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
                    y = top.y;
                    x = top.x - 10f - w;
                    // If the box does not fit left of the panel, it moves to x = 10 and may
                    // overlap the panel.
                    if (x < 5f) x = 10f;
                }
            }

            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
            // The pivot is at the top, so the top edge must be at least the box height above the
            // bottom. For example, with h = 400 and y = 200, y becomes 400.
            y = Mathf.Clamp(y, h, Screen.height);
            Box.anchoredPosition = new Vector2(x / scale, y / scale);
        }

        /// <summary>
        /// Moves the box by a pointer delta in screen pixels, turned into canvas units. Nothing is
        /// clamped here, so the box can leave the screen until the next Place after dragging ends.
        /// </summary>
        internal static void DragBy(Vector2 deltaPixels)
        {
            if (Box == null || RootCanvas == null) return;
            float scale = RootCanvas.scaleFactor <= 0f ? 1f : RootCanvas.scaleFactor;
            Box.anchoredPosition += deltaPixels / scale;
        }

        /// Remember where the panel was dropped; the placing code then keeps to that spot.
        internal static void SaveDrag()
        {
            if (Box == null || RootCanvas == null || AshlandsFeastPlugin.StatsX == null) return;
            float scale = RootCanvas.scaleFactor <= 0f ? 1f : RootCanvas.scaleFactor;
            // Converts the top-left corner back to a screen fraction. For example,
            // anchoredPosition.x 480 at scale 1 on a 1920-wide screen stores 0.25, which Place
            // turns back into 480 px.
            AshlandsFeastPlugin.StatsX.Value = Mathf.Clamp01(Box.anchoredPosition.x * scale / Screen.width);
            AshlandsFeastPlugin.StatsY.Value = Mathf.Clamp01(Box.anchoredPosition.y * scale / Screen.height);
        }

        /// <summary>
        /// Lets Epic Loot's ModifyIncoming, if present, lower the probe hit's damage in place. The
        /// method is found once and kept only if it is static, takes two parameters, and accepts a
        /// Player and a HitData. Any failure, at lookup or on a later call, drops it for the rest
        /// of the session, so later rows show the game's values alone.
        /// </summary>
        static void ApplyEpicLootResistance(Player p, HitData hit)
        {
            if (!ElLooked)
            {
                ElLooked = true;
                try
                {
                    System.Type effect = AccessTools.TypeByName("EpicLoot.MagicItemEffects.ModifyResistance");
                    if (effect != null)
                    {
                        ElModifyIncoming = AccessTools.Method(effect, "ModifyIncoming");
                        ParameterInfo[] pars = ElModifyIncoming != null ? ElModifyIncoming.GetParameters() : null;
                        if (pars == null || pars.Length != 2 || !ElModifyIncoming.IsStatic
                            || !pars[1].ParameterType.IsAssignableFrom(typeof(HitData))
                            || !pars[0].ParameterType.IsAssignableFrom(typeof(Player)))
                            ElModifyIncoming = null;
                    }
                    AshlandsFeastPlugin.Log.LogInfo("Stats panel: Epic Loot resistance enchants "
                        + (ElModifyIncoming != null ? "are included." : "could not be found, so only the game's own resistances are shown."));
                }
                catch (Exception)
                {
                    ElModifyIncoming = null;
                }
            }
            if (ElModifyIncoming == null) return;
            try
            {
                // The caller reads the probe's damage again after this call. Only changes made to
                // that same HitData object are picked up.
                ElModifyIncoming.Invoke(null, new object[] { p, hit });
            }
            catch (Exception)
            {
                ElModifyIncoming = null;
            }
        }

        static string Pct(float multiplier, bool lowerIsGood = true)
        {
            float pct = (multiplier - 1f) * 100f;
            // Within half a percent of x1 the row counts as normal. Below 1 means less damage and
            // is shown green, unless lowerIsGood is false (move speed). For example, 0.75 gives
            // "x0.75  (-25%)" and 1.5 gives "x1.5  (+50%)".
            if (Mathf.Abs(pct) < 0.5f) return "<color=" + Dim + ">normal</color>";
            // Green when the direction of change matches lowerIsGood. Example: a move speed of 1.1
            // with lowerIsGood false gives pct +10, and (false) == false picks Good.
            string color = (pct < 0f) == lowerIsGood ? Good : Bad;
            return "<color=" + color + ">x" + multiplier.ToString("0.##") + "  (" + (pct > 0f ? "+" : "") + pct.ToString("0") + "%)</color>";
        }

        /// <summary>
        /// Formats a damage bonus fraction as a signed percent with one decimal. For example, 0.15
        /// gives a green "+15%" and -0.2 a red "-20%". A zero would print a green "0%", but callers
        /// skip values that small.
        /// </summary>
        static string Bonus(float fraction)
        {
            float pct = fraction * 100f;
            string color = pct >= 0f ? Good : Bad;
            return "<color=" + color + ">" + (pct > 0f ? "+" : "") + pct.ToString("0.#") + "%</color>";
        }

        /// <summary>
        /// Returns Epic Loot's resistance limit for one damage type, or -1 when it cannot be found
        /// or the call fails. The lookup runs once. Unlike ModifyIncoming, a failed call does not
        /// drop the method, so later calls try again.
        /// </summary>
        static float ElCap(int typeIndex)
        {
            try
            {
                if (!ElCapLooked)
                {
                    ElCapLooked = true;
                    System.Type effect = AccessTools.TypeByName("EpicLoot.MagicItemEffects.ModifyResistance");
                    MethodInfo m = effect != null ? AccessTools.Method(effect, "GetResistanceCap") : null;
                    if (m != null && m.IsStatic && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType == typeof(string) && m.ReturnType == typeof(float))
                        ElCapMethod = m;
                }
                if (ElCapMethod == null) return -1f;
                return (float)ElCapMethod.Invoke(null, new object[] { ElEffectNames[typeIndex] });
            }
            catch (Exception)
            {
                return -1f;
            }
        }

        /// <summary>
        /// Whole numbers from 100 up and one decimal below. For example, 123.4 gives "123" and
        /// 45.67 gives "45.7".
        /// </summary>
        static string Dmg(float v)
        {
            return v.ToString(v >= 100f ? "0" : "0.#");
        }

        /// <summary>
        /// Builds the rich-text body in four parts: damage taken per type, armor, damage dealt, and
        /// vitals. Each part is measured by running a made-up hit or value through the game's own
        /// methods and reading the result back.
        /// </summary>
        static string BuildText(Player p)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<b>Character stats</b>\n");

            sb.Append("<b>Damage taken</b>  <color=" + Dim + ">(game x Epic Loot)</color>\n");
            HitData.DamageModifiers mods = p.GetDamageModifiers();
            // A probe of 100 of every type goes through the player's resistance modifiers. The
            // value left in each field is the game's multiplier times 100.
            HitData unit = new HitData();
            unit.m_damage.m_blunt = 100f;
            unit.m_damage.m_slash = 100f;
            unit.m_damage.m_pierce = 100f;
            unit.m_damage.m_fire = 100f;
            unit.m_damage.m_frost = 100f;
            unit.m_damage.m_lightning = 100f;
            unit.m_damage.m_poison = 100f;
            unit.m_damage.m_spirit = 100f;
            unit.ApplyResistance(mods, out _);
            // Snapshot taken before Epic Loot runs, so its share can be separated out below.
            float[] game = { unit.m_damage.m_blunt, unit.m_damage.m_slash, unit.m_damage.m_pierce, unit.m_damage.m_fire,
                unit.m_damage.m_frost, unit.m_damage.m_lightning, unit.m_damage.m_poison, unit.m_damage.m_spirit };
            ApplyEpicLootResistance(p, unit);
            float[] got = { unit.m_damage.m_blunt, unit.m_damage.m_slash, unit.m_damage.m_pierce, unit.m_damage.m_fire,
                unit.m_damage.m_frost, unit.m_damage.m_lightning, unit.m_damage.m_poison, unit.m_damage.m_spirit };
            for (int i = 0; i < got.Length; i++)
            {
                // g is the game's multiplier and f the final one. elPart is the fraction Epic Loot
                // removed on top of the game. Example: g = 0.5 and got = 40 give f = 0.4 and
                // elPart = 1 - 0.4/0.5 = 0.2, shown as "x0.4 (-60%) game x0.5, Epic Loot -20%".
                // When the game already blocks a type entirely, elPart stays 0.
                float g = game[i] / 100f;
                float f = got[i] / 100f;
                float elPart = g > 0.0001f ? 1f - f / g : 0f;
                sb.Append("<color=" + Dim + ">").Append(TypeNames[i]).Append("</color>  ").Append(Pct(f));
                string why = "";
                if (Mathf.Abs(g - 1f) >= 0.005f) why += "game x" + g.ToString("0.##");
                if (elPart >= 0.0005f)
                {
                    why += (why.Length > 0 ? ", " : "") + "Epic Loot -" + (elPart * 100f).ToString("0.#") + "%";
                    float cap = ElCap(i);
                    // The cap is compared directly with elPart, with a 0.0005 tolerance, so it is
                    // treated as a fraction of damage removed. A -1 from ElCap fails cap > 0 and
                    // adds nothing.
                    if (cap > 0f && elPart >= cap - 0.0005f) why += " (at its limit)";
                }
                if (why.Length > 0) sb.Append("  <color=" + Dim + ">").Append(why).Append("</color>");
                sb.Append("\n");
            }
            float armor = p.GetBodyArmor();
            // Armor is shown by its effect on one 100-point slash hit, using the game's own
            // ApplyArmor, rather than by a formula here.
            HitData test = new HitData();
            test.m_damage.m_slash = 100f;
            test.ApplyArmor(armor);
            float afterArmor = test.m_damage.m_slash;
            sb.Append("<color=" + Dim + ">Armor  </color><b>").Append(armor.ToString("0.#"))
              .Append("</b>  <color=" + Dim + ">a hit of 100 becomes </color>").Append(afterArmor.ToString("0.#"))
              .Append("<color=" + Dim + "> after armor</color>\n");

            sb.Append("\n<b>Damage dealt</b>\n");
            SEMan sem = p.GetSEMan();
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // Without a weapon, every type is set to 100, so only the buff ratios mean anything.
            // The rows then print just the bonus, not a damage number.
            HitData.DamageTypes baseDamage = new HitData.DamageTypes();
            bool hasWeapon = weapon != null && weapon.m_shared != null;
            if (hasWeapon)
            {
                baseDamage = weapon.GetDamage();
                sb.Append("<color=" + Dim + ">").Append(Localization.instance.Localize(weapon.m_shared.m_name)).Append("</color>\n");
            }
            else
            {
                sb.Append("<color=" + Dim + ">no weapon in hand, bonuses shown on a base of 100</color>\n");
                baseDamage.m_blunt = 100f;
                baseDamage.m_slash = 100f;
                baseDamage.m_pierce = 100f;
                baseDamage.m_fire = 100f;
                baseDamage.m_frost = 100f;
                baseDamage.m_lightning = 100f;
                baseDamage.m_poison = 100f;
                baseDamage.m_spirit = 100f;
            }
            HitData hit = new HitData();
            hit.m_damage = baseDamage;
            // Runs the player's status-effect attack modifiers over the hit. befores is read from
            // baseDamage and afters from hit, so their ratio is the buff effect.
            if (sem != null) sem.ModifyAttack(Skills.SkillType.None, ref hit);
            float[] befores = { baseDamage.m_blunt, baseDamage.m_slash, baseDamage.m_pierce, baseDamage.m_fire,
                baseDamage.m_frost, baseDamage.m_lightning, baseDamage.m_poison, baseDamage.m_spirit };
            float[] afters = { hit.m_damage.m_blunt, hit.m_damage.m_slash, hit.m_damage.m_pierce, hit.m_damage.m_fire,
                hit.m_damage.m_frost, hit.m_damage.m_lightning, hit.m_damage.m_poison, hit.m_damage.m_spirit };
            bool any = false;
            float totalAfter = 0f;
            for (int i = 0; i < befores.Length; i++)
            {
                // Types the weapon does not deal, with both values under 0.05, get no row. If
                // every type is skipped, "none" is printed below.
                if (befores[i] < 0.05f && afters[i] < 0.05f) continue;
                any = true;
                totalAfter += afters[i];
                sb.Append("<color=" + Dim + ">").Append(TypeNames[i]).Append("</color>  ");
                if (hasWeapon) sb.Append(Dmg(afters[i]));
                // Bonus as a fraction of the base. For example, 50 before and 60 after give 0.2,
                // shown as "+20%".
                float b = befores[i] > 0.0001f ? afters[i] / befores[i] - 1f : 0f;
                if (Mathf.Abs(b) >= 0.0005f)
                    sb.Append(hasWeapon ? "  " : "").Append(Bonus(b)).Append(hasWeapon ? "  <color=" + Dim + ">from buffs</color>" : "");
                sb.Append("\n");
            }
            if (hasWeapon && any) sb.Append("<color=" + Dim + ">Total  </color>").Append(Dmg(totalAfter)).Append("\n");
            if (!any) sb.Append("<color=" + Dim + ">none</color>\n");

            sb.Append("\n<b>Vitals</b>\n");
            // Each regen multiplier starts at 1 and is modified by reference by the status
            // effects. Eitr regen starts from 1 plus the equipment modifier.
            float regen = 1f;
            float staRegen = 1f;
            float eitrRegen = 1f + p.GetEquipmentEitrRegenModifier();
            if (sem != null)
            {
                sem.ModifyHealthRegen(ref regen);
                sem.ModifyStaminaRegen(ref staRegen);
                sem.ModifyEitrRegen(ref eitrRegen);
            }
            sb.Append("<color=" + Dim + ">Health  </color>").Append(p.GetMaxHealth().ToString("0"))
              .Append("   regen x").Append(regen.ToString("0.##")).Append("\n");
            sb.Append("<color=" + Dim + ">Stamina  </color>").Append(p.GetMaxStamina().ToString("0"))
              .Append("   regen x").Append(staRegen.ToString("0.##")).Append("\n");
            float eitr = p.GetMaxEitr();
            // The eitr row appears only when the maximum is above 0.5, so characters without eitr
            // do not get an empty line.
            if (eitr > 0.5f)
                sb.Append("<color=" + Dim + ">Eitr  </color>").Append(eitr.ToString("0"))
                  .Append("   regen x").Append(eitrRegen.ToString("0.##")).Append("\n");
            sb.Append("<color=" + Dim + ">Carry weight  </color>").Append(p.GetMaxCarryWeight().ToString("0")).Append("\n");
            // Only equipment's movement modifier is included. lowerIsGood is false because a value
            // below 1 means slower.
            float move = 1f + p.GetEquipmentMovementModifier();
            sb.Append("<color=" + Dim + ">Move speed (gear)  </color>").Append(Pct(move, false)).Append("\n");

            // The trailing newline is removed so it adds no blank line to the preferred height
            // used for the box.
            return sb.ToString().TrimEnd('\n');
        }
    }

    /// Which carried fish to cook with when the raw fish recipe takes any one of several kinds. The
    /// requirement line of that recipe in the inventory shows the chosen kind when enough of it is
    /// carried, and a click on the line moves the choice to the next carried kind (right click: the
    /// one before).
    static class FishChoice
    {
        /// <summary>
        /// Cached reflection for reading the selected recipe. A missing field is searched for again
        /// on each call, but the property search runs only once, on the type of the first selection
        /// seen.
        /// </summary>
        static FieldInfo selField;
        static PropertyInfo recProp;
        static bool recLooked;

        /// <summary>
        /// Matches only a recipe that makes the item named FishRaw, needs only one of its
        /// ingredients, and lists more than one, so there is a real choice of fish.
        /// </summary>
        internal static bool IsRawFishRecipe(Recipe r)
        {
            return r != null && r.m_requireOnlyOneIngredient && r.m_item != null && r.m_item.name == "FishRaw"
                && r.m_resources != null && r.m_resources.Length > 1;
        }

        internal static Recipe SelectedRecipe(InventoryGui gui)
        {
            if (gui == null) return null;
            if (selField == null)
                selField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
            if (selField == null) return null;
            object sel = selField.GetValue(gui);
            if (sel == null) return null;
            if (!recLooked)
            {
                recLooked = true;
                recProp = sel.GetType().GetProperty("Recipe",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            }
            if (recProp == null) return null;
            return recProp.GetValue(sel, null) as Recipe;
        }

        /// <summary>
        /// Matches by prefab object name, the same key stored in Chosen. An empty name matches
        /// nothing.
        /// </summary>
        internal static Piece.Requirement Find(Recipe r, string prefabName)
        {
            if (prefabName.Length == 0) return null;
            for (int i = 0; i < r.m_resources.Length; i++)
            {
                Piece.Requirement q = r.m_resources[i];
                if (q != null && q.m_resItem != null && q.m_resItem.name == prefabName) return q;
            }
            return null;
        }

        /// <summary>
        /// Counts by the shared item name rather than the prefab, so every inventory stack with
        /// that name is counted.
        /// </summary>
        internal static int Held(Player p, Piece.Requirement q)
        {
            if (p == null || q == null || q.m_resItem == null) return 0;
            return p.GetInventory().CountItems(q.m_resItem.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Keeps the recipe's order and drops kinds with none carried. Step cycles through this
        /// list, so that order is the click order.
        /// </summary>
        internal static List<Piece.Requirement> Carried(Recipe r, Player p)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            for (int i = 0; i < r.m_resources.Length; i++)
            {
                Piece.Requirement q = r.m_resources[i];
                if (q != null && q.m_resItem != null && Held(p, q) > 0) list.Add(q);
            }
            return list;
        }

        /// The recipe's real lists with the chosen fish brought to the front, for Player
        /// GetFirstRequiredItem to read instead of the recipe itself. Returns null when there is nothing
        /// to change, so the check there simply runs on the recipe as the game has it.
        internal static Piece.Requirement[] Reordered(Recipe r)
        {
            if (Chosen.Length == 0) return null;
            Piece.Requirement[] res = r.m_resources;
            int at = -1;
            for (int i = 0; i < res.Length; i++)
            {
                if (res[i] != null && res[i].m_resItem != null && res[i].m_resItem.name == Chosen)
                {
                    at = i;
                    break;
                }
            }
            // At -1 the chosen fish is not in this recipe, and at 0 it is already first. Both
            // return null so the caller leaves the recipe untouched.
            if (at <= 0) return null;
            // Moves the chosen entry to the front and keeps the rest in order. Example: [A, B, C]
            // with C chosen becomes [C, A, B].
            Piece.Requirement[] first = new Piece.Requirement[res.Length];
            first[0] = res[at];
            int next = 1;
            for (int i = 0; i < res.Length; i++)
            {
                if (i != at) first[next++] = res[i];
            }
            return first;
        }

        /// <summary>
        /// Moves Chosen one step forward (dir = 1) or back (dir = -1) through the carried kinds,
        /// wrapping around. With nothing chosen yet it starts from the kind the line last showed,
        /// and with fewer than two kinds carried it does nothing.
        /// </summary>
        internal static void Step(int dir)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Player p = Player.m_localPlayer;
                Recipe r = SelectedRecipe(gui);
                if (p == null || !IsRawFishRecipe(r)) return;
                List<Piece.Requirement> carried = Carried(r, p);
                if (carried.Count < 2) return;
                string cur = Chosen.Length > 0 ? Chosen : Shown;
                int at = -1;
                for (int i = 0; i < carried.Count; i++)
                {
                    if (carried[i].m_resItem.name == cur) { at = i; break; }
                }
                // The double modulo keeps the index non-negative. Example: at = 0, dir = -1, count
                // = 3 gives ((-1 % 3) + 3) % 3 = 2. A current kind no longer carried restarts at
                // index 0.
                int next = at < 0 ? 0 : ((at + dir) % carried.Count + carried.Count) % carried.Count;
                Chosen = carried[next].m_resItem.name;
            }
            catch (Exception e)
            {
                AshlandsFeastPlugin.Log.LogWarning("Raw Fish choice: " + e.Message);
            }
        }

        /// The fish kind the player has chosen, and the one the last built requirement line showed.
        internal static string Chosen = "";
        /// <summary>
        /// Both are static and not tied to one recipe, so a choice stays in place until another
        /// click changes it.
        /// </summary>
        internal static string Shown = "";
    }

    /// A click on the requirement line puts the next carried fish kind in front.
    public class FishPickClick : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData e)
        {
            // Every button other than the right one steps forward.
            FishChoice.Step(e.button == PointerEventData.InputButton.Right ? -1 : 1);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    static class InventoryGui_SetupRequirement_FishPatch
    {
        /// <summary>
        /// Added to the line's tooltip only when more than one kind of fish is carried.
        /// </summary>
        const string Hint = "\n<color=#c8c8c8>Click: use the next fish you carry (right click: the one before)</color>";

        // Runs before the game's SetupRequirement and puts the chosen fish in place of the one given,
        // but only when enough of the chosen kind is carried for this line. Anything that does not work
        // out just leaves the game with the fish it was given.
        [HarmonyPrefix]
        static void Prefix(object[] __args)
        {
            try
            {
                // Reads the arguments by position: 0 the panel, 1 the requirement, 2 the player, 4
                // the quality, 5 the items per line. Writing to __args[1] changes the requirement
                // the game's method receives.
                Transform panel = __args[0] as Transform;
                Piece.Requirement req = __args[1] as Piece.Requirement;
                if (panel == null || req == null || req.m_resItem == null) return;
                InventoryGui gui = InventoryGui.instance;
                // Requirement panels not under the inventory GUI are left alone.
                if (gui == null || !panel.IsChildOf(gui.transform)) return;
                Recipe r = FishChoice.SelectedRecipe(gui);
                if (!FishChoice.IsRawFishRecipe(r)) return;
                if (FishChoice.Chosen.Length == 0 || req.m_resItem.name == FishChoice.Chosen) return;
                Piece.Requirement chosen = FishChoice.Find(r, FishChoice.Chosen);
                Player p = __args[2] as Player;
                if (chosen == null || p == null) return;
                int quality = (int)__args[4];
                int itemsPerLine = (int)__args[5];
                // The swap happens only if the full amount for this line is carried. For example,
                // an amount of 2 at this quality with 1 item per line needs at least 2 of the
                // chosen fish; otherwise the game's fish stays.
                if (FishChoice.Held(p, chosen) >= chosen.GetAmount(quality) * itemsPerLine)
                {
                    __args[1] = chosen;
                }
            }
            catch (Exception) { }
        }

        [HarmonyPostfix]
        static void Postfix(object[] __args)
        {
            try
            {
                Transform panel = __args[0] as Transform;
                Piece.Requirement req = __args[1] as Piece.Requirement;
                if (panel == null || req == null || req.m_resItem == null) return;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || !panel.IsChildOf(gui.transform)) return;
                Recipe r = FishChoice.SelectedRecipe(gui);
                if (!FishChoice.IsRawFishRecipe(r)) return;

                // Records which fish the line shows, so Step can start from it when nothing has
                // been chosen yet.
                FishChoice.Shown = req.m_resItem.name;
                // One click handler per requirement panel. The check stops a second one being
                // added each time the line is set up again.
                if (panel.GetComponent<FishPickClick>() == null) panel.gameObject.AddComponent<FishPickClick>();

                UITooltip tip = panel.GetComponent<UITooltip>();
                Player p = __args[2] as Player;
                if (tip != null && p != null && FishChoice.Carried(r, p).Count > 1) tip.m_text += Hint;
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
    static class Player_GetFirstRequiredItem_FishPatch
    {
        // The check that decides which fish a line uses can only see the recipe, so the chosen fish
        // is put first for the length of that call. Undone in the finalizer, so an error in the call
        // cannot leave the list changed behind it.
        [HarmonyPrefix]
        static void Prefix(object[] __args, ref Piece.Requirement[] __state)
        {
            // __state carries the recipe's own array from prefix to finalizer. Null means nothing
            // was swapped and nothing needs restoring.
            __state = null;
            try
            {
                Recipe r = __args[1] as Recipe;
                if (!FishChoice.IsRawFishRecipe(r)) return;
                Piece.Requirement[] first = FishChoice.Reordered(r);
                if (first == null) return;
                // The original array is saved before it is replaced, so the finalizer always has
                // it to put back.
                __state = r.m_resources;
                r.m_resources = first;
            }
            catch (Exception) { __state = null; }
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Recipe __1, Piece.Requirement[] __state, Exception __exception)
        {
            try
            {
                if (__state != null && __1 != null) __1.m_resources = __state;
            }
            catch (Exception) { }
            return __exception;
        }
    }

    /// The recipes are added after the object database wakes, and again after it has copied another
    /// database's lists, since that copy replaces them.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Priority.Last runs this after other postfixes on the same method.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix(ObjectDB __instance)
        {
            AshlandsFeastPlugin.AddRecipes(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class ObjectDB_CopyOtherDB_Patch
    {
        /// <summary>
        /// Same handler as after Awake, again last among postfixes, so recipes are added after the
        /// copied lists replace the originals.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix(ObjectDB __instance)
        {
            AshlandsFeastPlugin.AddRecipes(__instance);
        }
    }
}
