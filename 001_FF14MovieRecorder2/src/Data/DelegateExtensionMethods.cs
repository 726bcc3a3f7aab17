/*
 * Provides null-tolerant event-raising helpers, a generic EventArgs wrapper that carries one
 * value, and a hot-key model made of Ctrl/Shift/Alt flags plus one key code. The Run extension
 * methods check the handler before invoking it. The single-value overload wraps its value through
 * GenericEventArgs.Create and hands off to the typed overload. HotKeyData reads and writes a
 * comma-separated "ctrl,shift,alt,keycode" string and builds a display string. Both use
 * ValidKeyMap as the list of accepted keys and as the source of their labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FF14MovieRecorder2.Data
{
    /// <summary>
    /// EventArgs class to .Create a GenericEventArgs
    /// Ref : https://www.xtremevbtalk.com/showthread.php?315503-How-to-Raise-a-generic-EventArgs-based-event
    /// </summary>
    public static class GenericEventArgs
    {
        /// <summary>
        /// Lets the type argument be inferred from the value, so callers can write
        /// GenericEventArgs.Create(x) instead of naming TArg.
        /// </summary>
        public static GenericEventArgs<TArg> Create<TArg>(TArg arg)
        {
            return new GenericEventArgs<TArg>(arg);
        }

    }
    /// <summary>
    /// EventArgs class for Generic to invoke Event
    /// Ref : https://www.xtremevbtalk.com/showthread.php?315503-How-to-Raise-a-generic-EventArgs-based-event
    /// </summary>
    /// <typeparam name="TArg">Type of any returning value</typeparam>
    public class GenericEventArgs<TArg> : EventArgs
    {
        /// <summary>
        /// Only the constructor sets this, and the private setter keeps it fixed after creation.
        /// </summary>
        public TArg Value { get; private set; }
        public GenericEventArgs(TArg arg)
        {
            Value = arg;
        }
    }


    /// <summary>
    /// Extended methods for EventHandle invoking
    /// Ref : https://stackoverflow.com/questions/1182395/threadsafe-events-and-the-c-sharp-null-check
    /// </summary>
    public static class DelegateExtensionMethods
    {
        /// <summary>
        /// As an extension method, this can be called on a null event field without a
        /// NullReferenceException. Because handler is a parameter copy, an unsubscribe on another
        /// thread after the check cannot make it null before the call.
        /// </summary>
        public static void Run(this EventHandler handler, object sender, EventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }
        /// <summary>
        /// Applies the same null-tolerant invoke to typed event handlers.
        /// </summary>
        public static void Run<TEventArgs>(this EventHandler<TEventArgs> handler, object sender, TEventArgs e) where TEventArgs : EventArgs
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }
        public static void Run<TArg>(this EventHandler<GenericEventArgs<TArg>> handler, object sender, TArg e)
        {
            // Resolves to the EventHandler<TEventArgs> overload with TEventArgs =
            // GenericEventArgs<TArg>, so the null check happens there. The wrapper object is still
            // allocated when handler is null.
            handler.Run(sender, GenericEventArgs.Create(e));
        }
    }

    public class HotKeyData
    {

        public bool Ctrl { get; private set; }
        public bool Shift { get; private set; }
        public bool Alt { get; private set; }
        public int KeyCode { get; private set; }

        /// <summary>
        /// Lists the keys that ApplyHotKeyString accepts and supplies the labels for
        /// GetHotKeyViewString. It is public, static and mutable, so changing it alters both
        /// parsing and display for every instance. Keys.Next and Keys.Prior are shown as PageDown
        /// and PageUp.
        /// </summary>
        public static Dictionary<System.Windows.Forms.Keys, string> ValidKeyMap =
            new Dictionary<System.Windows.Forms.Keys, string>()
            {
                {System.Windows.Forms.Keys.A, "A" },
                {System.Windows.Forms.Keys.Add, "NUM+" },
                {System.Windows.Forms.Keys.B, "B" },
                { System.Windows.Forms.Keys.Back, "BS"},
                {System.Windows.Forms.Keys.C, "C" },
                {System.Windows.Forms.Keys.D, "D" },
                {System.Windows.Forms.Keys.D0, "0" },
                {System.Windows.Forms.Keys.D1, "1" },
                {System.Windows.Forms.Keys.D2, "2" },
                {System.Windows.Forms.Keys.D3, "3" },
                {System.Windows.Forms.Keys.D4, "4" },
                {System.Windows.Forms.Keys.D5, "5" },
                {System.Windows.Forms.Keys.D6, "6" },
                {System.Windows.Forms.Keys.D7, "7" },
                {System.Windows.Forms.Keys.D8, "8" },
                {System.Windows.Forms.Keys.D9, "9" },
                {System.Windows.Forms.Keys.Decimal, "NUM ." },
                {System.Windows.Forms.Keys.Delete, "DEL" },
                {System.Windows.Forms.Keys.Divide, "NUM/" },
                {System.Windows.Forms.Keys.Down, "Down" },
                {System.Windows.Forms.Keys.E, "E" },
                {System.Windows.Forms.Keys.End, "End" },
                {System.Windows.Forms.Keys.Escape, "ESC" },
                {System.Windows.Forms.Keys.F, "F" },
                {System.Windows.Forms.Keys.F1, "F1" },
                {System.Windows.Forms.Keys.F10, "F10" },
                {System.Windows.Forms.Keys.F11, "F11" },
                {System.Windows.Forms.Keys.F12, "F12" },
                {System.Windows.Forms.Keys.F2, "F2" },
                {System.Windows.Forms.Keys.F3, "F3" },
                {System.Windows.Forms.Keys.F4, "F4" },
                {System.Windows.Forms.Keys.F5, "F5" },
                {System.Windows.Forms.Keys.F6, "F6" },
                {System.Windows.Forms.Keys.F7, "F7" },
                {System.Windows.Forms.Keys.F8, "F8" },
                {System.Windows.Forms.Keys.F9, "F9" },
                {System.Windows.Forms.Keys.G, "G" },
                {System.Windows.Forms.Keys.H, "H" },
                {System.Windows.Forms.Keys.Home, "Home" },
                {System.Windows.Forms.Keys.I, "I" },
                { System.Windows.Forms.Keys.Insert,"Insert"},
                {System.Windows.Forms.Keys.J, "J" },
                {System.Windows.Forms.Keys.K, "K" },
                {System.Windows.Forms.Keys.L, "L" },
                {System.Windows.Forms.Keys.Left, "Left" },
                {System.Windows.Forms.Keys.M, "M" },
                {System.Windows.Forms.Keys.Multiply, "NUM*" },
                {System.Windows.Forms.Keys.N, "N" },
                {System.Windows.Forms.Keys.NumPad0, "Num0" },
                {System.Windows.Forms.Keys.NumPad1, "Num1" },
                {System.Windows.Forms.Keys.NumPad2, "Num2" },
                {System.Windows.Forms.Keys.NumPad3, "Num3" },
                {System.Windows.Forms.Keys.NumPad4, "Num4" },
                {System.Windows.Forms.Keys.NumPad5, "Num5" },
                {System.Windows.Forms.Keys.NumPad6, "Num6" },
                {System.Windows.Forms.Keys.NumPad7, "Num7" },
                {System.Windows.Forms.Keys.NumPad8, "Num8" },
                {System.Windows.Forms.Keys.NumPad9, "Num9" },
                {System.Windows.Forms.Keys.O, "O" },
                { System.Windows.Forms.Keys.Oemcomma, ","},
                { System.Windows.Forms.Keys.OemPeriod, "."},
                {System.Windows.Forms.Keys.P, "P" },
                {System.Windows.Forms.Keys.Next, "PageDown" },
                {System.Windows.Forms.Keys.Prior, "PageUp" },
                {System.Windows.Forms.Keys.Q, "Q" },
                {System.Windows.Forms.Keys.R, "R" },
                {System.Windows.Forms.Keys.Return, "Return" },
                {System.Windows.Forms.Keys.Right, "Right" },
                {System.Windows.Forms.Keys.S, "S" },
                {System.Windows.Forms.Keys.Space, "Space" },
                {System.Windows.Forms.Keys.Subtract, "NUM-" },
                {System.Windows.Forms.Keys.T, "T" },
                {System.Windows.Forms.Keys.U, "U" },
                {System.Windows.Forms.Keys.Up, "Up" },
                {System.Windows.Forms.Keys.V, "V" },
                {System.Windows.Forms.Keys.W, "W" },
                {System.Windows.Forms.Keys.X, "X" },
                {System.Windows.Forms.Keys.Y, "Y" },
                {System.Windows.Forms.Keys.Z, "Z" },
            };
        /// <summary>
        /// Creates an empty hot key with no modifiers and KeyCode 0. GetHotKeyString writes this as
        /// "0,0,0,0" and GetHotKeyViewString shows it as an empty string.
        /// </summary>
        public HotKeyData()
        {
            this.Ctrl = false;
            this.Shift = false;
            this.Alt = false;
            this.KeyCode = 0;
        }
        public HotKeyData(string hkString)
        {
            this.Ctrl = false;
            this.Shift = false;
            this.Alt = false;
            this.KeyCode = 0;
            // Starts from the empty state, so a string that cannot be parsed leaves a hot key with
            // no modifiers and no key.
            this.ApplyHotKeyString(hkString);
        }
        /// <summary>
        /// Parses "ctrl,shift,alt,keycode", and a null string throws from Split. For example,
        /// "1,0,1,65" sets Ctrl and Alt to true, Shift to false and KeyCode to 65 (Keys.A).
        /// </summary>
        public void ApplyHotKeyString(string hkString)
        {
            string[] splits = hkString.Split(new string[] { "," }, StringSplitOptions.None);
            // Any field count other than four leaves every property unchanged.
            if (4 == splits.Length)
            {
                // Only the exact text "1" counts as true, so "0", " 1" or "true" all give false.
                this.Ctrl = "1" == splits[0];
                this.Shift = "1" == splits[1];
                this.Alt = "1" == splits[2];
                int kc = -1;
                // The modifiers are already applied at this point. A non-numeric or unlisted key
                // code leaves KeyCode at its previous value rather than resetting it to 0.
                if (int.TryParse(splits[3], out kc))
                {
                    try
                    {
                        var key = (System.Windows.Forms.Keys)kc;
                        // Keys.None (0) is not in the map, so parsing "0,0,0,0" keeps the earlier
                        // KeyCode while clearing the modifiers.
                        if (ValidKeyMap.ContainsKey(key))
                        {
                            this.KeyCode = kc;
                        }
                    }
                    catch (Exception){ }
                    
                }
            }
        }

        /// <summary>
        /// Writes the same format that ApplyHotKeyString reads, so the two round-trip.
        /// </summary>
        public string GetHotKeyString()
        {
            List<string> l1 = new List<string>();
            l1.Add(this.Ctrl ? "1" : "0");
            l1.Add(this.Shift ? "1" : "0");
            l1.Add(this.Alt ? "1" : "0");
            l1.Add(this.KeyCode.ToString());
            return String.Join(",", l1.ToArray());
        }
        /// <summary>
        /// Joins the held modifiers in Ctrl, Shift, Alt order and then the key label, using " + "
        /// as the separator. For example, Ctrl, Alt and KeyCode 65 give "Ctrl + Alt + A".
        /// </summary>
        public string GetHotKeyViewString()
        {
            List<string> l1 = new List<string>();
            if (this.Ctrl)
            {
                l1.Add("Ctrl");
            }
            if (this.Shift)
            {
                l1.Add("Shift");
            }
            if (this.Alt)
            {
                l1.Add("Alt");
            }
            // KeyCode 0 means no key assigned, so it adds no key text.
            if (0 != this.KeyCode)
            {
                // KeyCode is only ever set to 0 or to a code found in ValidKeyMap, so this lookup
                // finds an entry unless the map is changed after parsing.
                l1.Add(ValidKeyMap[(System.Windows.Forms.Keys)this.KeyCode]);
            }
            return String.Join(" + ", l1.ToArray());
        }

    }
}
