// Tests of the script's jobs through its own code, with the stand-in host and game of stubs/.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using GTA;
using NAudio.Wave;
using Xunit;

// The stand-in game is shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HitMarkerTests
{
	/// <summary>
	/// Switches the script to damage mode; the tests that give an empty INI instead drive the
	/// script through game stats and the player's hurt count.
	/// </summary>
	private const string DamageMode = "Compatibility Mode=false\n";

	private static Ped Player
	{
		get { return Game.LocalPlayer.Character; }
	}

	/// <summary>
	/// Lays out a scripts folder: two hit markers and two kill markers of other sizes, whose
	/// first by name is not the first written, a kill aura, the sounds and the INI.
	/// </summary>
	private static string Scripts(string ini, int bodySounds = 1, int headshotSounds = 1)
	{
		// A new folder for each call, so one test's INI, images or sounds never reach another.
		string folder = Path.Combine(Path.GetTempPath(), "scripts-" + Guid.NewGuid().ToString("N"));
		string assets = Path.Combine(folder, "HitMarker");
		// b.png is written before a.png, yet the loading test expects 30x20, the size of a.png, so
		// the marker size follows name order, not write order.
		Png(Path.Combine(assets, "Hit Markers", "b.png"), 8, 4);
		Png(Path.Combine(assets, "Hit Markers", "a.png"), 30, 20);
		Png(Path.Combine(assets, "Kill Markers", "k1.png"), 40, 40);
		Png(Path.Combine(assets, "Kill Markers", "k2.png"), 10, 10);
		Png(Path.Combine(assets, "Kill Aura", "aura.png"), 2, 2);
		Wavs(Path.Combine(assets, "Body Sounds"), bodySounds);
		Wavs(Path.Combine(assets, "Headshot Sounds"), headshotSounds);
		// The script stub looks for a file named after the script class, HitMarker.ini, in the
		// scripts folder; every setting given here lands in the [General] section.
		File.WriteAllText(Path.Combine(folder, "HitMarker.ini"), "[General]\n" + ini);
		return folder;
	}

	private static void Png(string path, int width, int height)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (Bitmap image = new Bitmap(width, height))
			image.Save(path, ImageFormat.Png);
	}

	private static void Wavs(string folder, int count)
	{
		Directory.CreateDirectory(folder);
		// Each file is a short valid WAV of 32 silent 16-bit mono samples, named 0.wav, 1.wav and
		// so on.
		for (int i = 0; i < count; i++)
			using (WaveFileWriter writer = new WaveFileWriter(Path.Combine(folder, i + ".wav"), new WaveFormat(8000, 16, 1)))
				writer.Write(new byte[64], 0, 64);
	}

	private static HitMarker Start(string ini, int bodySounds = 1, int headshotSounds = 1)
	{
		// Game.Start has to come first, because the Script constructor builds its settings path
		// from Game.InstallFolder.
		Game.Start(Scripts(ini, bodySounds, headshotSounds));
		return new HitMarker();
	}

	private static Ped Enter()
	{
		// Starts at full health, so damage that leaves it at 200 must not count as a hit.
		Ped ped = new Ped(200, 200);
		World.Add(ped);
		return ped;
	}

	/// <summary>
	/// One rendered frame: the sprites it drew.
	/// </summary>
	private static string Frame(HitMarker script)
	{
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		// Sprites are printed to Console.Out, so the output is captured for one frame and the old
		// writer is put back before the text is returned.
		Console.SetOut(output);
		script.RaiseFrame();
		Console.SetOut(console);
		return output.ToString();
	}

	/// <summary>
	/// One tick: which sounds it played, seen by the rewind that Play does.
	/// </summary>
	private static string TickSounds(HitMarker script)
	{
		// A stream that is still at 0 after the tick counts as played, so the result is "",
		// "body", "head" or "bodyhead".
		foreach (HitMarker.NAudioSFX sound in script.NormalHitSounds.Concat(script.HeadshotHitSounds))
			sound.Stream.Position = 2;
		script.RaiseTick();
		return (script.NormalHitSounds.Any(sound => sound.Stream.Position == 0) ? "body" : "")
			+ (script.HeadshotHitSounds.Any(sound => sound.Stream.Position == 0) ? "head" : "");
	}

	[Fact]
	public void LoadsTexturesSoundsAndSettingsFromTheGameFolder()
	{
		HitMarker script = Start("Compatibility Mode=false\nMark Melee Hits=true\nMark Fire Hits=true\nMark Melee Kills=true\nMark Fire Kills=false\n", 2, 1);
		Assert.Equal(2, script.HitMarkerTextures.Count);
		Assert.Equal(2, script.KillMarkerTextures.Count);
		Assert.NotNull(script.KillAuraTexture);
		Assert.Equal(new Vector2(30, 20), script.HitMarkerDimension);
		Assert.Equal(new Vector2(40, 40), script.KillMarkerDimension);
		Assert.Equal(2, script.NormalHitSounds.Count);
		Assert.Single(script.HeadshotHitSounds);
		// The order is compatibility mode, then melee hits, fire hits, melee kills and fire kills,
		// matching the INI lines above.
		Assert.Equal(new[] { false, true, true, true, false }, new[] { script.CompatibilityMode, script.HitMarkMelee, script.HitMarkFire, script.KillMarkMelee, script.KillMarkFire });
	}
	[Fact]
	public void FirstFrameDrawsTheKillAuraOnce()
	{
		HitMarker script = Start(DamageMode);
		// Texture numbers follow load order: hit markers 1 and 2, kill markers 3 and 4, aura 5.
		// The aura is drawn at 640,360, half of the 1280x720 resolution, at four times that size.
		Assert.Equal("sprite 5 at 640,360 size 5120x2880 White\n", Frame(script));
		Assert.Equal("", Frame(script));
	}

	[Fact]
	public void DamageModeMarksAGunHitByThePlayerOnce()
	{
		HitMarker script = Start(DamageMode);
		Frame(script);
		Ped ped = Enter();
		ped.Damage(Player, 7, Bone.FB_PELVIS, 150);
		script.RaiseTick();
		// A hit is shown over two frames, drawing texture 1 and then texture 2 at the 30x20 marker
		// size; the third frame draws nothing.
		Assert.Equal("sprite 1 at 640,360 size 30x20\n", Frame(script));
		Assert.Equal("sprite 2 at 640,360 size 30x20\n", Frame(script));
		Assert.Equal("", Frame(script));
		script.RaiseTick();
		Assert.Equal(0, script.HitMarkerFrame);
	}

	[Fact]
	public void DamageModePlaysAHeadshotSoundForAHeadHitWhenItHasOne()
	{
		HitMarker script = Start(DamageMode);
		Ped ped = Enter();
		// Each blow lowers health further (150, 100, 50), so every tick sees new damage. A limb
		// hit sounds as body, IK_Head as head, and with no headshot sounds left a head hit falls
		// back to a body sound.
		ped.Damage(Player, 7, Bone.FB_L_Hand, 150);
		Assert.Equal("body", TickSounds(script));
		ped.Damage(Player, 7, Bone.IK_Head, 100);
		Assert.Equal("head", TickSounds(script));
		script.HeadshotHitSounds.Clear();
		ped.Damage(Player, 7, Bone.IK_Head, 50);
		Assert.Equal("body", TickSounds(script));
	}

	[Theory]
	[InlineData(true, false, false, true)]
	[InlineData(false, true, true, false)]
	public void DamageModeMarksMeleeAndFireByTheSettings(bool meleeHits, bool fireHits, bool meleeKills, bool fireKills)
	{
		HitMarker script = Start(string.Format("{0}Mark Melee Hits={1}\nMark Fire Hits={2}\nMark Melee Kills={3}\nMark Fire Kills={4}\n", DamageMode, meleeHits, fireHits, meleeKills, fireKills));
		// Weapon numbers 0 and 1 fall in the stub's Unarmed and Melee slots, while 5 and 19 are
		// the Molotov and flamethrower, so weapon < 5 splits melee from fire.
		foreach (int weapon in new[] { 0, 1, 5, 19 })
		{
			bool melee = weapon < 5;
			Ped ped = Enter();
			ped.Damage(Player, weapon, Bone.FB_NECK, 150);
			// Cleared before each tick, so a value of 1 shows that this tick's damage set the
			// mark, not an earlier one.
			script.HitMarkerFrame = 0;
			script.RaiseTick();
			Assert.Equal(melee ? meleeHits : fireHits, script.HitMarkerFrame == 1);
			Assert.Equal(melee ? meleeKills : fireKills, script.HitPeds.Contains(ped));
		}
	}

	[Fact]
	public void DamageModeMarksNothingForDamageByOthersToThePlayerOrLeavingFullHealth()
	{
		HitMarker script = Start(DamageMode);
		Ped other = Enter();
		// The three cases, none of which may mark: a ped hurt by another ped, a ped left at full
		// health, and the player hurting himself.
		Enter().Damage(other, 7, Bone.FB_NECK, 150);
		Enter().Damage(Player, 7, Bone.FB_NECK, 200);
		Player.Damage(Player, 7, Bone.FB_NECK, 150);
		script.RaiseTick();
		Assert.Equal(0, script.HitMarkerFrame);
		Assert.Empty(script.HitPeds);
	}

	[Fact]
	public void DamageModeMarksATrackedPedsDeathOnceWithAGrowingAura()
	{
		HitMarker script = Start(DamageMode);
		Frame(script);
		Ped ped = Enter();
		ped.Damage(Player, 7, Bone.FB_PELVIS, 150);
		script.RaiseTick();
		script.HitMarkerFrame = 0;
		// A tracked ped's death brings up kill markers 3 and 4 at 40x40, while the aura grows from
		// 1488.5x837.3 to 5120x2880; both aura sizes keep the screen's 16:9 shape.
		ped.Health = -50;
		script.RaiseTick();
		Assert.Equal("sprite 3 at 640,360 size 40x40\nsprite 5 at 640,360 size 1488.5x837.3 White\n", Frame(script));
		Assert.Equal("sprite 4 at 640,360 size 40x40\nsprite 5 at 640,360 size 5120x2880 White\n", Frame(script));
		Assert.Equal("", Frame(script));
		script.RaiseTick();
		Assert.Equal(0, script.KillMarkerFrame);
	}

	[Fact]
	public void DamageModeTracksOnlyLivingPedsInTheWorldWhoseLatestDamageCounts()
	{
		HitMarker script = Start(DamageMode);
		Ped dead = Enter();
		Ped removed = Enter();
		Ped clubbed = Enter();
		// The ped already dead on the first tick gets a kill mark at once but is not tracked; the
		// other two are tracked in the order they were added.
		dead.Damage(Player, 7, Bone.FB_PELVIS, -60);
		removed.Damage(Player, 7, Bone.FB_PELVIS, 150);
		clubbed.Damage(Player, 7, Bone.FB_PELVIS, 150);
		script.RaiseTick();
		Assert.Equal(1, script.KillMarkerFrame);
		Assert.Equal(new[] { removed, clubbed }, script.HitPeds);
		script.KillMarkerFrame = 0;
		World.Remove(removed);
		// Weapon 1 is melee and the INI leaves melee kills unset, so this later blow stops
		// tracking the ped, and its death two ticks on gives no kill mark.
		clubbed.Damage(Player, 1, Bone.FB_PELVIS, 100);
		script.RaiseTick();
		Assert.Empty(script.HitPeds);
		clubbed.Health = -60;
		script.RaiseTick();
		Assert.Equal(0, script.KillMarkerFrame);
	}

	[Fact]
	public void CompatibilityModeMarksEachStatRiseOnce()
	{
		HitMarker script = Start("");
		// Neither the hurt count rising alone nor stat 288 rising alone on the next tick marks a
		// hit; only both rising in one tick do.
		Game.LocalPlayer.TimesHurtPeds = 1;
		script.RaiseTick();
		Game.Stats[288] = 1;
		script.RaiseTick();
		Assert.Equal(0, script.HitMarkerFrame);
		Game.LocalPlayer.TimesHurtPeds = 2;
		Game.Stats[288] = 2;
		Assert.Equal("body", TickSounds(script));
		Assert.Equal(1, script.HitMarkerFrame);
		// Stat 382 rising gives a kill mark with no hit mark, and a following tick with no rise
		// marks nothing.
		Game.Stats[382] = 1;
		script.HitMarkerFrame = 0;
		script.RaiseTick();
		Assert.Equal(0, script.HitMarkerFrame);
		Assert.Equal(1, script.KillMarkerFrame);
		script.KillMarkerFrame = 0;
		script.RaiseTick();
		Assert.Equal(0, script.KillMarkerFrame);
	}

	[Fact]
	public void CompatibilityModeSkipsMeleeKillsWhenOffAndSoundsHeadshotKills()
	{
		HitMarker script = Start("");
		// With an empty INI melee kills are off, so these rises give no kill mark; in the next
		// tick stat 289 rising as well makes the sound a headshot sound.
		Game.Stats[375] = 1;
		Game.Stats[290] = 1;
		script.RaiseTick();
		Assert.Equal(0, script.KillMarkerFrame);
		Game.LocalPlayer.TimesHurtPeds = 1;
		Game.Stats[288] = 1;
		Game.Stats[382] = 1;
		Game.Stats[289] = 1;
		Assert.Equal("head", TickSounds(script));
		Assert.Equal(1, script.KillMarkerFrame);
	}

	[Fact]
	public void CompatibilityModeCountsKillsFromLoadAndWithThePoolCue()
	{
		Game.Start(Scripts("Mark Melee Kills=true\n"));
		// Set before the script is built, so the script takes 3 as its starting count and the
		// first tick sees no rise.
		Game.Stats[382] = 3;
		HitMarker script = new HitMarker();
		script.RaiseTick();
		Assert.Equal(0, script.KillMarkerFrame);
		Game.Stats[377] = 1;
		Game.Stats[290] = 1;
		script.RaiseTick();
		Assert.Equal(1, script.KillMarkerFrame);
	}

	[Fact]
	public void UnloadingTheScriptsDomainReleasesItsTextures()
	{
		// Runs the start example as its own process under mono, with a scripts folder of its own.
		// Closing standard input at once ends the read loop in Main, which unloads the scripts
		// domain, and the expected output is the five textures released in load order.
		ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", new Uri(typeof(Program).Assembly.CodeBase).LocalPath, Scripts("")));
		start.UseShellExecute = false;
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		using (Process example = Process.Start(start))
		{
			example.StandardInput.Close();
			Assert.Equal("texture 1 released\ntexture 2 released\ntexture 3 released\ntexture 4 released\ntexture 5 released\n", example.StandardOutput.ReadToEnd());
			example.WaitForExit();
		}
	}

	[Fact]
	public void NamesBonesAndWeapons()
	{
		Assert.Equal("Head", Bone.FB_SKEL_HEAD.GetName());
		Assert.Equal("Right Foot", Bone.FB_R_TOE0.GetName());
		// IK_Head and any undefined bone get an empty name. Weapon -1, the value a new ped holds
		// before any damage, reads as Bare Hands.
		Assert.Equal("", Bone.IK_Head.GetName());
		Assert.Equal("", ((Bone)999).GetName());
		Assert.Equal("Bare Hands", ((Weapon)(-1)).GetName());
		Assert.Equal("Fire Bomb", Weapon.Thrown_Molotov.GetName());
		Assert.Equal("Flamethrower", Weapon.Heavy_FlameThrower.GetName());
		Assert.Equal("", ((Weapon)58).GetName());
	}

	[Fact]
	public void ReadsAndResetsThePedsDamageRecord()
	{
		Start("");
		Ped ped = new Ped(150, 180);
		Ped other = new Ped(100, 100);
		Vehicle car = new Vehicle();
		Assert.Equal(180, ped.GetMaxHealth());
		ped.Damage(Player, 14, Bone.FB_R_Hand, 90);
		Assert.True(ped.LastDamagedBy(Player));
		Assert.False(ped.LastDamagedBy(other));
		Assert.False(ped.LastDamagedBy(car));
		Assert.Equal(14, ped.LastDamageWeapon());
		Assert.Equal(Bone.FB_R_Hand, ped.GetLastDamagedBone());
		ped.Damage(car, 50, Bone.FB_L_CALF, 80);
		Assert.True(ped.LastDamagedBy(car));
		ped.ResetLastDamageEntity();
		ped.ResetLastDamageWeapon();
		Assert.False(ped.LastDamagedBy(car));
		// After the reset the weapon reads -1 again, the same value a new ped starts with.
		Assert.Equal(-1, ped.LastDamageWeapon());
		Game.LocalPlayer.TimesHurtPeds = 4;
		// Reads the same player info value that TimesHurtPeds writes through the character's
		// pointer.
		Assert.Equal(4, MemoryReflection.TimesHurtPeds());
	}
}
