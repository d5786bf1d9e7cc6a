/*
 * Holds the process-wide UI language and picks between Hebrew and English text. T chooses between
 * two strings passed inline, while Label looks a command key up in a fixed English table and falls
 * back to the Hebrew text it was given. Both read Current on every call, so changing it affects
 * only later lookups.
 */
using System.Collections.Generic;

namespace SelteRio {

    // UI language: "he" (default) or "en".
    public static class Lang {

        /// <summary>
        /// Shared mutable field with no validation. Any value other than exactly "en" behaves as
        /// Hebrew, including "EN" or "fr", because IsEn uses a plain ordinal comparison.
        /// </summary>
        public static string Current = "he";

        public static bool IsEn => Current == "en";

        public static string T(string he, string en) => IsEn ? en : he;

        // English menu label for a command key, or the Hebrew text given.
        public static string Label(string cmd, string hebrew) =>
            IsEn && En.TryGetValue(cmd, out string en) ? en : hebrew;

        /// <summary>
        /// Keys are command names. A key missing here, or any key while the language is Hebrew,
        /// makes Label return its Hebrew argument unchanged.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string> {
            { "DDP_SETUP", "Settings" },
            { "DDP_PARK", "Car stall" },
            { "DDP_PARK_LINE", "Stalls between 2 pts" },
            { "DDP_PARK_CURVE", "Stalls on curve" },
            { "DDP_OPER", "Service vehicle" },
            { "DDP_BIKE", "Bicycles" },
            { "DDP_MOTO", "Motorcycles" },
            { "DDP_MECH_PARK", "Mechanical parking" },
            { "DDP_DIM_AUTO", "Auto dimensions" },
            { "DDP_EDIT_NUM", "Edit number" },
            { "DDP_TABLE_PRO", "Parking table" },
            { "DDP_ACC_REG", "Accessible car" },
            { "DDP_ACC_VAN", "Accessible van" },
            { "DDP_ACC_COMB_REG", "Combined car" },
            { "DDP_ACC_COMB_VAN", "Combined van" },
            { "DDP_CROSSWALK", "Crosswalk" },
            { "DDP_BUS_ACC", "Bus stop" },
            { "DDP_TACTILE_PRO", "Tactile paving" },
            { "DDP_SIGN_ADD", "Pole + sign" },
            { "DDP_POLE", "Sign poles" },
            { "DDP_ENV_820", "Box marking 820" },
            { "DDP_BUMP", "Speed bump 821" },
            { "DDP_SIGN_TABLE", "Sign table" },
            { "DDP_RAMP", "Ramp" },
            { "DDP_RAMP_SECTIONS", "Cross sections" },
            { "DDP_RAMP_PROF", "Long profile" },
            { "DDP_SWEPT", "Swept path" },
            { "DDP_FLOW", "Traffic flow" },
            { "DDP_ROUNDABOUT", "Roundabout" },
            { "DDP_LEGEND", "Legend" },
            { "DDP_HELP", "Help" },
            { "DDP_LICENSE", "License" },
            { "DDP_LICFILE", "License file" },
            { "HR3_SHEETS", "Sheet frames" }
        };
    }
}
