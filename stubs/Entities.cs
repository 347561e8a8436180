// Stand-in for the game's peds and vehicles, each owning a block of stand-in game memory laid
// out as the game's: the last damager's address at 0x1E4, the last damage's weapon number at
// 0x1EC, the maximum health at 0xA94 and, for the player's character, its player info at 0x228.
namespace GTA
{
	public abstract class Entity
	{
		protected Entity()
		{
			MemoryAddress = GameMemory.Allocate();
		}

		internal int MemoryAddress { get; private set; }

		internal unsafe void Write(int offset, int value)
		{
			*(int*)(MemoryAddress + offset) = value;
		}
	}

	public class Vehicle : Entity
	{
	}

	public class Ped : Entity
	{
		public unsafe Ped(int health, int maxHealth)
		{
			Health = health;
			*(float*)(MemoryAddress + 0xA94) = maxHealth;
			*(sbyte*)(MemoryAddress + 0x1EC) = -1;
			Weapons = new WeaponCollection();
		}

		public int Health { get; set; }
		public Bone LastDamageBone { get; private set; }
		public WeaponCollection Weapons { get; private set; }

		/// <summary>
		/// Records damage as the game does: who did it, with which weapon number, on which bone,
		/// and the health it left.
		/// </summary>
		public unsafe void Damage(Entity attacker, int weapon, Bone bone, int health)
		{
			Write(0x1E4, attacker.MemoryAddress);
			*(sbyte*)(MemoryAddress + 0x1EC) = (sbyte)weapon;
			LastDamageBone = bone;
			Health = health;
		}
	}

	public class WeaponCollection
	{
		public PedWeapon FromType(Weapon weapon)
		{
			return new PedWeapon(weapon);
		}
	}

	public class PedWeapon
	{
		internal PedWeapon(Weapon weapon)
		{
			switch ((int)weapon)
			{
				case 0: Slot = WeaponSlot.Unarmed; break;
				case 1: case 2: case 3: case 24: Slot = WeaponSlot.Melee; break;
				case 4: case 5: case 28: case 36: Slot = WeaponSlot.Thrown; break;
				case 7: case 8: case 9: case 27: case 29: Slot = WeaponSlot.Handgun; break;
				case 10: case 11: case 22: case 26: case 30: case 31: Slot = WeaponSlot.Shotgun; break;
				case 12: case 13: case 32: case 33: Slot = WeaponSlot.SMG; break;
				case 14: case 15: Slot = WeaponSlot.Rifle; break;
				case 16: case 17: case 35: Slot = WeaponSlot.Sniper; break;
				case 6: case 18: case 19: case 20: case 21: case 34: Slot = WeaponSlot.Heavy; break;
				default: Slot = WeaponSlot.Special; break;
			}
		}

		public WeaponSlot Slot { get; private set; }
	}

	public enum WeaponSlot
	{
		Unarmed, Melee, Handgun, Shotgun, SMG, Rifle, Sniper, Heavy, Thrown, Special
	}

	public enum Weapon
	{
		Thrown_Molotov = 5,
		Heavy_FlameThrower = 19
	}

	public enum Bone
	{
		FB_BODY_ROOT, FB_PELVIS, FB_STOMACH, FB_BLADDER, FB_INTESTINE, FB_L_BREAST, FB_NECK, FB_SKEL_HEAD, IK_Head,
		Fb_L_Clavicle, FB_L_Upperarm, FB_L_Forearm, FB_L_Hand, FB_R_Clavicle, FB_R_Upperarm, FB_R_Forearm, FB_R_Hand,
		FB_L_THIGH, FB_L_CALF, FB_L_FOOT, FB_L_TOE0, FB_R_THIGH, FB_R_CALF, FB_R_FOOT, FB_R_TOE0
	}
}
