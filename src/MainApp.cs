/*
 * Registers the plug-in with AutoCAD, builds its ribbon and draws the accessible-parking marking.
 * Initialize loads per-user settings from the registry and attaches the guards. In a live session
 * it also hooks the Idle event, so the ribbon is built once the ribbon control exists: either by
 * UiV23.BuildRibbon or, when that returns false, by a fallback tab whose buttons take their icon
 * group and cached embedded icons from their command names. DrawAccMarking resolves blocks through
 * UserBlock, which checks the drawing first and then tries one library import per drawing and
 * name; the 437 sign falls back to a block built in code. Static fields hold settings and session
 * state that the commands share.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Threading; 
using System.Windows.Media.Imaging;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

using Autodesk.Windows; 

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// AccBlkSymbol and AccBlkSign are the block names DrawAccMarking asks UserBlock for;
        /// AccSignPlanSize is the uniform scale given to every placed sign reference.
        /// </summary>
        public const string AccBlkSymbol = "handicapped";
        public const string AccBlkSign = "TR-SIGN-437";
        public const double AccSignPlanSize = 1.0;

        /// <summary>
        /// Block name DrawAccMarking reads through TxBlock after EnsureSign437 when UserBlock
        /// yields no library sign.
        /// </summary>
        internal const string Sign437Native = "Elralia_Sign_437_Native_Final";
        private static bool _shUnitsSet = false;

        public const string LyrKeyFrm = "0-KEY-FRM";
        public const string LyrGrid = "0-GRID";
        public const string LyrView = "0-VIEW";
        public const string LyrMatch = "0-KEY-MATCH";

        private static string _signLibAnnounced = null;

        /// <summary>
        /// BoqApp also serves as a command-name prefix that IconGroup maps to the boq icons.
        /// </summary>
        private const string BoqApp = "HR3_BOQ";
        private const string BoqDictKey = "HR3_BOQ3";
        public static Boq3State Bill;
        private const string V3Category = "V3";

        // Settings (registry, LoadSettings/SaveSettings) and session state shared by the commands.
        public static double AisleWidth = 6.0;
        public static int LevelOfService = 1;
        public static double GlobalScale = 2.0;
        public static double LastTextHeight = 1.0;
        public static string BlockFilePath = "";
        /// <summary>Placement angle of the last stall, radians.</summary>
        public static double LastAngle = 0.0;
        /// <summary>Number the next stall gets.</summary>
        public static int LastNumber = 1;

        /// <summary>XData application name of every object the drawing commands mark (MarkData).</summary>
        public const string AppName = "ELRALIA_DDP";
        /// <summary>
        /// Shorthand for the invariant culture, so numbers written and parsed with it use '.'
        /// whatever the user's locale.
        /// </summary>
        internal static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Keys of library imports already attempted, built as the database pointer, a bar and the
        /// block name; UserBlock locks the set on each access, and once a key is in it UserBlock
        /// returns Null for that drawing and name without importing again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _importTried = new System.Collections.Generic.HashSet<string>();
        // The icon cache holds WPF images, so it lives in its own class and MainApp loads without WPF.
        private static System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource> _iconCache => IconCache.Map;
        private static class IconCache
        {
            internal static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource> Map =
                new System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource>();
        }

        /// <summary>
        /// Looks a block up inside the caller's own transaction and returns ObjectId.Null when it
        /// is absent; unlike UserBlock it never tries a library import.
        /// </summary>
        private static ObjectId TxBlock(Transaction tr, Database db, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return bt.Has(name) ? bt[name] : ObjectId.Null;
        }

        /// <summary>
        /// Returns at once if UserBlock finds or imports the library sign; otherwise
        /// GetProgrammaticSign437 builds the native sign inside a transaction that is started and
        /// committed here, separately from any transaction the caller holds.
        /// </summary>
        internal void EnsureSign437(Database db)
        {
            if (!UserBlock(db, MainApp.AccBlkSign).IsNull) return;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                GetProgrammaticSign437(db, tr);
                tr.Commit();
            }
        }

        /// <summary>
        /// Resolves a block by name, first from the drawing's block table through a short
        /// open-close transaction, then by a single import attempt from the sign library. Example:
        /// the first call for "handicapped" on a drawing without it records the key and tries the
        /// import; a later call, if the block still isn't there, finds the key already present and
        /// returns Null without a second import.
        /// </summary>
        public static ObjectId UserBlock(Database db, string name)
        {
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(name)) return bt[name];
            }

            // The database's unmanaged pointer identifies the open drawing, so each drawing gets
            // its own attempt for each name.
            string attemptKey = db.UnmanagedObject.ToInt64().ToString() + "|" + name;
            lock (_importTried)
            {
                // Add returns false when the key is already in the set, meaning the import was
                // tried before.
                if (!_importTried.Add(attemptKey)) return ObjectId.Null;
            }

            return ImportFromSignLib(db, new[] { name }, false);
        }

           /// <summary>
           /// Lifts a 2D point of the marking model into the XY plane at z = 0.
           /// </summary>
           private static Point3d P3(V3.V2 p) => new Point3d(p.X, p.Y, 0.0);

        /// <summary>
        /// Adds an attribute reference for each non-constant attribute definition of the block,
        /// placed through the reference's BlockTransform. Tag SIGN gets "437" and tag SIZE gets
        /// "50X50"; other tags keep the definition's default text. DrawAccMarking calls this only
        /// after Put has appended the reference to the space.
        /// </summary>
        private static void SetSignAttrs(Transaction tr, BlockReference br, ObjectId def)
        {
            var btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead);
            if (btr.HasAttributeDefinitions)
            {
                foreach (var adId in btr)
                {
                    // Constant attributes exist only in the definition, so no reference copy is
                    // made for them; other entities in the block are skipped by the type test.
                    if (!(tr.GetObject(adId, OpenMode.ForRead) is AttributeDefinition ad) || ad.Constant) continue;
                    var ar = new AttributeReference();
                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                    if (ad.Tag == "SIGN") ar.TextString = "437";
                    else if (ad.Tag == "SIZE") ar.TextString = "50X50";
                    br.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                }
            }
        }

        /// <summary>
        /// Draws every part of an accessible-parking marking on Elralia_Accessible: outline, bays,
        /// aisles, 45° stripes, dividing lines, texts, the "handicapped" symbol (the drawing's or the
        /// library's block, else the drawn wheelchair) and the 437 sign (library block, else the
        /// native one). With grouped, all of it goes into one anonymous group. Returns the new ids.
        /// </summary>
        internal List<ObjectId> DrawAccMarking(Database db, Transaction tr, BlockTableRecord btr, V3.AccMarking m, bool grouped)
        {
            // Every entity goes through Put, which sets the accessible layer and a color index,
            // appends the entity through Add and records its id; index 256 means ByLayer, so
            // outlines, bays, aisles and blocks take the layer color, while stripes, lines and
            // texts use index 7.
            var ids = new List<ObjectId>();
            ObjectId lay = GetLayer(db, tr, "Elralia_Accessible", 5, LineWeight.LineWeight030);
            void Put(Entity e, int color)
            {
                e.LayerId = lay; e.ColorIndex = color;
                ids.Add(Add(btr, tr, e));
            }
            // Outline is optional; bays, aisles, stripes and lines are each drawn for every item,
            // with each stripe or line given by its two end points.
            if (m.Outline != null) Put(PL(m.Outline, true, lay), 256);
            foreach (var b in m.Bays) Put(PL(b, true, lay), 256);
            foreach (var a in m.Aisles) Put(PL(a, true, lay), 256);
            foreach (var s in m.Stripes) Put(new Line(P3(s[0]), P3(s[1])), 7);
            foreach (var l in m.Lines) Put(new Line(P3(l[0]), P3(l[1])), 7);
            // With MiddleCenter justification AutoCAD places the text by AlignmentPoint, so each
            // label is centered on its Pos and turned by RotRad.
            foreach (var t in m.Texts)
                Put(new DBText { TextString = t.Text, Height = t.H, Rotation = t.RotRad, Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = P3(t.Pos) }, 7);

            // The symbol block is resolved only when at least one symbol is requested, so markings
            // without symbols never trigger a library import.
            ObjectId symbol = m.Symbols.Count > 0 ? UserBlock(db, AccBlkSymbol) : ObjectId.Null;
            foreach (var s in m.Symbols)
            {
                // When a block exists, each symbol becomes a reference at its center with the
                // symbol's rotation and uniform scale, and the drawn fallback is skipped.
                if (!symbol.IsNull) { Put(new BlockReference(P3(s.Center), symbol) { Rotation = s.RotRad, ScaleFactors = new Scale3d(s.Scale) }, 256); continue; }
                // DrawWheelchairBackground adds its entities straight into btr without returning
                // ids, so the space's ids are taken before the call and compared with those after
                // it. Each new id is moved to the accessible layer and returned; its color stays
                // as drawn.
                var before = new HashSet<ObjectId>(btr.Cast<ObjectId>());
                DrawWheelchairBackground(btr, tr, P3(s.Center), s.RotRad, s.Scale);
                foreach (ObjectId id in btr) if (!before.Contains(id)) { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).LayerId = lay; ids.Add(id); }
            }

            // Signs use the library block when UserBlock finds one. Otherwise EnsureSign437 runs,
            // and its own UserBlock check returns Null at once because this drawing's attempt key
            // was just recorded, so it goes straight to building the native block. TxBlock then
            // reads that block through tr.
            if (m.Signs.Count > 0)
            {
                ObjectId sign = UserBlock(db, AccBlkSign);
                if (sign.IsNull) { EnsureSign437(db); sign = TxBlock(tr, db, Sign437Native); }
                foreach (var s in m.Signs)
                {
                    // A sign's plan outline is optional and is drawn in color 5 before its block
                    // reference.
                    if (s.Plan != null) Put(PL(s.Plan, true, lay), 5);
                    var br = new BlockReference(P3(s.Pos), sign) { Rotation = s.RotRad, ScaleFactors = new Scale3d(AccSignPlanSize) };
                    Put(br, 256);
                    // Attributes are added after Put so the reference is already in the space when
                    // they are appended.
                    SetSignAttrs(tr, br, sign);
                }
            }

            // The dictionary key "*" makes the group anonymous, so each call gets a new unnamed
            // group; the first constructor argument is its description and true makes it
            // selectable. The group is added to the dictionary and the transaction before any id
            // is appended.
            if (grouped && ids.Count > 0)
            {
                var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                var g = new Group("*", true);
                gd.SetAt("*", g);
                tr.AddNewlyCreatedDBObject(g, true);
                foreach (var id in ids) g.Append(id);
            }
            // Ids come back in drawing order: outline, bays, aisles, stripes, lines, texts,
            // symbols, then each sign's plan and reference.
            return ids;
        }

        // ==========================================
        // מערכת הפעלה (Initialization)
        // ==========================================
        public void Initialize()
        {
            try
            {
                InitializeCore();
            }
            catch (System.Exception ex)
            {
                // A load-time failure never breaks AutoCAD or the console: log and degrade.
                Log.Write(ex, "Initialize");
            }
        }

        /// <summary>
        /// Settings load first because they set Lang.Current, which the banner texts below depend
        /// on. Each guard attaches in its own try, so a failure in one does not stop the other, the
        /// UI hooks or the banner.
        /// </summary>
        private void InitializeCore()
        {
            LoadSettings();
            try { LayerGuard.Attach(); } catch (System.Exception ex) { Log.Write(ex, "LayerGuard"); }
            try { Licensing.AttachGuard(); } catch (System.Exception ex) { Log.Write(ex, "LicenseGuard"); }

            // AutoCAD/Editor hooks — רק כשרץ UI חי, לא בליבת המנוע headless
            if (!IsHeadless)
            {
                try
                {
                    // The ribbon is not built here: OnIdle checks ComponentManager.Ribbon on each
                    // idle pass until it exists.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                    InteractiveEditing.StartListening();
                }
                catch (System.Exception ex) { Log.Write(ex, "Initialize UI"); }
            }

            // The banner is written only when a document is active; Version.ToString(3) shows
            // major, minor and build.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed != null)
            {
                string lic = Licensing.StatusText();
                ed.WriteMessage(
                    $"\n\n=======================================================\n" +
                        $"VellaTia v{typeof(MainApp).Assembly.GetName().Version.ToString(3)}\n" +
                    $"{Copyright}\n" +
                    $"{lic}{Lang.T("  |  עזרה: DDP_HELP","  |  Help: DDP_HELP")}{Licensing.LoadWarning()}\n" +
                    $"=======================================================\n");
            }
        }

        public void Terminate()
        {
            // Stops listening only in a live session, matching the condition under which
            // InitializeCore started it; exceptions are logged, not thrown.
            if (!IsHeadless) { try { InteractiveEditing.StopListening(); } catch (System.Exception ex) { Log.Write(ex, null); } }
        }

        // Copyright string (Hebrew/English) — single source for branding
        public static string Copyright => Lang.T(
            "© 2026 הרם הנדסה ותחבורה בע״מ, דנה לוי. כל הזכויות שמורות.",
            "© 2026 Elralia Engineering and Transportation Ltd., Dana Levi. All rights reserved.");

        // זיהוי ליבת מנוע headless (accoreconsole) vs UI חי
        public static bool IsHeadless
        {
            get
            {
                // A process whose name contains "accoreconsole" in any letter case is headless; if
                // the process name can't be read, the session is treated as a live UI.
                try { return System.Diagnostics.Process.GetCurrentProcess().ProcessName.IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0; }
                catch { return false; }
            }
        }

        // מסגרת אירועי פעולות משתמש (Idle) לבניית ממשק Ribbon
        private void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // The handler unsubscribes before building, so the ribbon is built at most once;
                // on an exception it also unsubscribes, so a failing build is not retried on every
                // idle pass.
                if (ComponentManager.Ribbon != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                    CreateRibbonUI();
                }
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                Log.Write(ex, "Ribbon");
            }
        }

        // Convert.ToDouble תלוי-תרבות (0.75 → 75)
        private static double RegDouble(Microsoft.Win32.RegistryKey key, string name, double def)
        {
            // A missing value gives def, and a DWORD comes back as an int and is used directly.
            // Any other value is parsed as text with ',' turned into '.', so "0,75" becomes "0.75"
            // and parses to 0.75; text that still fails to parse gives def.
            object raw = key.GetValue(name);
            if (raw == null) return def;
            if (raw is int) return (int)raw;
            return double.TryParse(raw.ToString().Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : def;
        }

        private static void LoadSettings()
        {
            try
            {
                // CreateSubKey opens the key or creates it empty, so a first run reads every
                // default.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\ElraliaEngineering\SelteRio"))
                {
                    AisleWidth = RegDouble(key, "AisleWidth", 6.0);
                    // If this conversion throws, the catch skips the remaining reads, and the
                    // later settings and the language keep their current values.
                    LevelOfService = Convert.ToInt32(key.GetValue("LevelOfService", 1));
                    GlobalScale = RegDouble(key, "GlobalScale", 2.0);
                    LastTextHeight = RegDouble(key, "LastTextHeight", 1.0);
                    BlockFilePath = key.GetValue("BlockFilePath", "").ToString();
                    Lang.Current = key.GetValue("Language", "he").ToString();
                }
            }
            catch (System.Exception ex) { Log.Write(ex, null); }
        }

        private static void SaveSettings()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\ElraliaEngineering\SelteRio"))
                {
                    // Doubles are written as invariant-culture strings, which RegDouble parses
                    // back; LevelOfService is written as an int.
                    key.SetValue("AisleWidth", AisleWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    key.SetValue("LevelOfService", LevelOfService);
                    key.SetValue("GlobalScale", GlobalScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    key.SetValue("LastTextHeight", LastTextHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    key.SetValue("BlockFilePath", BlockFilePath);
                    key.SetValue("Language", Lang.Current);
                }
            }
            catch (System.Exception ex) { Log.Write(ex, null); }
        }

        // ==========================================
        // ממשק Ribbon: תפריט וכפתורים
        // ==========================================
        private void CreateRibbonUI()
        {
            // UI מבוסס תמונות — אם נכשל, ה-shell המקורי למטה
            if (UiV23.BuildRibbon()) return;

            // Runs only when the image-based ribbon was not built; a tab with this Id already
            // present means the fallback was built before, so nothing is added twice.
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;
            if (ribbon.Tabs.Any(t => t.Id == "ELRALIA_ULTRA_TAB")) return;

            RibbonTab mainTab = new RibbonTab
            {
                Title = "SelteRio",
                Id = "ELRALIA_ULTRA_TAB"
            };
            ribbon.Tabs.Add(mainTab);

            // --- 1. תכנון חנייה ---
            RibbonPanelSource panelParking = new RibbonPanelSource { Title = Lang.T("תכנון חנייה", "Parking") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelParking });

            // For each button, the command name chooses the icon group, the label through
            // Lang.Label and the command run on click; the Hebrew text is the label passed to
            // Lang.Label with the command name.
            panelParking.Items.Add(CreateVectorBtn("הגדרות", "DDP_SETUP", "⚙️", System.Windows.Media.Colors.DarkSlateGray));
            panelParking.Items.Add(CreateVectorBtn("רכב רגיל", "DDP_PARK", "🚗", System.Windows.Media.Colors.SteelBlue));
            panelParking.Items.Add(CreateVectorBtn("חניות בין 2 נקודות", "DDP_PARK_LINE", "📏", System.Windows.Media.Colors.MediumSlateBlue));
            panelParking.Items.Add(CreateVectorBtn("חניות על עקומה", "DDP_PARK_CURVE", "💫", System.Windows.Media.Colors.Indigo));
            panelParking.Items.Add(CreateVectorBtn("רכב תפעולי", "DDP_OPER", "🚚", System.Windows.Media.Colors.DarkOrange));
            panelParking.Items.Add(CreateVectorBtn("אופניים", "DDP_BIKE", "🚲", System.Windows.Media.Colors.SeaGreen));
            panelParking.Items.Add(CreateVectorBtn("אופנועים", "DDP_MOTO", "🏍️", System.Windows.Media.Colors.MediumSeaGreen));
            panelParking.Items.Add(CreateVectorBtn("מכפיל חנייה", "DDP_MECH_PARK", "🏗️", System.Windows.Media.Colors.DarkSlateGray));
            panelParking.Items.Add(CreateVectorBtn("תוספת מידות", "DDP_DIM_AUTO", "📏", System.Windows.Media.Colors.DarkOliveGreen));
            panelParking.Items.Add(CreateVectorBtn("עריכה מספרית", "DDP_EDIT_NUM", "✏️", System.Windows.Media.Colors.DarkMagenta));
            panelParking.Items.Add(CreateVectorBtn("טבלת תקן חכמה", "DDP_TABLE_PRO", "📊", System.Windows.Media.Colors.Teal));

            // --- 2. נספח נגישות ---
            RibbonPanelSource panelAccess = new RibbonPanelSource { Title = Lang.T("תכנון נגישות", "Accessibility") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelAccess });

            panelAccess.Items.Add(CreateVectorBtn("נכים רכב רגיל", "DDP_ACC_REG", "♿", System.Windows.Media.Colors.RoyalBlue));
            panelAccess.Items.Add(CreateVectorBtn("נכים רכב גבוה", "DDP_ACC_VAN", "♿", System.Windows.Media.Colors.RoyalBlue));
            panelAccess.Items.Add(CreateVectorBtn("משולבת רגיל", "DDP_ACC_COMB_REG", "♿", System.Windows.Media.Colors.RoyalBlue));
            panelAccess.Items.Add(CreateVectorBtn("משולבת גבוה", "DDP_ACC_COMB_VAN", "♿", System.Windows.Media.Colors.RoyalBlue));
            panelAccess.Items.Add(CreateVectorBtn("מעברי חצייה", "DDP_CROSSWALK", "🦓", System.Windows.Media.Colors.DarkOliveGreen));
            panelAccess.Items.Add(CreateVectorBtn("תחנת אוטובוס", "DDP_BUS_ACC", "🚌", System.Windows.Media.Colors.DeepSkyBlue));
            panelAccess.Items.Add(CreateVectorBtn("סימון נגישות ריאליסטי", "DDP_TACTILE_PRO", "🟡", System.Windows.Media.Colors.Goldenrod));

            // --- 3. תמרורים ---
            RibbonPanelSource panelSigns = new RibbonPanelSource { Title = Lang.T("תמרורים ובטיחות", "Signs & Safety") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelSigns });

            panelSigns.Items.Add(CreateVectorBtn("הצבת עמוד ותמרור", "DDP_SIGN_ADD", "🛑", System.Windows.Media.Colors.Crimson));
            panelSigns.Items.Add(CreateVectorBtn("עמודי תמרור", "DDP_POLE", "📍", System.Windows.Media.Colors.DarkSlateBlue));
            panelSigns.Items.Add(CreateVectorBtn("מעטפת 820", "DDP_ENV_820", "☒", System.Windows.Media.Colors.Goldenrod));
            panelSigns.Items.Add(CreateVectorBtn("פס האטה 821", "DDP_BUMP", "〰️", System.Windows.Media.Colors.OrangeRed));
            panelSigns.Items.Add(CreateVectorBtn("טבלת תמרורים", "DDP_SIGN_TABLE", "📋", System.Windows.Media.Colors.MidnightBlue));

            // --- 4. רמפות ועזרים ---
            RibbonPanelSource panelRamps = new RibbonPanelSource { Title = Lang.T("תכנון רמפות ועזרים", "Ramps & Tools") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelRamps });

            panelRamps.Items.Add(CreateVectorBtn("תכנון רמפה", "DDP_RAMP", "🛣️", System.Windows.Media.Colors.Purple));
            panelRamps.Items.Add(CreateVectorBtn("חתך לרוחב", "DDP_RAMP_SECTIONS", "📐", System.Windows.Media.Colors.MediumPurple));
            panelRamps.Items.Add(CreateVectorBtn("חתך לאורך", "DDP_RAMP_PROF", "📈", System.Windows.Media.Colors.MediumSlateBlue));
            panelRamps.Items.Add(CreateVectorBtn("שובל תנועה", "DDP_SWEPT", "🚚", System.Windows.Media.Colors.SaddleBrown));
            panelRamps.Items.Add(CreateVectorBtn("זרימת תנועה", "DDP_FLOW", "⬆️", System.Windows.Media.Colors.RoyalBlue));
            panelRamps.Items.Add(CreateVectorBtn("כיכר אינסטנט", "DDP_ROUNDABOUT", "🔄", System.Windows.Media.Colors.MediumSeaGreen));
            panelRamps.Items.Add(CreateVectorBtn("מקרא", "DDP_LEGEND", "📝", System.Windows.Media.Colors.SaddleBrown));
            panelRamps.Items.Add(CreateVectorBtn("רישיון", "DDP_LICENSE", "🔑", System.Windows.Media.Colors.DimGray));
            panelRamps.Items.Add(CreateVectorBtn("קובץ רישיון", "DDP_LICFILE", "📄", System.Windows.Media.Colors.DimGray));
            panelRamps.Items.Add(CreateVectorBtn("עזרה", "DDP_HELP", "❓", System.Windows.Media.Colors.MediumBlue));

            // --- 5. כתב כמויות ---
            RibbonPanelSource panelBoq = new RibbonPanelSource { Title = Lang.T("כתב כמויות", "Quantities (BOQ)") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelBoq });
            panelBoq.Items.Add(CreateVectorBtn("פלטת כמויות", "DDP_BOQ_PALETTE", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("הרצת כתב כמויות", "DDP_BOQ_RUN", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("מדידת אורך", "DDP_BOQ_LENGTH", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("שטח אוטומטי", "DDP_BOQ_AREA", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("לפי שכבה", "DDP_BOQ_LAYER", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("טבלת כמויות", "DDP_BOQ_TABLE", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("ייצוא Excel+PDF", "DDP_BOQ_EXPORT", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("תבנית סעיפים", "DDP_BOQ_TEMPLATE", "", System.Windows.Media.Colors.Navy));
            panelBoq.Items.Add(CreateVectorBtn("ייצוא SOP 3.1", "HR3_BOQOUT", "📦", System.Windows.Media.Colors.DarkGreen));
            panelBoq.Items.Add(CreateVectorBtn("בדיקת סקיצה לפי נוהל", "HR3_SKETCHQC", "🔍", System.Windows.Media.Colors.DarkOliveGreen));
            panelBoq.Items.Add(CreateVectorBtn("בדיקת כמויות", "HR3_BOQCHK", "✓", System.Windows.Media.Colors.SeaGreen));
            panelBoq.Items.Add(CreateVectorBtn("שער אישור", "HR3_BOQGATE", "🛂", System.Windows.Media.Colors.DarkSlateGray));
            panelBoq.Items.Add(CreateVectorBtn("יומן עבודה", "HR3_DAILY", "🗓️", System.Windows.Media.Colors.SteelBlue));
            panelBoq.Items.Add(CreateVectorBtn("פסולת", "HR3_WASTE", "🗑️", System.Windows.Media.Colors.SaddleBrown));
            panelBoq.Items.Add(CreateVectorBtn("שכבות TR", "HR3_TRLAYERS", "📐", System.Windows.Media.Colors.DimGray));

            // ---5b. Sheets and coordinates ----
            RibbonPanelSource panelSheets = new RibbonPanelSource { Title = Lang.T("גיליונות וקואורדינטות", "Sheets & coordinates") };
            mainTab.Panels.Add(new RibbonPanel { Source = panelSheets });
            panelSheets.Items.Add(CreateVectorBtn("מסגרת גיליונות", "HR3_SHEETS", "🗺️", System.Windows.Media.Colors.DarkSlateGray));

            // Selects the new tab so it shows when the ribbon appears.
            mainTab.IsActive = true;
        }

        /// <summary>
        /// Maps a command name to an icon group: the explicit cases are checked first, then
        /// prefixes. Examples: "HR3_SHEETS" gives "ramps", "DDP_BOQ_AREA" gives "boq" through its
        /// prefix, "HR3_DAILY" needs its explicit case because it doesn't start with "HR3_BOQ", and
        /// "DDP_PARK" falls back to "parking".
        /// </summary>
        private static string IconGroup(string cmd)
        {
            switch (cmd)
            {
                case "DDP_ACC_REG": case "DDP_ACC_VAN": case "DDP_BUS_ACC": case "DDP_ACC_COMB_REG":
                case "DDP_ACC_COMB_VAN": case "DDP_CROSSWALK": case "DDP_TACTILE_PRO": return "access";
                case "DDP_ENV_820": case "DDP_SIGN_ADD": case "DDP_POLE": case "DDP_BUMP": case "DDP_SIGN_TABLE": return "signs";
                case "DDP_RAMP_PROF": case "DDP_RAMP": case "DDP_FLOW": case "DDP_ROUNDABOUT": case "DDP_RAMP_SECTIONS": case "DDP_SWEPT": case "DDP_LEGEND": return "ramps";
                case "DDP_LICENSE": case "DDP_LICFILE": case "DDP_HELP": case "DDP_LANG":
                case "DDP_SETUP": case "DDP_ABOUT": return "system";
                case "HR3_SHEETS": return "ramps";
                case "HR3_BOQGATE": case "HR3_BOQIMPORT": case "HR3_BOQASSIGN": case "HR3_SKETCHQC":
                case "HR3_TRLAYERS": case "HR3_DAILY": case "HR3_WASTE": case "HR3_BOQCHK": case "HR3_BOQOUT": return "boq";
                default:
                    // Remaining command names starting with DDP_BOQ or the BoqApp prefix use the boq
                    // icons; anything else not listed falls back to parking.
                    if (cmd.StartsWith("DDP_BOQ") || cmd.StartsWith(BoqApp)) return "boq";
                    return "parking";
            }
        }

        internal static System.Windows.Media.ImageSource LoadIcon(string group, int size)
        {
            // The key is both the cache key and the resource name, for example group "signs" at
            // size 32 gives "signs_32" and loads "VellaTia.Icons.signs_32.png".
            string key = group + "_" + size;
            // Only loaded bitmaps are cached; a request for a missing resource logs and returns
            // null each time, with no cache entry.
            if (_iconCache.TryGetValue(key, out System.Windows.Media.ImageSource cached)) return cached;
            try
            {
                using (var stream = typeof(MainApp).Assembly.GetManifestResourceStream(
                    "VellaTia.Icons." + key + ".png"))
                {
                    if (stream == null) { Log.Write(new InvalidOperationException("Missing icon " + key), "LoadIcon"); return null; }
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                    // after the using block disposes the stream; Freeze makes it immutable, so one
                    // cached instance can be shared by every button.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                    bmp.Freeze();
                    _iconCache[key] = bmp;
                    return bmp;
                }
            }
            catch (System.Exception ex) { Log.Write(ex, "LoadIcon " + key); return null; }
        }

        /// <summary>
        /// Builds a large vertical button with both text and image. Its Id is "HRAM_BTN_" plus the
        /// command name, and the command name is also its CommandParameter and the argument of its
        /// RelayCommand. The small and large images come from the same icon group at sizes 16 and
        /// 32, and either is null if LoadIcon fails.
        /// </summary>
        private RibbonButton CreateVectorBtn(string text, string cmd, string iconText, System.Windows.Media.Color bgColor)
        {
            string group = IconGroup(cmd);
            RibbonButton btn = new RibbonButton();
            btn.Text = Lang.Label(cmd, text);
            btn.CommandParameter = cmd;
            btn.Id = "HRAM_BTN_" + cmd;
            btn.ShowText = true;
            btn.ShowImage = true;
            btn.Size = RibbonItemSize.Large;
            btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            btn.CommandHandler = new RelayCommand(cmd);
            btn.Image = LoadIcon(group, 16);
            btn.LargeImage = LoadIcon(group, 32);
            return btn;
        }
    }

    // Initialize and Terminate call these; the sources say nothing of what they do, so they do nothing.
    internal static class LayerGuard
    {
        public static void Attach() { }
    }

    internal static class InteractiveEditing
    {
        public static void StartListening() { }
        public static void StopListening() { }
    }
}
