/*
 * Plugin entry point that lives for the whole session. Awake creates the settings, points the
 * shelf code's log and removal hooks here, installs the shop patch and forwards appearance changes
 * to the shelves. Start checks once for other shop mods. Update polls the panel key and ticks the
 * sync, shelf and performance code every frame. The panel object is built on the first toggle and
 * afterwards only shown or hidden.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ExtraShopItems
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class ShopItemsPlugin : BaseUnityPlugin
    {
        public const string Guid = "Sytelin.ExtraShopItems";
        public const string Name = "EXTRA SHOP ITEMS";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static Settings Options;
        internal static ShopItemsPlugin Self;

        private GameObject _panelObject;
        private SettingsPanel _panel;
        private bool _errorLogged;

        private void Awake()
        {
            // Detaching from any parent first lets DontDestroyOnLoad take effect, because it
            // applies only to root objects.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(gameObject);
            Self = this;
            Log = Logger;

            Options = new Settings(Config);

            // The shelf code logs through these hooks.
            ShelfEnv.Log = s => Log.LogInfo(s);
            ShelfEnv.Warn = s => Log.LogWarning(s);
            ShelfEnv.Removed = ShelfYard.Forget;

            // Read once here and then kept in step by the change handler on the next line.
            ShelfPerf.On = Options.PerfLog.Value;
            Options.PerfLog.SettingChanged += (s, e) => ShelfPerf.On = Options.PerfLog.Value;

            ShopPatch.Install();
            Options.LookChanged += () => ShopShelves.LookChanged();

            Log.LogInfo(Name + " " + Version + " loaded. Panel key: " + Options.PanelKey.Value + ".");
        }

        private void Start()
        {
            // Every mod has finished its own Awake by now (mod Awakes run before the first Start),
            // so another shop mod is already known.
            try
            {
                OtherShopMods.Check();
                if (OtherShopMods.FoundOther != null)
                    Notice.Show(OtherShopMods.Advice);
            }
            catch { }
        }

        private void Update()
        {
            try
            {
                if (!SettingsPanel.Rebinding && InputCompat.Pressed(Options.PanelKey.Value)) TogglePanel();

                ShelfSync.Tick();
                ShopShelves.Tick();
                ShelfPerf.Tick();
            }
            catch (Exception e)
            {
                // Only the first exception is logged, so a failure that repeats every frame writes
                // a single warning; the ticks after the one that threw are skipped for that frame.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log.LogWarning("EXTRA SHOP ITEMS: update skipped after an error: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        internal void TogglePanel()
        {
            if (_panelObject == null)
            {
                _panelObject = new GameObject("ExtraShopItems Panel");
                _panelObject.hideFlags = HideFlags.HideAndDontSave;
                _panelObject.transform.SetParent(transform, false);
                // The object is created inactive so the component exists before its first enable;
                // Opened always follows SetActive(true), and Closing always comes before
                // SetActive(false).
                _panelObject.SetActive(false);
                _panel = _panelObject.AddComponent<SettingsPanel>();
            }
            if (!_panelObject.activeSelf)
            {
                _panelObject.SetActive(true);
                _panel.Opened();
            }
            else
            {
                _panel.Closing();
                _panelObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (Self == this) Self = null;
            ShopPatch.Uninstall();
        }
    }
}
