// Tests of the script's jobs through its own code, with the stand-in host and game of stubs/.
using System;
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
		string folder = Path.Combine(Path.GetTempPath(), "scripts-" + Guid.NewGuid().ToString("N"));
		string assets = Path.Combine(folder, "HitMarker");
		Png(Path.Combine(assets, "Hit Markers", "b.png"), 8, 4);
		Png(Path.Combine(assets, "Hit Markers", "a.png"), 30, 20);
		Png(Path.Combine(assets, "Kill Markers", "k1.png"), 40, 40);
		Png(Path.Combine(assets, "Kill Markers", "k2.png"), 10, 10);
		Png(Path.Combine(assets, "Kill Aura", "aura.png"), 2, 2);
		Wavs(Path.Combine(assets, "Body Sounds"), bodySounds);
		Wavs(Path.Combine(assets, "Headshot Sounds"), headshotSounds);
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
		for (int i = 0; i < count; i++)
			using (WaveFileWriter writer = new WaveFileWriter(Path.Combine(folder, i + ".wav"), new WaveFormat(8000, 16, 1)))
				writer.Write(new byte[64], 0, 64);
	}

	private static HitMarker Start(string ini, int bodySounds = 1, int headshotSounds = 1)
	{
		Game.Start(Scripts(ini, bodySounds, headshotSounds));
		return new HitMarker();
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
		Assert.Equal(new[] { false, true, true, true, false }, new[] { script.CompatibilityMode, script.HitMarkMelee, script.HitMarkFire, script.KillMarkMelee, script.KillMarkFire });
	}
}
