// Stand-in for SharpDX.DirectInput (Windows' dinput8.dll is not on these machines): the keyboard follows the program's own window messages.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SharpDX.DirectInput
{
    public enum Key
    {
        Escape = 1
    }

    public class DirectInput : IDisposable
    {
        public DirectInput()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Keyboard : IDisposable
    {
        private readonly KeyFilter filter = new KeyFilter();
        private bool acquired;

        public Keyboard(DirectInput directInput)
        {
        }

        /// <summary>Starts following WM_(SYS)KEYDOWN / WM_(SYS)KEYUP of the application's windows.</summary>
        public void Acquire()
        {
            if (!acquired)
            {
                Application.AddMessageFilter(filter);
                acquired = true;
            }
        }

        public void Unacquire()
        {
            if (acquired)
            {
                Application.RemoveMessageFilter(filter);
                acquired = false;
            }
        }

        /// <summary>
        /// Does nothing, unlike DirectInput, which reads the device; state comes only from the
        /// application's own window messages, so keys pressed while another application has focus
        /// are never seen.
        /// </summary>
        public void Poll()
        {
        }

        /// <summary>Keys held now, and keys pressed since the previous state (so a quick tap is not missed).</summary>
        public KeyboardState GetCurrentState()
        {
            return filter.TakeState();
        }

        public void Dispose()
        {
            Unacquire();
        }

        private sealed class KeyFilter : IMessageFilter
        {
            private readonly HashSet<Keys> held = new HashSet<Keys>();
            private readonly HashSet<Keys> pressed = new HashSet<Keys>();

            public bool PreFilterMessage(ref Message m)
            {
                var key = (Keys)(m.WParam.ToInt64() & (long)Keys.KeyCode);
                lock (held)
                {
                    switch (m.Msg)
                    {
                        case 0x100:
                        case 0x104:
                            held.Add(key);
                            pressed.Add(key);
                            break;
                        case 0x101:
                        case 0x105:
                            held.Remove(key);
                            break;
                    }
                }
                return false;
            }

            internal KeyboardState TakeState()
            {
                lock (held)
                {
                    var keys = new HashSet<Keys>(held);
                    keys.UnionWith(pressed);
                    pressed.Clear();
                    return new KeyboardState(keys);
                }
            }
        }
    }

    public class KeyboardState
    {
        private readonly HashSet<Keys> keys;

        internal KeyboardState(HashSet<Keys> keys)
        {
            this.keys = keys;
        }

        public bool IsPressed(Key key)
        {
            return keys.Contains((Keys)Enum.Parse(typeof(Keys), key.ToString()));
        }
    }
}
