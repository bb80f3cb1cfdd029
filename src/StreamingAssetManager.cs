/*
 * Reference-counts asset bundles loaded from the streaming assets folder so several holders can
 * share one loaded bundle. CheckoutAssetBundle loads a bundle on its first request for a path and
 * records each distinct holder of that path. RemoveAssetBundleCheckout drops a holder and unloads
 * the bundle once its holder list is empty. A shared bundle is loaded on checkout and unloaded
 * only when no path has holders left. The two dictionaries are kept in step, so a path is in both
 * or in neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class StreamingAssetManager : MonoBehaviour
{
    public static readonly string[] VALID_ASSET_BUNDLE_NAMES = new string[] { "louie", "sharedbolt", "bird", "tutorialVids", "pirate" };

    private const string SHARED_BUNDLE_PATH = "BoltProjectAssets/sharedbolt";

    /// <summary>
    /// Cached on first access to Instance; FindObjectOfType runs again only while the cache is
    /// null.
    /// </summary>
    private static StreamingAssetManager _instance;

    public static StreamingAssetManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<StreamingAssetManager>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Both dictionaries are keyed by the same path relative to the streaming assets folder.
    /// </summary>
    private Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();
    private Dictionary<string, List<IAssetBundleCheckOut>> checkOuts = new Dictionary<string, List<IAssetBundleCheckOut>>();

    /// <summary>
    /// Tracks loadedBundles.Count: raised on each successful load and lowered on each unload.
    /// </summary>
    public int loadedBundlesCount;

    private AssetBundle sharedBundle;

    public AssetBundle CheckoutAssetBundle(string path, IAssetBundleCheckOut checkOut)
    {
        // Checked on every checkout, including ones that return an already loaded bundle, because
        // the shared bundle is released whenever the last holder of any path lets go.
        if (sharedBundle == null)
        {
            sharedBundle = AssetBundle.LoadFromFile(Path.Combine(Application.streamingAssetsPath, SHARED_BUNDLE_PATH));
        }

        if (loadedBundles.ContainsKey(path))
        {
            // A holder that checks out the same path twice is stored once, so a single removal
            // releases it.
            if (!checkOuts[path].Contains(checkOut))
            {
                checkOuts[path].Add(checkOut);
            }
            return loadedBundles[path];
        }
        else
        {
            AssetBundle newBundle = AssetBundle.LoadFromFile(Path.Combine(Application.streamingAssetsPath, path));
            // On a failed load nothing is recorded, so the caller gets null and has no checkout to
            // release.
            if (newBundle == null)
            {
                Debug.LogError("Failed to load AssetBundle!");
                return null;
            }
            loadedBundlesCount++;
            loadedBundles.Add(path, newBundle);
            checkOuts.Add(path, new List<IAssetBundleCheckOut>() { checkOut });
            return newBundle;
        }
    }

    public void RemoveAssetBundleCheckout(string path, IAssetBundleCheckOut checkOut)
    {
        if (checkOuts.ContainsKey(path))
        {
            checkOuts[path].Remove(checkOut);
            if (checkOuts[path].Count == 0)
            {
                // Unload(true) also destroys objects loaded from the bundle, so a holder should
                // release only after it stops using them.
                loadedBundles[path].Unload(true);
                loadedBundlesCount--;
                loadedBundles.Remove(path);
                checkOuts.Remove(path);
            }
        }

        // Runs after every removal, so the shared bundle goes as soon as the last path's holder
        // list empties.
        if (checkOuts.Count == 0 && sharedBundle != null)
        {
            sharedBundle.Unload(true);
            sharedBundle = null;
        }
    }

    public void RemoveAssetBundleCheckout(AssetBundle bundle, IAssetBundleCheckOut checkOut)
    {
        if(bundle == null)
        {
            Debug.LogError("Unable to Unload Bundle");
        }
        string path = string.Empty;
        // Reverse lookup by linear scan over the loaded bundles.
        foreach(string key in loadedBundles.Keys)
        {
            if(loadedBundles[key] == bundle)
            {
                path = key;
                break;
            }
        }

        if (path == string.Empty)
        {
            Debug.LogError("Unable to Unload Bundle");
        }

        RemoveAssetBundleCheckout(path, checkOut);
    }

    public string GetBoltProjectAssetBundlePath()
    {

        // Returns an empty string for non-project setups and for any unlisted key; for example key
        // "Maxwell" gives "BoltProjectAssets/bird".
        if (!ProjectDefaults.Instance.BoltProject)
        {
            return string.Empty;
        }

        switch (ProjectDefaults.Instance.defaults.BoltKey)
        {
            case "Louie_p1":
                return "BoltProjectAssets/louie";
            case "Maxwell":
                return "BoltProjectAssets/bird";
            case "Cogbrow":
                return "BoltProjectAssets/pirate";

        }
        return string.Empty;
    }

}
