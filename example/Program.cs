// The start example: does the script host's part for HitMarker on the stand-in game, playing the
// game's part from events on standard input, one a line (see sample.txt).
using System;
using System.Collections.Generic;
using GTA;

public static class Program
{
	/// <summary>
	/// Loads the script in an AppDomain of its own, as the host does, and unloads that domain
	/// when standard input ends, which runs the script's cleanup.
	/// </summary>
	public static void Main(string[] args)
	{
		AppDomain scripts = AppDomain.CreateDomain("Scripts");
		Host host = (Host)scripts.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
		host.Start(args.Length > 0 ? args[0] : "scripts");
		string line;
		while ((line = Console.ReadLine()) != null)
			host.Play(line);
		AppDomain.Unload(scripts);
	}
}

/// <summary>
/// The host and the game inside the scripts' AppDomain.
/// </summary>
public class Host : MarshalByRefObject
{
	private HitMarker Script;
	private readonly Dictionary<string, Ped> Peds = new Dictionary<string, Ped>();

	public void Start(string scriptsFolder)
	{
		Game.Start(scriptsFolder);
		Script = new HitMarker();
	}

	public void Play(string line)
	{
		string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0 || words[0].StartsWith("#"))
			return;
		try
		{
			switch (words[0] + " " + words.Length)
			{
				case "ped 3":
				case "ped 4":
					Ped ped = new Ped(int.Parse(words[2]), int.Parse(words[words.Length - 1]));
					Peds[words[1]] = ped;
					World.Add(ped);
					break;
				case "damage 6":
					Entity attacker = words[2] == "player" ? Game.LocalPlayer.Character : Peds[words[2]];
					Peds[words[1]].Damage(attacker, int.Parse(words[3]), (Bone)Enum.Parse(typeof(Bone), words[4]), int.Parse(words[5]));
					break;
				case "remove 2":
					World.Remove(Peds[words[1]]);
					break;
				case "stat 3":
					Game.Stats[int.Parse(words[1])] = int.Parse(words[2]);
					break;
				case "hurt 2":
					Game.LocalPlayer.TimesHurtPeds = int.Parse(words[1]);
					break;
				case "tick 1":
					Script.RaiseTick();
					break;
				case "frame 1":
				case "frame 2":
					for (int count = words.Length > 1 ? int.Parse(words[1]) : 1; count > 0; count--)
						Script.RaiseFrame();
					break;
				default:
					throw new FormatException("no such event");
			}
		}
		catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentException || e is OverflowException)
		{
			Console.Error.WriteLine("cannot read '{0}': {1}", line, e.Message);
		}
	}
}
