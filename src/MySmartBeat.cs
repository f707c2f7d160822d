/*
 * Two static helpers send identifying data to the SmartBeat SDK: one sets the user ID from the
 * customer ID, the other attaches build, revision and asset-revision values as extra data; both
 * swallow any exception and only log "Error".
 */
using UnityEngine;

public class MySmartBeat : MonoBehaviour
{
    public static void SetupUserInfo()
    {
        try
        {
            Debug.Log("Called MySmartBeat.SetupUserInfo -- ");
            Debug.Log(SRPG.GlobalVars.CustomerID);
            SmartBeat.SmartBeat.setUserId(SRPG.GlobalVars.CustomerID);
        }
        catch
        {
            Debug.Log("Error");
        }
    }

    public static void SetupBuildInfo()
    {
        // Each name is both the Resources text asset loaded and its extra-data key; a missing
        // asset is skipped.
        string[] assets = new string[] { "build", "revision" };
        try
        {
            foreach (string asset in assets)
            {
                TextAsset txt = Resources.Load<TextAsset>(asset);
                if (txt != null)
                {
                    SmartBeat.SmartBeat.addExtraData(asset, txt.text);
                }
            }

            int revision = AssetManager.AssetRevision;
            // A zero or negative revision adds no "asset" entry.
            if (revision > 0)
            {
                SmartBeat.SmartBeat.addExtraData("asset", revision.ToString());
            }
        }
        catch
        {
            Debug.Log("Error");
        }
    }
}
