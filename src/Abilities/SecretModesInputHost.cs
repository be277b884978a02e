/*
 * Reads the keyboard every frame to control secret modes through SecretModesManager. In menus,
 * typed letters build a rolling buffer, and a code word at its end unlocks a mode or resets all
 * modes. In play, slash and C toggle modes instead. Backspace clears the buffer and disables the
 * local mode anywhere. EnsureInstance creates a single hidden host object when it is first needed.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoplAnimePack.Abilities
{
    public class SecretModesInputHost : MonoBehaviour
    {
        private static SecretModesInputHost _instance;
        private static readonly (Key key, char c)[] LetterKeys =
        {
            (Key.A, 'a'), (Key.B, 'b'), (Key.C, 'c'), (Key.D, 'd'), (Key.E, 'e'), (Key.F, 'f'), (Key.G, 'g'),
            (Key.H, 'h'), (Key.I, 'i'), (Key.J, 'j'), (Key.K, 'k'), (Key.L, 'l'), (Key.M, 'm'), (Key.N, 'n'),
            (Key.O, 'o'), (Key.P, 'p'), (Key.Q, 'q'), (Key.R, 'r'), (Key.S, 's'), (Key.T, 't'), (Key.U, 'u'),
            (Key.V, 'v'), (Key.W, 'w'), (Key.X, 'x'), (Key.Y, 'y'), (Key.Z, 'z')
        };

        /// <summary>
        /// Keeps only the last 18 typed letters, so a 19th letter drops the oldest one.
        /// </summary>
        private string _typedBuffer = string.Empty;

        public static SecretModesInputHost EnsureInstance()
        {
            // Also checks the GameObject, so a destroyed host is recreated instead of reused.
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var go = new GameObject("BoplAnimePack_SecretModesInputHost");
            // Hidden and not saved, and DontDestroyOnLoad keeps it alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SecretModesInputHost>();
            return _instance;
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            bool inMenus = GameSession.inMenus || GameSession.IsInAbilitySelect() || !GameSession.IsInitialized();
            // Checked before the menu branch, so backspace works both in menus and in play.
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                _typedBuffer = string.Empty;
                SecretModesManager.EnsureInstance().DisableLocalMode();
                return;
            }

            if (inMenus)
            {
                // Several letters pressed in one frame are added in this table's A to Z order, not
                // in the order they were typed.
                for (int i = 0; i < LetterKeys.Length; i++)
                {
                    if (!keyboard[LetterKeys[i].key].wasPressedThisFrame)
                        continue;

                    _typedBuffer += LetterKeys[i].c;
                    if (_typedBuffer.Length > 18)
                        _typedBuffer = _typedBuffer.Substring(_typedBuffer.Length - 18);

                    // The buffer is emptied after a match, so the same letters cannot trigger a
                    // second code.
                    if (_typedBuffer.EndsWith("requiem", StringComparison.Ordinal))
                    {
                        _typedBuffer = string.Empty;
                        SecretModesManager.EnsureInstance().UnlockLocalMode(SecretModeType.GER);
                    }
                    else if (_typedBuffer.EndsWith("calamity", StringComparison.Ordinal))
                    {
                        _typedBuffer = string.Empty;
                        SecretModesManager.EnsureInstance().UnlockLocalMode(SecretModeType.WonderOfU);
                    }
                    else if (_typedBuffer.EndsWith("reset", StringComparison.Ordinal))
                    {
                        _typedBuffer = string.Empty;
                        SecretModesManager.EnsureInstance().ResetAndLockAllLocalModes();
                    }
                }
                return;
            }

            // This branch runs only in play, where typed letters are not buffered.
            if (keyboard.slashKey.wasPressedThisFrame || keyboard.numpadDivideKey.wasPressedThisFrame)
                SecretModesManager.EnsureInstance().RequestLocalToggle(SecretModeType.GER);

            if (keyboard.cKey.wasPressedThisFrame)
                SecretModesManager.EnsureInstance().RequestLocalToggle(SecretModeType.WonderOfU);
        }

        private void OnDestroy()
        {
            // Clears the static only if it points to this host, so a newer instance stays
            // registered.
            if (_instance == this)
                _instance = null;
        }
    }
}
