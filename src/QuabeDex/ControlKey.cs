/*
 * Answers lookups from one static table of control ids to key names, built once when the type
 * initialises and shared by every instance.
 */
using System.Collections.Generic;

namespace QuabeDex
{
    /// <summary>
    /// Names the keyboard key behind a game control id, in the form RegisterKeyMapping takes.
    /// </summary>
    public class ControlKey
    {
        /// <summary>
        /// Each id may appear only once, since a repeated id makes the initializer's Add throw
        /// during type initialisation.
        /// </summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 288, "F1" }, { 289, "F2" }, { 170, "F3" }, { 166, "F5" }, { 167, "F6" }, { 168, "F7" },
            { 56, "F9" }, { 57, "F10" }, { 311, "K" }, { 246, "Y" }, { 244, "M" }, { 303, "U" },
            { 38, "E" }, { 19, "LMENU" }, { 21, "LSHIFT" }, { 22, "SPACE" }, { 23, "F" }, { 24, "LBUTTON" },
            { 25, "RBUTTON" }, { 26, "C" }, { 29, "B" }, { 32, "W" }, { 33, "S" }, { 34, "A" }, { 35, "D" },
            { 36, "LCONTROL" }, { 37, "TAB" }, { 44, "Q" }, { 45, "R" }, { 47, "G" }, { 73, "X" }, { 74, "H" },
            { 137, "CAPITAL" }, { 157, "1" }, { 158, "2" }, { 160, "3" }, { 164, "4" }, { 165, "5" },
            { 159, "6" }, { 161, "7" }, { 162, "8" }, { 163, "9" }, { 182, "L" }, { 191, "RETURN" },
            { 199, "P" }, { 200, "ESCAPE" }, { 243, "GRAVE" }, { 245, "T" }, { 249, "N" }, { 306, "Z" },
            { 323, "V" }
        };

        public string GetKeyName(int control)
        {
            // An id missing from the table gives an empty string rather than null or an exception:
            // 38 gives "E", 0 gives "".
            return names.TryGetValue(control, out string name) ? name : "";
        }
    }
}
