/*
 * Declares the battle screen's shared state, which its other partial parts read and change.
 * BattleCore is created with the object, so Awake can subscribe to its UnitsBuilt event. The
 * marker template and list arrays each hold one slot per UnitMarkerTypes value up to MAX. The
 * current state installs its input handlers in the mOn* fields. Camera fields hold both the
 * current values and the goals that UpdateCamera moves them toward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GR;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// The battle screen's own fields, properties and life cycle that its other parts read and call.
	/// </summary>
	public partial class SceneBattle : Scene
	{
		/// <summary>
		/// These are the handler types the states assign to the mOn* input fields below.
		/// </summary>
		public delegate void GridClickEvent(Grid grid);
		public delegate void UnitClickEvent(TacticsUnitController controller);
		public delegate void ScreenClickEvent(Vector2 screenPosition);
		public delegate void StateTransitionRequest(StateTransitionTypes req);

		/// <summary>
		/// The setter is private: Awake sets it, and OnDestroy clears it only while it still refers
		/// to this screen.
		/// </summary>
		public static SceneBattle Instance { get; private set; }

		/// <summary>Squared horizontal distance at which the camera counts as centred on a unit.</summary>
		public static float RenkeiSceneBrightness = 0.25f;

		/// <summary>
		/// This is assigned at construction rather than in Awake, because Awake subscribes to it
		/// straight away.
		/// </summary>
		private BattleCore mBattle = new BattleCore();
		public BattleCore Battle { get { return mBattle; } }

		private bool mStartCalled;
		private int mStartPlayerLevel;
		/// <summary>
		/// It stays null until a quest is set. State_QuestStartV2 waits while it is null, and
		/// IsPlayingArenaQuest reports false.
		/// </summary>
		private QuestParam mCurrentQuest;
		private bool mIsFirstPlay;
		private bool mIsFirstWin;
		private bool mRevertQuestNewIfRetire;
		private QuestStates mStartQuestState;
		private int mFirstContact;
		/// <summary>
		/// It is copied from the config in StartQuest.
		/// </summary>
		private bool mIsAutoRetry;
		private GameObject mNavigation;
		private FlowNode_TutorialTrigger[] mTutorialTriggers;
		private EventScript mEventScript;
		private EventScript.Sequence mEventSequence;

		// Map and units.
		private GridMap<float> mHeightMap;
		private bool mMapReady;
		private TacticsSceneRoot mTacticsSceneRoot;
		private TacticsCameraController mCameraController;
		/// <summary>
		/// CreateUnitControllers clears both lists and refills them with one controller for each
		/// living unit that has entered. State_QuestStartV2 builds them only while this list is
		/// empty.
		/// </summary>
		private List<TacticsUnitController> mTacticsUnits = new List<TacticsUnitController>();
		private List<TacticsUnitController> mUnitsInBattle = new List<TacticsUnitController>();
		private TacticsUnitController mFocusedUnit;
		private Unit mSelectedTarget;
		private int mCurrentUnitStartX;
		private int mCurrentUnitStartY;
		private bool mAutoActivateGimmick = true;
		private int mNumHotTargets;
		private EUnitDirection mSkillDirectionByKouka;
		private List<TreasureSpawnInfo> mDroppedTreasures = new List<TreasureSpawnInfo>();
		private List<KeyValuePair<Unit, GameObject>> mJumpSpotEffects = new List<KeyValuePair<Unit, GameObject>>();
		private Dictionary<SkillParam, GameObject> mShieldEffects = new Dictionary<SkillParam, GameObject>();
		private bool mLoadingShieldEffects;
		private MoveInput mMoveInput;
		public bool EnableRequiredAssetsPreloading;
		/// <summary>
		/// SaveResult adds this to the player's gold, whatever the quest result.
		/// </summary>
		public int GoldCount { get; private set; }
		public int TreasureCount { get; private set; }
		public bool IsLoaded { get; private set; }

		// UI.
		private FlowNode_BattleUI mBattleUI;
		private FlowNode_BattleUI_MultiPlay mBattleUI_MultiPlay;
		private TouchController mTouchController;
		private SkillTargetWindow mSkillTargetWindow;
		private SkillNamePlate mSkillNamePlate;
		private BattleTargetWindow mSplashScreen;
		private FlowNode_BattleUI_MultiPlay mCloseBattleUIWindow;
		private Canvas mCanvas;
		private Canvas mMenuMask;
		private BattleSceneSettings mBattleSceneRoot;
		private BattleSceneSettings mDefaultBattleScene;
		private List<BattleSceneSettings> mBattleScenes = new List<BattleSceneSettings>();
		private float mLoadProgress_UI;
		private float mLoadProgress_Scene;
		private float mLoadProgress_Animation;
		private bool mUISignal;
		private bool mIsWaitingForBattleSignal;
		public bool UIParam_TargetValid;
		public AbilityData UIParam_CurrentAbility;
		private bool isScreenMirroring;

		// Input handlers the current state sets.
		private GridClickEvent mOnGridClick;
		private UnitClickEvent mOnUnitClick;
		private UnitClickEvent mOnUnitFocus;
		private ScreenClickEvent mOnScreenClick;
		/// <summary>
		/// RequestStateChange calls this handler when it is set.
		/// </summary>
		private StateTransitionRequest mOnRequestStateChange;

		// Templates from the quest assets.
		private GameObject mRenkeiAuraEffect;
		private GameObject mRenkeiAssistEffect;
		private GameObject mRenkeiChargeEffect;
		private GameObject mRenkeiHitEffect;
		private DamagePopup mDamageTemplate;
		private DamagePopup mHpHealTemplate;
		private DamagePopup mMpHealTemplate;
		private GameObject mGuardPopup;
		private GameObject mAbsorbPopup;
		private GameObject mCriticalPopup;
		private GameObject mBackstabPopup;
		private GameObject mMissPopup;
		private GameObject mPerfectAvoidPopup;
		private GameObject mWeakPopup;
		private GameObject mResistPopup;
		private GameObject mParamChangeEffectTemplate;
		private GameObject mConditionChangeEffectTemplate;
		private GameObject mSummonUnitEffect;
		private GameObject mJumpSpotEffectTemplate;
		private GameObject mAutoHealEffectTemplate;
		private GameObject mDrainHpEffectTemplate;
		private GameObject mDrainMpEffectTemplate;
		private GameObject mBlockedGridMarker;
		private bool mDisplayBlockedGridMarker;
		private GemParticle[] mGemDrainEffect_Front = new GemParticle[3];
		private GemParticle[] mGemDrainEffect_Side = new GemParticle[3];
		private GemParticle[] mGemDrainEffect_Back = new GemParticle[3];
		private GameObject mGemDrainHitEffect;
		private DropItemEffect mTreasureDropTemplate;
		private DropGoldEffect mTreasureGoldTemplate;
		private TreasureBox mTreasureBoxTemplate;
		private GameObject mMapAddGemEffectTemplate;
		private GameObject mUnitOwnerIndex;
		public UnitCursor UnitCursor;
		public GameObject TargetMarkerTemplate;
		public DirectionArrow DirectionArrowTemplate;
		public UnitGauge GaugeOverlayTemplate;
		public UnitGauge EnemyGaugeOverlayTemplate;
		/// <summary>
		/// Both arrays have one slot per marker type. The lists themselves are created in Awake.
		/// </summary>
		private GameObject[] mUnitMarkerTemplates = new GameObject[(int)UnitMarkerTypes.MAX];
		private List<GameObject>[] mUnitMarkers = new List<GameObject>[(int)UnitMarkerTypes.MAX];

		// Popups and gauges laid out over the screen.
		private List<KeyValuePair<PupupData, GameObject>> mPopups = new List<KeyValuePair<PupupData, GameObject>>();
		private Dictionary<RectTransform, Vector3> mPopupPositionCache = new Dictionary<RectTransform, Vector3>();
		private List<RectTransform> mLayoutGauges = new List<RectTransform>();
		private Dictionary<RectTransform, Vector2> mGaugePositionCache = new Dictionary<RectTransform, Vector2>();
		private float mGaugeCollisionRadius = 40f;
		private float mGaugeYAspectRatio = 0.5f;

		// Camera.
		private Vector3 mCameraTarget;
		/// <summary>
		/// This is only meaningful while mDesiredCameraTargetSet is true.
		/// </summary>
		private Vector3 mDesiredCameraTarget;
		private bool mDesiredCameraTargetSet;
		/// <summary>
		/// It starts at 0, which puts the camera on the target until a distance is asked for
		/// through InterpCameraDistance.
		/// </summary>
		private float mCameraDistance;
		private float mDesiredCameraDistance;
		/// <summary>
		/// It supplies the camera's rotation; when it is null, UpdateCamera uses a 45° downward
		/// pitch.
		/// </summary>
		private Transform mCameraOffset;
		/// <summary>
		/// It is on by default; when it is off, Update skips UpdateCamera entirely.
		/// </summary>
		private bool mUpdateCameraPosition = true;
		private bool mAllowCameraRotation;
		private bool mAllowCameraTranslation;
	}
}
