// Stand-in for the game's natives: each answers from the stand-in game's state.
using System;

namespace GTA.Native
{
	public class Pointer
	{
		internal object Value;

		public Pointer(Type type)
		{
			Value = Activator.CreateInstance(type);
		}

		public static explicit operator int(Pointer pointer)
		{
			return (int)pointer.Value;
		}
	}

	public static class Function
	{
		public static void Call(string name, params object[] arguments)
		{
			Call<object>(name, arguments);
		}

		public static T Call<T>(string name, params object[] arguments)
		{
			switch (name)
			{
				case "GET_INT_STAT":
					int value;
					Game.Stats.TryGetValue((int)arguments[0], out value);
					return (T)(object)value;
				case "GET_CHAR_LAST_DAMAGE_BONE":
					((Pointer)arguments[1]).Value = (int)((Ped)arguments[0]).LastDamageBone;
					return default(T);
				default:
					throw new NotSupportedException("The stand-in game has no native " + name + ".");
			}
		}
	}
}
