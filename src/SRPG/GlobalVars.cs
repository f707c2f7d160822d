namespace SRPG
{
	/// <summary>The game's values shared between screens.</summary>
	public static class GlobalVars
	{
		public static string CustomerID;
	}
}
