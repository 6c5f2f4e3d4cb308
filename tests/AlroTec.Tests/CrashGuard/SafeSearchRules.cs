/*
 * Checks that SafeSearch finds components both in the loaded scene and in the DontDestroyOnLoad
 * scene. Inactive and DontSave objects are left out except in the include-all search. A destroyed
 * cached hit is dropped at once, and slow-search results are held until a scene loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AlroTec.Tests.CrashGuard
{
    /// <summary>
    /// An empty component that serves only as the type the searches look for.
    /// </summary>
    public class SearchProbe : MonoBehaviour { }

    [Collection("Engine")]
    public class SafeSearchRules
    {
        [Fact]
        public void J11_Search_covers_the_persistent_scene_and_skips_hidden_objects()
        {
            SceneManager.LoadNow("SearchTest", LoadSceneMode.Single);
            var keeper = new GameObject("Persistent");
            Object.DontDestroyOnLoad(keeper);
            // Set by reflection on a static property, so the search treats the keeper's scene as
            // the persistent one.
            typeof(SafePlayerCameraSearch).GetProperty("PersistentScene").SetValue(null, keeper.scene);
            // Clears cached results left by earlier tests.
            SafeSearch.Reset();

            SearchProbe persistent = keeper.AddComponent<SearchProbe>();
            SearchProbe active = new GameObject("Active").AddComponent<SearchProbe>();
            var hidden = new GameObject("Inactive"); hidden.AddComponent<SearchProbe>(); hidden.SetActive(false);
            var unsaved = new GameObject("Unsaved") { hideFlags = HideFlags.DontSave }; unsaved.AddComponent<SearchProbe>();
            try
            {
                SearchProbe[] found = SafeSearch.FindObjectsOfType<SearchProbe>();
                // The inactive and DontSave probes are left out, and persistent comes first.
                Assert.Equal(new[] { persistent, active }, found);
                // Passing true counts all four probes, hidden ones included.
                Assert.Equal(4, SafeSearch.FindObjectsOfTypeAll<SearchProbe>(true).Length);
                Assert.Same(persistent, SafeSearch.FindObjectOfType<SearchProbe>());

                // A cached hit that was destroyed forces a rescan at once.
                Object.DestroyImmediate(keeper);
                Assert.Same(active, SafeSearch.FindObjectOfType<SearchProbe>());

                // The slow cache keeps its array until it expires or a scene loads.
                Assert.Single(SafeSearch.FindObjectsOfTypeSlow<SearchProbe>());
                new GameObject("Late").AddComponent<SearchProbe>();
                Assert.Single(SafeSearch.FindObjectsOfTypeSlow<SearchProbe>());
                SceneManager.LoadNow("SearchTest2", LoadSceneMode.Additive);
                // The additive load ends the slow cache, so the Late probe is now counted.
                Assert.Equal(2, SafeSearch.FindObjectsOfTypeSlow<SearchProbe>().Length);
            }
            finally { SafeSearch.Reset(); }
        }
    }
}
