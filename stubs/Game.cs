// Stand-in for the game: its memory, install folder, screen, stats, player and world, which the
// host (the start example or a test) sets up and changes as the game would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace GTA
{
	/// <summary>
	/// Blocks of stand-in game memory in one mapping inside the positive 32-bit range above the
	/// process's main module base cut to 32 bits, where the script takes addresses as valid.
	/// </summary>
	internal static class GameMemory
	{
		private const int BlockSize = 0x1000;
		private const int Blocks = 64;
		private static int Start;
		private static int Next;

		[DllImport("libc")]
		private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

		[DllImport("libc")]
		private static extern int munmap(IntPtr address, UIntPtr length);

		public static void Reset()
		{
			Next = 0;
		}

		/// <summary>
		/// Hands out a zeroed block.
		/// </summary>
		public static int Allocate()
		{
			if (Start == 0)
				Map();
			if (Next == Blocks)
				throw new OutOfMemoryException("The stand-in game memory is full.");
			int address = Start + BlockSize * Next++;
			Marshal.Copy(new byte[BlockSize], 0, (IntPtr)address, BlockSize);
			return address;
		}

		private static void Map()
		{
			long lowest = (int)Process.GetCurrentProcess().MainModule.BaseAddress.ToInt64();
			UIntPtr size = (UIntPtr)(BlockSize * Blocks);
			// A hint is only a wish: a mapping placed elsewhere is given back and the next one tried.
			for (long hint = (Math.Max(lowest, 0) + 0x100000) & ~0xFFFFL; hint + BlockSize * Blocks <= int.MaxValue; hint += BlockSize * Blocks)
			{
				long got = mmap((IntPtr)hint, size, 3, 0x22, -1, IntPtr.Zero).ToInt64();
				if (got > lowest && got + BlockSize * Blocks <= int.MaxValue)
				{
					Start = (int)got;
					return;
				}
				if (got != -1)
					munmap((IntPtr)got, size);
			}
			throw new OutOfMemoryException("No room for the stand-in game memory above the base address.");
		}
	}

	public class Player
	{
		private readonly int Info;

		internal Player()
		{
			Character = new Ped(200, 200);
			Info = GameMemory.Allocate();
			Character.Write(0x228, Info);
		}

		public Ped Character { get; private set; }

		/// <summary>
		/// The game's count of the times the player hurt peds.
		/// </summary>
		public unsafe int TimesHurtPeds
		{
			get { return *(int*)(Info + 0x540); }
			set { *(int*)(Info + 0x540) = value; }
		}
	}

	public static class Game
	{
		public static string InstallFolder { get; private set; }
		public static Player LocalPlayer { get; private set; }
		public static Size Resolution { get; set; }

		/// <summary>
		/// The game's integer stats by number; an unset stat reads 0.
		/// </summary>
		public static Dictionary<int, int> Stats { get; private set; }

		[DllImport("libc")]
		private static extern int symlink(string target, string link);

		/// <summary>
		/// Starts a new game whose install folder holds the given scripts folder, under its own name
		/// and under the Windows-style names (backslashes within one entry's name) that scripts
		/// build, with the player's character alone in the world.
		/// </summary>
		public static void Start(string scriptsFolder)
		{
			scriptsFolder = Path.GetFullPath(scriptsFolder);
			InstallFolder = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"), "game");
			Directory.CreateDirectory(InstallFolder);
			symlink(scriptsFolder, Path.Combine(InstallFolder, "scripts"));
			foreach (string folder in Directory.GetDirectories(scriptsFolder, "*", SearchOption.AllDirectories))
				symlink(folder, InstallFolder + "\\scripts\\" + folder.Substring(scriptsFolder.Length + 1).Replace('/', '\\') + "\\");
			Resolution = new Size(1280, 720);
			Stats = new Dictionary<int, int>();
			GameMemory.Reset();
			Texture.Loaded = 0;
			World.Peds.Clear();
			LocalPlayer = new Player();
			World.Peds.Add(LocalPlayer.Character);
		}
	}

	public static class World
	{
		internal static readonly List<Ped> Peds = new List<Ped>();

		public static Ped[] GetAllPeds()
		{
			return Peds.ToArray();
		}

		public static void Add(Ped ped)
		{
			Peds.Add(ped);
		}

		public static void Remove(Ped ped)
		{
			Peds.Remove(ped);
		}
	}
}
