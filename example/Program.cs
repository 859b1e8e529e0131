// Does the mod loader's part: adds the plug-in to a new GameObject, and the engine runs its Awake.
using UnityEngine;

new GameObject("NightmareClan").AddComponent<NightmareClan.Plugin.Plugin>();
