// Stand-in for the game's sound player: keeps which music plays and which sound effect played last (nothing is heard).
using GR;

namespace SRPG
{
	public class MySound : MonoSingleton<MySound>
	{
		/// <summary>The music playing; null when none.</summary>
		public string CurrentBGM;
		public string LastSE;

		protected override void Initialize()
		{
		}

		protected override void Release()
		{
		}

		/// <summary>Plays the named music, or stops the music when the name is empty.</summary>
		public void PlayBGM(string name, string cueSheet)
		{
			CurrentBGM = string.IsNullOrEmpty(name) ? null : name;
		}

		public void PlaySEOneShot(string name, float delay = 0f)
		{
			LastSE = name;
		}
	}
}
