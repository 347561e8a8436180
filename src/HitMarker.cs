/*
 * Shows hit and kill markers with sounds in the game: a timed tick decides when a marker is due,
 * and a per-frame draw handler animates it. The tick sets HitMarkerFrame or KillMarkerFrame to 1
 * and may play a random sound. The draw handler then shows one PNG frame per callback and counts
 * the frame up until it falls back to 0. With Compatibility Mode on, the tick compares game stat
 * counters against the previous tick's values; with it off, it scans every ped for damage the
 * player dealt and keeps wounded peds in HitPeds until they die. Textures, sounds and stat
 * baselines are loaded in the constructor and released when the app domain unloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using GTA;
using GTA.Native;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DrawingIm = System.Drawing.Image;

/// <summary>
/// Script subclass whose tick and draw handlers share all state through instance fields; only
/// BaseAddress is static.
/// </summary>
public class HitMarker : Script
{
	// Custom structs and such
	public class NAudioSFX
	{
		/// <summary>
		/// One chain per WAV file: the reader feeds WaveChannel32, which DirectSoundOut plays, and
		/// the reader keeps the file open until Dispose.
		/// </summary>
		public WaveFileReader Stream;
		public WaveChannel32 Channel;
		public DirectSoundOut Player;

		/// <summary>
		/// Opens the file at once, so a missing or malformed WAV throws here and stops the loading
		/// loop that called it.
		/// </summary>
		public NAudioSFX(string filepath)
		{
			Stream = new WaveFileReader(filepath);
			Channel = new WaveChannel32(Stream);
			Player = new DirectSoundOut();
		}

		public void Play()
		{
			// Rewinds on every call, so a sound that already played, or is still playing, restarts
			// from zero instead of resuming where it stopped.
			Stream.CurrentTime = TimeSpan.FromSeconds(0);
			Channel.Volume = 1.0f; 
			// Init runs on every Play, binding the same channel to the same output again before
			// starting it.
			Player.Init(Channel);
			Player.Play();
		}
		
		/// <summary>
		/// Disposes output, channel and reader in that order, so playback stops before its stream goes.
		/// </summary>
		public void Dispose()
		{
			Player.Dispose();
			Channel.Dispose();
			Stream.Dispose();
		}
	}
	
	// Vars
	public static int BaseAddress;
	
	/// <summary>
	/// Filters read from the INI in the constructor: a hit or kill by melee or fire is marked only
	/// when its flag is true. The stat-based path reads only KillMarkMelee.
	/// </summary>
	public bool HitMarkMelee;
	public bool HitMarkFire;
	public bool KillMarkMelee;
	public bool KillMarkFire;
	
	/// <summary>
	/// SkipLag starts true and is cleared after the first draw callback that has a kill aura;
	/// CompatibilityMode picks which detection path the tick takes.
	/// </summary>
	public bool SkipLag;
	public bool CompatibilityMode;

	/// <summary>
	/// Animation cursors shared by tick and draw: 0 means idle and n means texture n-1 is drawn
	/// next; the tick sets 1 and the draw handler counts up.
	/// </summary>
	public int HitMarkerFrame;
	public int KillMarkerFrame;
	/// <summary>
	/// Stride used to grow the kill aura over the kill animation; see the scale computed in
	/// HitMarker_Gfx.
	/// </summary>
	public int KillMarkerFrameSize;
	
	public Random rand;
	/// <summary>
	/// Peds the player hurt while kill marking was on and that were still alive, so a later tick
	/// can raise the kill marker once their health drops to -50 or below; only the
	/// non-compatibility path uses it.
	/// </summary>
	public List<Ped> HitPeds;

	/// <summary>
	/// Size in pixels of the first PNG in each folder; every frame is drawn at that size.
	/// VPDimension is the game resolution read once at construction, so later resolution changes
	/// are not seen.
	/// </summary>
	public Vector2 HitMarkerDimension;
	public Vector2 KillMarkerDimension;
	public Vector2 VPDimension;

	public List<Texture> HitMarkerTextures;
	public List<Texture> KillMarkerTextures;
	public Texture KillAuraTexture;
	
	/// <summary>
	/// One sound is picked at random per hit; the headshot list is used when a headshot is detected
	/// and the list isn't empty.
	/// </summary>
	public List<NAudioSFX> NormalHitSounds;
	public List<NAudioSFX> HeadshotHitSounds;
	
	/// <summary>
	/// Counter values from the previous tick; the stat path compares fresh reads against these and
	/// then overwrites them.
	/// </summary>
	public int HurtPedsCount;
	public int BulletsLanded;
	public int Kills;
	public int KillsByHeadshot;
	public int KillsByMelee;
	
	/// <summary>
	/// IDs passed to GET_INT_STAT; only STAT_BULLETS_HIT, STAT_KILLS_BY_HEADSHOTS, STAT_MELEE_KILLS
	/// and the 44 STAT_KILLS_WITH entries from 375 to 418 are read here.
	/// </summary>
	private enum gtaStats {
		STAT_MISSIONS_PASSED = 253,
		STAT_MISSIONS_FAILED = 254,
		STAT_MISSIONS_ATTEMPTED = 255,
		STAT_REPLAYS_USED = 256,
		STAT_PEOPLE_KILLED = 257,
		STAT_NUMBER_OF_TAXI_FARES_COMPLETED = 258,
		STAT_TIMES_CHEATED = 259,
		STAT_DAYS_PASSED = 260,
		STAT_TIMES_DIED = 261,
		STAT_PEOPLE_RUN_DOWN = 262,
		STAT_FLIPS_DONE_IN_A_VEHICLE = 264,
		STAT_MOST_VEHICLE_AIR_SPINS = 265,
		STAT_AIR_LAUNCHES = 266,
		STAT_HELICOPTER_TOURS_TAKEN = 267,
		STAT_TAXIS_HAILED = 268,
		STAT_STUNT_JUMPS_FOUND = 269,
		STAT_STUNT_JUMPS_COMPLETED = 270,
		STAT_KILLS_SINCE_LAST_SAVE = 271,
		STAT_FIRES_STARTED = 272,
		STAT_CRIMINALS_KILLED = 273,
		STAT_CARS_STOLEN = 274,
		STAT_BIKES_STOLEN = 275,
		STAT_BOATS_STOLEN = 276,
		STAT_HELICOPTERS_STOLEN = 277,
		STAT_STARS_ATTAINED = 278,
		STAT_STARS_EVADED = 279,
		STAT_VEHICLES_EXPORTED = 280,
		STAT_NUMBER_OF_BRIDGES_FLOWN_UNDER = 281,
		STAT_PAY_N_SPRAY_VISITS = 282,
		STAT_TIMES_GOT_DRUNK = 283,
		STAT_DRUG_PACKAGES_DELIVERED = 284,
		STAT_CARS_SOLD_TO_STEVIE = 285,
		STAT_RANDOM_CHARACTERS_MET = 286,
		STAT_BULLETS_FIRED = 287,
		STAT_BULLETS_HIT = 288,
		STAT_KILLS_BY_HEADSHOTS = 289,
		STAT_MELEE_KILLS = 290,
		STAT_ARMED_KILLS = 291,
		STAT_SUCCESSFUL_COUNTERS = 292,
		STAT_NUMBER_OF_EXPLOSIONS = 293,
		STAT_CARS_EXPLODED = 294,
		STAT_BIKES_EXPLODED = 295,
		STAT_BOATS_EXPLODED = 296,
		STAT_HELICOPTERS_EXPLODED = 297,
		STAT_TIRES_POPPED_BY_GUNSHOT = 298,
		STAT_WEAPONS_PICKED_UP = 299,
		STAT_TEXTS_RECEIVED = 300,
		STAT_CALLS_MADE_FROM_PHONE = 301,
		STAT_CALLS_RECEIVED_ON_PHONE = 302,
		STAT_PROSTITUTE_VISITS = 303,
		STAT_TRAMPS_GIVEN_MONEY_TO = 304,
		STAT_EMAILS_SENT = 305,
		STAT_MEALS_EATEN = 306,
		STAT_HOTDOGS_EATEN = 307,
		STAT_BURGERS_EATEN = 308,
		STAT_NUTS_EATEN = 309,
		STAT_BINOCULARS_USED = 310,
		STAT_PLAYER_DIED_BY_MELEE = 311,
		STAT_PLAYER_SHOT_TO_DEATH = 312,
		STAT_PLAYER_WAS_BLOWN_UP = 313,
		STAT_PLAYER_WAS_ROADKILL = 314,
		STAT_SCORED_WITH_GIRL = 315,
		STAT_POOL_WINS = 316,
		STAT_POOL_DEFEATS = 317,
		STAT_POOL_CLEARANCES_FROM_BREAK = 318,
		STAT_DARTS_WINS = 319,
		STAT_DARTS_DEFEATS = 320,
		STAT_DARTS_180S_HIT = 321,
		STAT_DARTS_BULLSEYE = 322,
		STAT_DARTS_SHORTEST_CHECK_OUT = 323,
		STAT_BOWLING_HIGH_SCORE = 324,
		STAT_BOWLING_WINS = 325,
		STAT_BOWLING_DRAWS = 326,
		STAT_BOWLING_DEFEATS = 327,
		STAT_BOWLING_SPARES = 328,
		STAT_BOWLING_PERFECTS = 329,
		STAT_BOWLING_STRIKES = 330,
		STAT_NUMBER_OF_RACES_LOST = 331,
		STAT_NUMBER_OF_RACES_WON = 332,
		STAT_SOUTH_BROKER_WINS = 333,
		STAT_SOUTH_BROKER_RACES = 334,
		STAT_AIRPORT_RUN_WINS = 335,
		STAT_AIRPORT_RUN_RACES = 336,
		STAT_DUKES_BOULEVARD_WINS = 337,
		STAT_DUKES_BOULEVARD_RACES = 338,
		STAT_SOUTH_ALGONQUIN_WINS = 339,
		STAT_SOUTH_ALGONQUIN_RACES = 340,
		STAT_STAR_JUNCTION_WINS = 341,
		STAT_STAR_JUNCTION_RACES = 342,
		STAT_ROAD_TO_BOHAN_WINS = 343,
		STAT_ROAD_TO_BOHAN_RACES = 344,
		STAT_NORTH_ALDERNEY_WINS = 345,
		STAT_NORTH_ALDERNEY_RACES = 346,
		STAT_ELEVATED_WINS = 347,
		STAT_ELEVATED_RACES = 348,
		STAT_SOUTH_ALDERNEY_WINS = 349,
		STAT_SOUTH_ALDERNEY_RACES = 350,
		STAT_QUB3D_HIGH_SCORE = 351,
		STAT_BOATING_DESTINATIONS = 352,
		STAT_HELI_RIDE_DESTINATIONS = 353,
		STAT_ACTIVITIES_WITH_ROMAN = 354,
		STAT_ACTIVITIES_WITH_JACOB = 355,
		STAT_ACTIVITIES_WITH_BRUCIE = 356,
		STAT_ACTIVITIES_WITH_DWAYNE = 357,
		STAT_ACTIVITIES_WITH_PACKIE = 358,
		STAT_VIGILANTE_LEVELS_DONE = 359,
		STAT_MOST_WANTED_COMPLETED = 360,
		STAT_PIGEONS_EXTERMINATED = 361,
		STAT_FIRST_AID_COLLECTED = 362,
		STAT_ISLANDS_UNLOCKED = 363,
		STAT_TOTAL_DATES = 364,
		STAT_SUCCESSFUL_DATES = 365,
		STAT_BAD_DATES = 366,
		STAT_GIRLS_DUMPED = 367,
		STAT_EMAILS_RECEIVED = 368,
		STAT_PHOTOS_TAKEN = 369,
		STAT_MOCAP_CUTSCENES_SKIPPED = 370,
		STAT_MOCAP_CUTSCENES_WATCHED = 371,
		STAT_CUTSCENES_SKIPPED = 372,
		STAT_CUTSCENES_WATCHED = 373,
		STAT_SODA_DRUNK = 374,
		STAT_KILLS_WITH_UNARMED = 375,
		STAT_KILLS_WITH_BASEBALL_BAT = 376,
		STAT_KILLS_WITH_POOLCUE = 377,
		STAT_KILLS_WITH_KNIFE = 378,
		STAT_KILLS_WITH_GRENADE = 379,
		STAT_KILLS_WITH_MOLOTOV = 380,
		STAT_KILLS_WITH_ROCKET = 381,
		STAT_KILLS_WITH_PISTOL = 382,
		STAT_KILLS_WITH_COMBAT_PISTOL = 383,
		STAT_KILLS_WITH_PUMP_SHOTGUN = 384,
		STAT_KILLS_WITH_COMBAT_SHOTGUN = 385,
		STAT_KILLS_WITH_MICRO_SMG = 386,
		STAT_KILLS_WITH_SMG = 387,
		STAT_KILLS_WITH_ASSAULT_RIFLE = 388,
		STAT_KILLS_WITH_CARBINE_RIFLE = 389,
		STAT_KILLS_WITH_COMBAT_SNIPER = 390,
		STAT_KILLS_WITH_SNIPER_RIFLE = 391,
		STAT_KILLS_WITH_RPG = 392,
		STAT_KILLS_WITH_FLAME_THROWER = 393,
		STAT_KILLS_WITH_MINIGUN = 394,
		STAT_KILLS_WITH_GRENADELAUNCHER = 395,
		STAT_KILLS_WITH_ASSAULT_SHOTGUN = 396,
		STAT_KILLS_WITH_EPISODIC_3 = 397,
		STAT_KILLS_WITH_POOL_CUE = 398,
		STAT_KILLS_WITH_EPISODIC_5 = 399,
		STAT_KILLS_WITH_SAWNOFF_SHOTGUN = 400,
		STAT_KILLS_WITH_AUTO_PISTOL = 401,
		STAT_KILLS_WITH_PIPEBOMB = 402,
		STAT_KILLS_WITH_PISTOL44 = 403,
		STAT_KILLS_WITH_AA12_EXPLOSIVE = 404,
		STAT_KILLS_WITH_AA12_REGULAR = 405,
		STAT_KILLS_WITH_P90 = 406,
		STAT_KILLS_WITH_GOLDEN_SMG = 407,
		STAT_KILLS_WITH_LMG = 408,
		STAT_KILLS_WITH_ADVANCED_SNIPER = 409,
		STAT_KILLS_WITH_STICKY = 410,
		STAT_KILLS_WITH_EPISODIC_17 = 411,
		STAT_KILLS_WITH_EPISODIC_18 = 412,
		STAT_KILLS_WITH_EPISODIC_19 = 413,
		STAT_KILLS_WITH_EPISODIC_20 = 414,
		STAT_KILLS_WITH_EPISODIC_21 = 415,
		STAT_KILLS_WITH_EPISODIC_22 = 416,
		STAT_KILLS_WITH_EPISODIC_23 = 417,
		STAT_KILLS_WITH_EPISODIC_24 = 418,
		STAT_TIMES_BUSTED = 419,
		STAT_SAVES_MADE = 420,
		STAT_TOTAL_LEGITIMATE_KILLS = 421,
		STAT_FLYING_SKILL = 422,
		STAT_PROGRESS_WITH_DENISE = 423,
		STAT_PROGRESS_WITH_MICHELLE = 424,
		STAT_PROGRESS_WITH_HELENA = 425,
		STAT_PROGRESS_WITH_BARBARA = 426,
		STAT_PROGRESS_WITH_KATIE = 427,
		STAT_PROGRESS_WITH_MILLIE = 428,
		STAT_PIMPING_LEVEL = 429,
		STAT_RESPECT_MISSION = 430,
		STAT_RESPECT_MISSION_TOTAL = 431,
		STAT_KILLS_SINCE_LAST_CHECKPOINT = 432,
		STAT_TOTAL_MISSIONS = 433,
		STAT_ENERGY = 434,
		STAT_ARMOUR = 435,
		STAT_DRIVING_SKILL = 436,
		STAT_BIKE_SKILL = 437,
		STAT_LUCK = 438,
		STAT_CYCLE_SKILL = 439,
		STAT_UNDERWATER_BREATH_STAMINA = 440,
		STAT_CALORIES = 441,
		STAT_PEOPLE_SAVED_IN_AN_AMBULANCE = 442,
		STAT_CRIMINALS_KILLED_ON_VIGILANTE_MISSION = 443,
		STAT_HIGHEST_PARAMEDIC_MISSION_LEVEL = 444,
		STAT_HIGHEST_FIREFIGHTER_MISSION_LEVEL = 445,
		STAT_TOTAL_FIRES_EXTINGUISHED = 446,
		STAT_KGS_OF_EXPLOSIVES_USED = 447,
		STAT_NUMBER_OF_POLICE_BRIBES = 448,
		STAT_FIRES_STARTED_INT = 449,
		STAT_HIGHEST_NUMBER_OF_PEDS_KILLED_IN_ONE_SPREE = 450,
		STAT_HIGHEST_NUMBER_OF_COPS_KILLED_IN_ONE_SPREE = 451,
		STAT_HIGHEST_NUMBER_OF_VEHICLES_DESTROYED_IN_ONE_SPREE = 452,
		STAT_HIGHEST_NUMBER_OF_COP_CARS_DESTROYED_IN_ONE_SPREE = 453,
		STAT_HIGHEST_NUMBER_OF_PED_KILLS_ON_SPREE = 454,
		STAT_HIGHEST_NUMBER_OF_POLICE_KILLS_ON_SPREE = 455,
		STAT_HIGHEST_NUMBER_OF_CIVILIAN_VEHICLES_DESTROYED_ON_SPREE = 456,
		STAT_HIGHEST_NUMBER_OF_COP_VEHICLES_DESTROYED_ON_SPREE = 457,
		STAT_HIGHEST_NUMBER_OF_TANKS_DESTROYED_ON_SPREE = 458,
		STAT_RAMPAGES_ATTEMPTED = 459,
		STAT_RAMPAGES_PASSED = 460,
		STAT_PEOPLE_WASTED_BY_OTHERS = 461,
		STAT_NUMBER_OF_VEHICLES_IMPORTED = 462,
		STAT_GANG_MEMBERS_RECRUITED = 463,
		STAT_ENEMY_GANG_MEMBERS_KILLED = 464,
		STAT_FRIENDLY_GANG_MEMBERS_KILLED = 465,
		STAT_RECRUITED_GANG_MEMBERS_KILLED = 466,
		STAT_TIME_SPENT_LOOKING_THROUGH_TELESCOPE = 467,
		STAT_PLANES_EXPLODED = 468,
		STAT_NUMBER_OF_EXOTIC_EXPORTS_DONE = 469,
		STAT_ADDICTION_LEVEL = 473,
		STAT_FAVORITE_RADIO_STATION = 474,
		STAT_LEAST_FAVORITE_STATION = 475,
		STAT_FAVORITE_TRANSPORT = 476,
		STAT_FAVORITE_CAR = 477,
		STAT_FAVORITE_BIKE = 478,
		STAT_FAVORITE_BOAT = 479,
		STAT_FAVORITE_HELICOPTER = 480,
		STAT_MILES_TRAVELLED = 481,
		STAT_PLAYER_IMAGE = 482,
		STAT_FAVORITE_CAR_COLOR = 483,
		STAT_TOP_VEHICLE_SPEED = 484,
		STAT_FAVORITE_ACTIVITY = 486,
		STAT_NIKO_AND_ROMAN_HANGOUT = 487,
		STAT_NIKO_AND_JACOB_HANGOUT = 488,
		STAT_NIKO_AND_BRUCIE_HANGOUT = 489,
		STAT_NIKO_AND_DWAYNE_HANGOUT = 490,
		STAT_NIKO_AND_PACKIE_HANGOUT = 491,
		STAT_FAVORITE_SHOP = 492,
		STAT_FAVORITE_INTERNET_SITE = 493,
		STAT_LAST_MISSION_NAME = 494,
		STAT_VEHICLES_BLOWN_UP = 500,
		STAT_HEALTH = 501,
		STAT_GANG_MEMBER_COUNT = 502,
	}
	
	public HitMarker()
	{
		// IntPtr.ToInt32 throws OverflowException when the base address does not fit in 32 bits.
		BaseAddress = Process.GetCurrentProcess().MainModule.BaseAddress.ToInt32();
		
		// Overwritten below by the INI value.
		KillMarkMelee = true;
		
		SkipLag = true;
		
		HitMarkerFrame = 0;
		KillMarkerFrame = 0;

		rand = new Random();
		HitPeds = new List<Ped>();

		// Read once here and not refreshed later.
		VPDimension = GetViewportDimensions();
		HitMarkerTextures = new List<Texture>();
		KillMarkerTextures = new List<Texture>();
	
		NormalHitSounds = new List<NAudioSFX>();
		HeadshotHitSounds = new List<NAudioSFX>();
		
		// Textures must load before the frame stride below, which divides by their count.
		LoadTextures();
		LoadHitSounds();

		// Integer division: 4 kill frames give 25, 3 give 33, and more than 100 give 0; with no
		// frames the guard yields 0 instead of dividing by zero.
		KillMarkerFrameSize = KillMarkerTextures.Count > 0 ? (100 / KillMarkerTextures.Count) : 0;
		
		// Baselines are taken now, so stats earned before the script loaded don't trigger a marker
		// on the first tick.
		HurtPedsCount	= MemoryReflection.TimesHurtPeds();
		BulletsLanded	= GetIntStat((int)gtaStats.STAT_BULLETS_HIT);
		Kills			= GetKills();
		KillsByHeadshot	= GetIntStat((int)gtaStats.STAT_KILLS_BY_HEADSHOTS);
		KillsByMelee	= GetIntStat((int)gtaStats.STAT_MELEE_KILLS);
	
		// Initialize from INI
		CompatibilityMode = Settings.GetValueBool("Compatibility Mode", "General", true);
		HitMarkMelee = Settings.GetValueBool("Mark Melee Hits", "General", false);
		HitMarkFire = Settings.GetValueBool("Mark Fire Hits", "General", false);
		KillMarkMelee = Settings.GetValueBool("Mark Melee Kills", "General", false);
		KillMarkFire = Settings.GetValueBool("Mark Fire Kills", "General", true);

		// Tick decides and PerFrameDrawing animates, so a marker appears on the draw callbacks
		// after the tick that set it; DomainUnload runs the cleanup.
		Tick += HitMarker_Tick;
		Interval = 100;
		AppDomain.CurrentDomain.DomainUnload += HitMarker_Cleanup;
		PerFrameDrawing += HitMarker_Gfx;
	}
	
	private void HitMarker_Tick(object sender, EventArgs e)
	{
        // Stat path: each check is a rise since the previous tick, never an absolute value.
        if (CompatibilityMode)
        {
            int CurrentHurtPedsCount = MemoryReflection.TimesHurtPeds();
            int CurrentBulletsLanded = GetIntStat((int)gtaStats.STAT_BULLETS_HIT);
            // Kill total is rebuilt each tick as a sum of per-weapon kill stats.
            int CurrentKills = GetKills();
            int CurrentKillsByHeadshot = GetIntStat((int)gtaStats.STAT_KILLS_BY_HEADSHOTS);
            int CurrentKillsByMelee = GetIntStat((int)gtaStats.STAT_MELEE_KILLS);

            // Example: bullets hit going 120 to 121 and hurt peds going 40 to 41 in the same tick
            // give a hit marker; if only one of them rises, nothing is shown.
            bool IncreasedHurtPeds = (CurrentHurtPedsCount > HurtPedsCount);
            bool LandedBullet = (CurrentBulletsLanded > BulletsLanded);
            bool IncreasedKills = (CurrentKills > Kills);
            bool KilledWithHeadshot = (CurrentKillsByHeadshot > KillsByHeadshot);
            bool KilledWithMelee = (CurrentKillsByMelee > KillsByMelee);

            bool HitMarkerCondition = false;
            bool KillMarkerCondition = false;

            if (IncreasedHurtPeds && LandedBullet)
            {
                HitMarkerCondition = true;
            }
            // A kill is marked unless the melee-kill stat also rose this tick while melee kill
            // marking is off.
            if (IncreasedKills && (!KilledWithMelee || KillMarkMelee))
            {
                KillMarkerCondition = true;
            }

            if (HitMarkerCondition)
            {
                HitMarkerFrame = 1;
                // The headshot sound follows the headshot-kill stat, so a headshot that doesn't
                // kill plays a normal hit sound.
                if (KilledWithHeadshot && HeadshotHitSounds.Count > 0)
                {
                    HeadshotHitSounds[rand.Next(HeadshotHitSounds.Count)].Play();
                }
                else if (NormalHitSounds.Count > 0)
                {
                    NormalHitSounds[rand.Next(NormalHitSounds.Count)].Play();
                }
            }
            if (KillMarkerCondition)
            {
                KillMarkerFrame = 1;
            }

            // Baselines advance every tick whether or not a marker fired, so each increase
            // triggers at most once.
            HurtPedsCount = CurrentHurtPedsCount;
            BulletsLanded = CurrentBulletsLanded;
            Kills = CurrentKills;
            KillsByHeadshot = CurrentKillsByHeadshot;
            KillsByMelee = CurrentKillsByMelee;
        }
        else
        {
            // First let's remove the removed
            Ped[] hitPeds = HitPeds.ToArray();
            // Iterates a copy because entries are removed from HitPeds inside the loop.
            foreach (Ped ped in hitPeds)
            {
                if (!Exists(ped))
                {
                    HitPeds.Remove(ped);
                    continue;
                }
                // Health of -50 or less counts as dead, here and in the scan below; a ped still
                // above it stays listed.
                if (ped.Health > -50)
                    continue;

                KillMarkerFrame = 1;
                HitPeds.Remove(ped);
            }

            // Scan every ped for fresh damage dealt by the player.
            Ped[] AllPeds = World.GetAllPeds();
            for (int i = 0; i < AllPeds.Length; i++)
            {
                Ped iped = AllPeds[i];
                if (!Exists(iped))
                    continue;

                // A ped at full health, as given by MemoryReflection.GetMaxHealth, is skipped
                // before any damage record is read.
                if (iped.Health == MemoryReflection.GetMaxHealth(iped))
                    continue;

                // A value of -1 from LastDamageWeapon is treated as no recorded damage.
                int DamagedWeaponType = MemoryReflection.LastDamageWeapon(iped);
                if (DamagedWeaponType == -1)
                    continue;

                if (!MemoryReflection.LastDamagedBy(iped, Game.LocalPlayer.Character))
                    continue;

                // Don't do it for myself (suicide FeelsBadMan)
                if (iped == Game.LocalPlayer.Character)
                    continue;

                // Fire means only the flamethrower or Molotov; melee covers the melee and unarmed
                // slots of the damaging weapon type, looked up in the player's own weapon set.
                bool fire = (DamagedWeaponType == (int)Weapon.Heavy_FlameThrower || DamagedWeaponType == (int)Weapon.Thrown_Molotov);
                bool melee = (Game.LocalPlayer.Character.Weapons.FromType((Weapon)DamagedWeaponType).Slot == WeaponSlot.Melee || Game.LocalPlayer.Character.Weapons.FromType((Weapon)DamagedWeaponType).Slot == WeaponSlot.Unarmed);
				
                // A hit is marked unless its kind is disabled: a Molotov hit with HitMarkFire
                // false gives false, while a pistol hit is true under any flags.
                bool hitMarkCondition = (!fire || HitMarkFire) && (!melee || HitMarkMelee);
				
				bool killMarkCondition = (!fire || KillMarkFire) && (!melee || KillMarkMelee);

                Bone damagedBone = MemoryReflection.GetLastDamagedBone(iped);
                bool Dead = (iped.Health <= -50);
                // Index in HitPeds, or -1 if the ped isn't tracked yet.
                int findPed = HitPeds.FindIndex(item => item == iped);

                // The damage record is reset only when a marker is due; a hit whose kind is
                // switched off for both markers leaves the record as it was read.
                if (hitMarkCondition || killMarkCondition)
                {
                    MemoryReflection.ResetLastDamageEntity(iped);
                    MemoryReflection.ResetLastDamageWeapon(iped);
                }

                if (hitMarkCondition)
                {
                    // On this path the last damaged bone, not a stat, picks the headshot sound.
                    if (damagedBone == Bone.IK_Head && HeadshotHitSounds.Count > 0)
                    {
                        HeadshotHitSounds[rand.Next(HeadshotHitSounds.Count)].Play();
                    }
                    else if (NormalHitSounds.Count > 0)
                    {
                        NormalHitSounds[rand.Next(NormalHitSounds.Count)].Play();
                    }

                    HitMarkerFrame = 1;
                }

                if (killMarkCondition)
                {
                    // A living ped is tracked so the first loop marks the kill when it dies later;
                    // a ped already dead raises the kill marker at once without being added.
                    if (findPed < 0)
                    {
                        if (!Dead)
                            HitPeds.Add(iped);
                    }

                    if (Dead)
                    {
                        KillMarkerFrame = 1;
                    }
                }
                else
                {
                    // When kill marking is off for this hit's kind, the ped is dropped from
                    // tracking, so a later death won't raise a kill marker.
                    if (findPed >= 0)
                        HitPeds.Remove(iped);
                }
            }
        }
	}
	
	private void HitMarker_Gfx(object sender, GraphicsEventArgs e)
	{
		// Draws the aura once, on the first draw callback, at scale 1, which is four times the
		// viewport.
		if (SkipLag && KillAuraTexture != null)
		{
			e.Graphics.DrawSprite(KillAuraTexture, (VPDimension.X * 0.5f), (VPDimension.Y * 0.5f), VPDimension.X + (VPDimension.X * 3f), VPDimension.Y + (VPDimension.Y * 3f), 0f, Color.White);
			SkipLag = false;
		}
		
		// One frame per draw callback: with 3 hit textures the cursor goes 1, 2, 3, then 0; with
		// none it goes straight to 0.
		if (HitMarkerFrame > 0)
		{
			if (HitMarkerTextures.Count > 0)
			{
				e.Graphics.DrawSprite(HitMarkerTextures[HitMarkerFrame - 1], (VPDimension.X * 0.5f), (VPDimension.Y * 0.5f), HitMarkerDimension.X, HitMarkerDimension.Y, 0f);
			}

			HitMarkerFrame = (HitMarkerFrame < HitMarkerTextures.Count) ? (HitMarkerFrame + 1) : 0;
		}
		if (KillMarkerFrame > 0)
		{
			if (KillMarkerTextures.Count > 0)
			{
				e.Graphics.DrawSprite(KillMarkerTextures[KillMarkerFrame - 1], (VPDimension.X * 0.5f), (VPDimension.Y * 0.5f), KillMarkerDimension.X, KillMarkerDimension.Y, 0f);
			}
			
			if (KillAuraTexture != null)
			{
				// The aura grows over the animation: with 4 kill frames and stride 25 the exponent
				// runs -75, -50, -25 and 0, so scale rises from about 0.013 through 0.054 to 1,
				// and the last frame spans four viewports.
				float scale = (float)Math.Pow(1.06, (KillMarkerFrame * KillMarkerFrameSize) - 100);
				e.Graphics.DrawSprite(KillAuraTexture, (VPDimension.X * 0.5f), (VPDimension.Y * 0.5f), VPDimension.X + (VPDimension.X * 3f * scale), VPDimension.Y + (VPDimension.Y * 3f * scale), 0f, Color.White);
			}

			// Hit and kill animations advance independently, so both can show at once.
			KillMarkerFrame = (KillMarkerFrame < KillMarkerTextures.Count) ? (KillMarkerFrame + 1) : 0;
		}
	}
	
	/// <summary>
	/// Walks copies so null entries can be removed while iterating; sounds and textures that aren't
	/// null are disposed but stay in their lists.
	/// </summary>
	private void HitMarker_Cleanup(object sender, EventArgs e)
	{
		NAudioSFX[] normalSounds = NormalHitSounds.ToArray();
		foreach (NAudioSFX normal in normalSounds)
		{
			if (normal == null) NormalHitSounds.Remove(normal);
			else normal.Dispose();
		}
		NAudioSFX[] headshotSounds = HeadshotHitSounds.ToArray();
		foreach (NAudioSFX headshot in headshotSounds)
		{
			if (headshot == null) HeadshotHitSounds.Remove(headshot);
			else headshot.Dispose();
		}
		Texture[] HitMarkerImages = HitMarkerTextures.ToArray();
		foreach (Texture hitmark in HitMarkerImages)
		{
			if (hitmark == null) HitMarkerTextures.Remove(hitmark);
			else hitmark.Dispose();
		}
		Texture[] KillMarkerImages = KillMarkerTextures.ToArray();
		foreach (Texture killmark in KillMarkerImages)
		{
			if (killmark == null) KillMarkerTextures.Remove(killmark);
			else killmark.Dispose();
		}
		// The kill aura is disposed but the field is not set to null.
		if (KillAuraTexture != null) KillAuraTexture.Dispose();
	}
	
	public void LoadHitSounds()
	{
		List<string> AllHitFiles;
		// Takes WAV files directly in the folder, sorted by path; Directory.GetFiles throws if the
		// folder is missing, and that aborts the constructor.
		AllHitFiles = Directory.GetFiles(Game.InstallFolder + "\\scripts\\HitMarker\\Body Sounds\\", "*.wav", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
		foreach (string filepath in AllHitFiles)
		{
			NormalHitSounds.Add(new NAudioSFX(filepath));
		}
		// An empty headshot folder only leaves the list empty, and the tick then falls back to
		// normal sounds.
		AllHitFiles = Directory.GetFiles(Game.InstallFolder + "\\scripts\\HitMarker\\Headshot Sounds\\", "*.wav", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
		foreach (string filepath in AllHitFiles)
		{
			HeadshotHitSounds.Add(new NAudioSFX(filepath));
		}
	}
	
	public void LoadTextures()
	{
		List<string> AllHitTextures;
		AllHitTextures = Directory.GetFiles(Game.InstallFolder + "\\scripts\\HitMarker\\Hit Markers\\", "*.png", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
		foreach (string path in AllHitTextures)
		{
			// Each PNG becomes one animation frame in path order, so file names set the frame
			// order.
			HitMarkerTextures.Add(new Texture(File.ReadAllBytes(path)));
			// Only the first file sets the size, because the default Vector2 has an X of 0; later
			// frames of other sizes are still drawn at this size.
			if (HitMarkerDimension.X <= 0)
			{
				HitMarkerDimension = GetTextureDimensions(path);
			}
		}
		AllHitTextures = Directory.GetFiles(Game.InstallFolder + "\\scripts\\HitMarker\\Kill Markers\\", "*.png", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
		foreach (string path in AllHitTextures)
		{
			KillMarkerTextures.Add(new Texture(File.ReadAllBytes(path)));
			if (KillMarkerDimension.X <= 0)
			{
				KillMarkerDimension = GetTextureDimensions(path);
			}
		}
		// Only the first PNG in path order becomes the aura; the rest are skipped.
		AllHitTextures = Directory.GetFiles(Game.InstallFolder + "\\scripts\\HitMarker\\Kill Aura\\", "*.png", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
		foreach (string path in AllHitTextures)
		{
			if (KillAuraTexture == null)
				KillAuraTexture = new Texture(File.ReadAllBytes(path));
		}
	}
	
	public Vector2 GetTextureDimensions(string filepath)
	{
		int w, h;
		// Opened with System.Drawing only to read width and height, then disposed at once; the
		// game texture is built separately from the file's bytes.
		DrawingIm im = DrawingIm.FromFile(filepath);
		w = im.Width;
		h = im.Height;
		im.Dispose();
		return new Vector2(w,h);
	}
	
	public Vector2 GetViewportDimensions()
	{
		return new Vector2(Game.Resolution.Width,Game.Resolution.Height);
	}
	
	private int GetIntStat(int statNum)
	{
		// Calls the GET_INT_STAT native with the numeric stat ID.
		return Function.Call<int>("GET_INT_STAT", statNum);
	}

	/// <summary>
	/// Sums the per-weapon kill stats rather than reading one total, so kill detection rests on
	/// these 44 counters.
	/// </summary>
	private int GetKills()
	{
		// The kill total of the tick and of its baseline in the constructor.
		return GetIntStat((int)gtaStats.STAT_KILLS_WITH_AA12_EXPLOSIVE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_AA12_REGULAR)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_ADVANCED_SNIPER)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_ASSAULT_RIFLE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_ASSAULT_SHOTGUN)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_AUTO_PISTOL)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_CARBINE_RIFLE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_COMBAT_PISTOL)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_COMBAT_SHOTGUN)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_COMBAT_SNIPER)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_17)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_18)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_19)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_20)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_21)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_22)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_23)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_24)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_3)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_EPISODIC_5)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_GOLDEN_SMG)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_GRENADE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_GRENADELAUNCHER)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_LMG)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_MICRO_SMG)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_MINIGUN)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_P90)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_PIPEBOMB)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_PISTOL)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_PISTOL44)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_PUMP_SHOTGUN)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_ROCKET)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_RPG)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_SAWNOFF_SHOTGUN)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_SMG)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_SNIPER_RIFLE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_STICKY)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_BASEBALL_BAT)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_KNIFE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_POOL_CUE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_POOLCUE)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_UNARMED)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_MOLOTOV)
			+ GetIntStat((int)gtaStats.STAT_KILLS_WITH_FLAME_THROWER);
	}

}
