/*
 * Keeps Russian UI text switchable to English at runtime. Writes to the text property of UI Text
 * and TMP_Text reach OnTextSet before they land; it records each Cyrillic string against its
 * component and, while English is selected, swaps in the ModLoc.Translate result. One hidden,
 * scene-persistent instance polls ModLoc.IsRussian in Update, and when the value flips,
 * ReapplyAllTracked rewrites every live tracked component from its stored Russian original.
 * Originals and Tracked are static and shared by both paths, and _isReapplying marks the rewrite
 * so the setter hook ignores the host's own writes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UI = UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Глобальный слой локализации мода.
    ///
    /// Глобально патчит запись текста на Unity UI Text и TMP_Text, запоминает русские
    /// оригиналы строк и, если выбран английский, подменяет их переводом. При смене языка
    /// заново применяет нужный вариант ко всем отслеживаемым объектам.
    /// </summary>
    internal sealed class ModLocalizationHost : MonoBehaviour
    {
        private static ModLocalizationHost _instance;
        private static PropertyInfo _tmpTextProp;
        /// <summary>
        /// Set only while ReapplyAllTracked runs. Without it, the host's English writes would come
        /// back through OnTextSet as non-Cyrillic text and erase the stored originals.
        /// </summary>
        private static bool _isReapplying;

        private bool _lastIsRussian = true;
        private float _nextCheckTime;

        /// <summary>
        /// Запоминает русский оригинал для каждого объекта (строго по ссылке через
        /// ConditionalWeakTable) и, если ставится русский текст, пока выбран английский —
        /// подменяет на перевод до записи в компонент.
        /// </summary>
        public static void OnTextSet(UnityEngine.Object target, ref string value)
        {
            // The null check also rejects destroyed Unity objects, through Unity's overloaded
            // equality.
            if (_isReapplying || target == null)
            {
                return;
            }

            // Clearing a component's text forgets its original. Its Tracked entry stays until
            // ReapplyAllTracked finds no original and prunes it.
            if (string.IsNullOrEmpty(value))
            {
                Originals.Remove(target);
                return;
            }

            // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key.
            // A weak reference goes into Tracked only when the component had no stored original,
            // so repeated Russian writes to the same component don't grow the list.
            string RememberOriginal(string newValue)
            {
                bool had = Originals.TryGetValue(target, out string old);
                Originals.Remove(target);
                Originals.Add(target, newValue);
                if (!had)
                {
                    Tracked.Add(new WeakReference<UnityEngine.Object>(target));
                }
                return old;
            }

            // The original is stored even in Russian mode, so a later switch to English has a
            // source to translate.
            if (ModLoc.HasCyrillic(value))
            {
                RememberOriginal(value);
                if (!ModLoc.IsRussian)
                {
                    value = ModLoc.Translate(value);
                }
            }
            else
            {
                // Any non-Cyrillic text ends tracking for that component, so a later language
                // switch leaves it alone.
                if (Originals.TryGetValue(target, out _))
                {
                    Originals.Remove(target);
                }
            }
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextCheckTime)
            {
                return;
            }

            // Polls at most every 0.3 s of unscaled time, so detection still runs when the game's
            // time scale is zero.
            _nextCheckTime = Time.unscaledTime + 0.3f;
            bool ru = ModLoc.IsRussian;
            if (ru == _lastIsRussian)
            {
                return;
            }

            _lastIsRussian = ru;
            ReapplyAllTracked(ru);
        }

        /// <summary>
        /// Keys are held weakly: an entry doesn't keep its component alive, and it goes away once
        /// the component is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<UnityEngine.Object, string> Originals =
            new ConditionalWeakTable<UnityEngine.Object, string>();

        /// <summary>
        /// Weak references to every component that has gained an original, which is the list a
        /// language switch walks.
        /// </summary>
        private static readonly List<WeakReference<UnityEngine.Object>> Tracked =
            new List<WeakReference<UnityEngine.Object>>(256);

        private static void ReapplyAllTracked(bool toRussian)
        {
            _isReapplying = true;
            try
            {
                // Walks backward so RemoveAt doesn't skip the following entry. Collected or
                // destroyed components, and components with no stored original, are dropped here.
                for (int i = Tracked.Count - 1; i >= 0; i--)
                {
                    if (!Tracked[i].TryGetTarget(out var obj) || obj == null)
                    {
                        Tracked.RemoveAt(i);
                        continue;
                    }

                    if (!Originals.TryGetValue(obj, out string original) || string.IsNullOrEmpty(original))
                    {
                        Tracked.RemoveAt(i);
                        continue;
                    }

                    string desired = toRussian ? original : ModLoc.Translate(original);

                    if (obj is UI.Text ui)
                    {
                        ui.text = desired;
                        continue;
                    }

                    // The TMP_Text text property is looked up by name on first need and cached
                    // once found. If TMPro isn't loaded it stays null, and the null-conditional
                    // call skips non-UI.Text objects.
                    if (_tmpTextProp == null)
                    {
                        Type tmpType = AccessTools.TypeByName("TMPro.TMP_Text");
                        if (tmpType != null)
                        {
                            _tmpTextProp = AccessTools.Property(tmpType, "text");
                        }
                    }

                    try
                    {
                        _tmpTextProp?.SetValue(obj, desired, null);
                    }
                    catch
                    {
                        // компонент мог быть уничтожен — пропустим
                    }
                }
            }
            finally
            {
                _isReapplying = false;
            }
        }

        public static void EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
            {
                return;
            }

            // The object is hidden, never saved and kept across scene loads, so one host serves
            // the whole session. Seeding _lastIsRussian keeps the first Update from rewriting
            // everything.
            var go = new GameObject("BoplOverdrive_LocalizationHost");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<ModLocalizationHost>();
            _instance._lastIsRussian = ModLoc.IsRussian;
        }
    }
}
