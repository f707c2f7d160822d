// Stand-in for the game's asset manager: the asset revision the build was given.
public class AssetManager
{
	public static int AssetRevision;
}
