/*
 * Holds the program-wide key and mouse-button bindings as static fields and persists them as
 * name=value lines in keybindings.ini under the user's roaming application-data folder. Load
 * overlays values from the file onto the fields. Save writes every field back using the enum names
 * that Load parses. ResetDefaults restores the initial values without writing anything.
 * ActionNames and the two name helpers turn bindings into display labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace WindowCapture.Models
{
    public static class KeyBindings
    {
        /// <summary>
        /// This path is computed once, when the class is first used.
        /// </summary>
        private static string bindingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "WindowCapture", "keybindings.ini");

        /// <summary>
        /// Some actions share a default: CaptureKey and ToggleAltMode are both Alt, DrawRect and
        /// RegionUnion both use the left button, and PlaceMarker and WindowSelect both use the
        /// middle button.
        /// </summary>
        public static Keys CaptureKey = Keys.Menu;
        public static Keys CopyAndClose = Keys.Space;
        public static Keys Undo = Keys.Z;
        public static Keys Cancel = Keys.Escape;
        public static Keys ToggleAltMode = Keys.Menu;
        public static MouseButtons DrawRect = MouseButtons.Left;
        public static MouseButtons DrawArrow = MouseButtons.Right;
        public static MouseButtons PlaceMarker = MouseButtons.Middle;
        public static MouseButtons WindowSelect = MouseButtons.Middle;
        public static MouseButtons RegionUnion = MouseButtons.Left;

        /// <summary>
        /// Any failure is swallowed: a missing file keeps the defaults, and a line with a bad value
        /// keeps that binding's default while the other lines are still read.
        /// </summary>
        public static void Load()
        {
            try
            {
                // Fields are not reset first, so an action absent from the file keeps whatever
                // value it currently holds.
                if (!File.Exists(bindingsPath)) return;
                
                string[] lines = File.ReadAllLines(bindingsPath);
                foreach (var line in lines)
                {
                    // A value containing '=' splits into more than two parts, and the whole line
                    // is skipped. Both sides are trimmed, so "Undo = Z" is accepted.
                    string[] parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    
                    string action = parts[0].Trim();
                    string value = parts[1].Trim();
                    
                    try
                    {
                        // Action names match case-sensitively, and unknown names are ignored.
                        // Enum.Parse without ignoreCase is also case-sensitive; it accepts numeric
                        // strings and comma-separated names such as "Z, Control".
                        switch (action)
                        {
                            case "CaptureKey": CaptureKey = (Keys)Enum.Parse(typeof(Keys), value); break;
                            case "CopyAndClose": CopyAndClose = (Keys)Enum.Parse(typeof(Keys), value); break;
                            case "Undo": Undo = (Keys)Enum.Parse(typeof(Keys), value); break;
                            case "Cancel": Cancel = (Keys)Enum.Parse(typeof(Keys), value); break;
                            case "ToggleAltMode": ToggleAltMode = (Keys)Enum.Parse(typeof(Keys), value); break;
                            case "DrawRect": DrawRect = (MouseButtons)Enum.Parse(typeof(MouseButtons), value); break;
                            case "DrawArrow": DrawArrow = (MouseButtons)Enum.Parse(typeof(MouseButtons), value); break;
                            case "PlaceMarker": PlaceMarker = (MouseButtons)Enum.Parse(typeof(MouseButtons), value); break;
                            case "WindowSelect": WindowSelect = (MouseButtons)Enum.Parse(typeof(MouseButtons), value); break;
                            case "RegionUnion": RegionUnion = (MouseButtons)Enum.Parse(typeof(MouseButtons), value); break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file. Enum ToString produces names that
        /// Load parses back, such as "Space" or "Menu". Errors are swallowed, so a failed save is
        /// silent.
        /// </summary>
        public static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(bindingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                
                List<string> lines = new List<string>
                {
                    $"CaptureKey={CaptureKey}",
                    $"CopyAndClose={CopyAndClose}",
                    $"Undo={Undo}",
                    $"Cancel={Cancel}",
                    $"ToggleAltMode={ToggleAltMode}",
                    $"DrawRect={DrawRect}",
                    $"DrawArrow={DrawArrow}",
                    $"PlaceMarker={PlaceMarker}",
                    $"WindowSelect={WindowSelect}",
                    $"RegionUnion={RegionUnion}"
                };
                
                File.WriteAllLines(bindingsPath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Must list the same values as the field initialisers. It changes memory only, so call
        /// Save to persist the defaults.
        /// </summary>
        public static void ResetDefaults()
        {
            CaptureKey = Keys.Menu;
            CopyAndClose = Keys.Space;
            Undo = Keys.Z;
            Cancel = Keys.Escape;
            ToggleAltMode = Keys.Menu;
            DrawRect = MouseButtons.Left;
            DrawArrow = MouseButtons.Right;
            PlaceMarker = MouseButtons.Middle;
            WindowSelect = MouseButtons.Middle;
            RegionUnion = MouseButtons.Left;
        }

        /// <summary>
        /// The keys are the same action names used in the ini file, paired with Russian display
        /// labels.
        /// </summary>
        public static Dictionary<string, string> ActionNames = new Dictionary<string, string>
        {
            { "CaptureKey", "Захват экрана (глобальная)" },
            { "CopyAndClose", "Копировать и закрыть" },
            { "Undo", "Отменить (с Ctrl)" },
            { "Cancel", "Отмена/Закрыть" },
            { "ToggleAltMode", "Режим автоопределения" },
            { "DrawRect", "Рисовать прямоугольник (мышь)" },
            { "DrawArrow", "Рисовать стрелку (мышь)" },
            { "PlaceMarker", "Поставить маркер (мышь)" },
            { "WindowSelect", "Выделить окно (мышь + Alt)" },
            { "RegionUnion", "Объединить области (мышь + Alt)" }
        };

        /// <summary>
        /// Modifier keys get short names; Keys.ControlKey gives "Ctrl", while the Keys.Control
        /// modifier flag falls through to ToString.
        /// </summary>
        public static string GetKeyName(Keys key)
        {
            if (key == Keys.Menu) return "Alt";
            if (key == Keys.ControlKey) return "Ctrl";
            if (key == Keys.ShiftKey) return "Shift";
            return key.ToString();
        }

        /// <summary>
        /// Left, right and middle buttons get short Russian abbreviations; other buttons and
        /// combinations use the enum name.
        /// </summary>
        public static string GetMouseButtonName(MouseButtons btn)
        {
            switch (btn)
            {
                case MouseButtons.Left: return "ЛКМ";
                case MouseButtons.Right: return "ПКМ";
                case MouseButtons.Middle: return "СКМ";
                default: return btn.ToString();
            }
        }
    }
}
