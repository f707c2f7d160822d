// Stand-in for the game's quest asset bundle: the battle screen's templates and prefabs, and the bad-status effects loaded from it.
using System.Collections;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// QuestAssets holds the battle screen's templates and prefabs as plain fields.
	/// BadStatusEffects.LoadEffects only stores the given assets in LoadedFrom and ends at once,
	/// loading nothing, and UnloadEffects sets LoadedFrom back to null.
	/// </summary>
	public class QuestAssets : MonoBehaviour
	{
		public GameObject UI;
		public SkillTargetWindow Prefab_SkillTargetWindow;
		public BattleSceneSettings BattleScene;
		public GameObject RenkeiAura;
		public GameObject RenkeiAssist;
		public GameObject RenkeiCharge;
		public GameObject RenkeiHit;
		public DamagePopup DamagePopup;
		public DamagePopup HealPopup;
		public DamagePopup MpHealPopup;
		public GameObject GuardPopup;
		public GameObject AbsorbPopup;
		public GameObject CriticalPopup;
		public GameObject BackstabPopup;
		public GameObject MissPopup;
		public GameObject PerfectAvoidPopup;
		public GameObject WeakPopup;
		public GameObject ResistPopup;
		public GameObject ParamChangeEffect;
		public GameObject ConditionChangeEffect;
		public GameObject SummonEffect;
		public GameObject JumpSpotEffect;
		public GameObject AutoHealEffect;
		public GameObject DrainHpEffectTemplate;
		public GameObject DrainMpEffectTemplate;
		public SkillNamePlate SkillNamePlate;
		public GameObject GridBlocked;
		public GemParticle GemDrainEffect_Front;
		public GemParticle GemDrainEffect_Side;
		public GemParticle GemDrainEffect_Back;
		public GameObject GemDrainHitEffect;
		public DropItemEffect DropItemEffect;
		public DropGoldEffect DropGoldEffect;
		public TreasureBox TreasureBox;
		public GameObject GemEffect;
		public UnitCursor UnitCursor;
		public GameObject TargetMarker;
		public DirectionArrow DirectionArrow;
		public UnitGauge PlayerHPGauge;
		public UnitGauge EnemyHPGauge;
	}

	public static class BadStatusEffects
	{
		/// <summary>
		/// The assets the effects were loaded from; null while none are loaded.
		/// </summary>
		public static QuestAssets LoadedFrom;

		public static IEnumerator LoadEffects(QuestAssets assets)
		{
			LoadedFrom = assets;
			yield break;
		}

		public static void UnloadEffects()
		{
			LoadedFrom = null;
		}
	}
}
